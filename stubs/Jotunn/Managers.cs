// Stand-in for Jotunn (PrefabManager, ItemManager, CommandManager): a plain replacement so the plug-in's code runs here; not the real library.
using System;
using System.Collections.Generic;
using Jotunn.Entities;
using UnityEngine;

namespace Jotunn.Managers {
    public class PrefabManager {
        private static PrefabManager _instance;
        private readonly Dictionary<string, GameObject> _prefabs = new Dictionary<string, GameObject>();

        public static PrefabManager Instance => _instance ??= new PrefabManager();

        public static event Action OnVanillaPrefabsAvailable;

        // For the host: the game's prefabs are loaded, the plug-in may clone them now.
        public static void InvokeVanillaPrefabsAvailable() {
            OnVanillaPrefabsAvailable?.Invoke();
        }

        // A copy of a game (or already added) prefab, renamed, kept under the inactive prefab root so it
        // never runs. It is not registered until AddPrefab.
        public GameObject CreateClonedPrefab(string name, string baseName) {
            GameObject orig = GetPrefab(baseName);
            if (orig == null) {
                return null;
            }
            GameObject clone = UnityEngine.Object.Instantiate(orig, Engine.PrefabRoot.transform, false);
            clone.name = name;
            return clone;
        }

        public void AddPrefab(GameObject prefab) {
            if (prefab == null) {
                return;
            }
            _prefabs[prefab.name] = prefab;
            if (ZNetScene.instance != null && ZNetScene.instance.GetPrefab(prefab.name) == null) {
                ZNetScene.instance.AddPrefab(prefab);
            }
        }

        public GameObject GetPrefab(string name) {
            if (_prefabs.TryGetValue(name, out GameObject go) && go != null) {
                return go;
            }
            return ZNetScene.instance != null ? ZNetScene.instance.GetPrefab(name) : null;
        }
    }

    public class ItemManager {
        private static ItemManager _instance;

        public static ItemManager Instance => _instance ??= new ItemManager();

        // Registers the item prefab in ZNetScene and ObjectDB and its recipe in ObjectDB.
        public bool AddItem(CustomItem customItem) {
            if (customItem == null || customItem.ItemDrop == null || ObjectDB.instance == null) {
                return false;
            }
            PrefabManager.Instance.AddPrefab(customItem.ItemPrefab);
            if (!ObjectDB.instance.m_items.Contains(customItem.ItemPrefab)) {
                ObjectDB.instance.m_items.Add(customItem.ItemPrefab);
            }
            if (customItem.Recipe != null && !ObjectDB.instance.m_recipes.Contains(customItem.Recipe)) {
                ObjectDB.instance.m_recipes.Add(customItem.Recipe);
            }
            return true;
        }
    }

    public class CommandManager {
        private static CommandManager _instance;

        public static CommandManager Instance => _instance ??= new CommandManager();

        // Registers the command in the game's console (the world exists before the plug-in loads).
        public void AddConsoleCommand(ConsoleCommand cmd) {
            if (global::Console.instance != null) {
                global::Console.instance.AddCommand(cmd.Name, cmd.Help, cmd.Run);
            }
        }
    }
}
