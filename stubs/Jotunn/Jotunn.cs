// Stand-in for Jotunn (Main, Utils, Configs, Entities, ConfigurationManagerAttributes): a plain replacement so the plug-in's code runs here; not the real library.
using System;
using System.Collections.Generic;
using Jotunn.Configs;
using Jotunn.Managers;
using UnityEngine;

// Tags for a configuration manager screen; the plug-in marks synced settings with IsAdminOnly.
public class ConfigurationManagerAttributes {
    public bool IsAdminOnly;
}

namespace Jotunn {
    public class Main {
        public const string ModGuid = "com.jotunn.jotunn";
    }
}

namespace Jotunn.Utils {
    /// <summary>
    /// Only one level exists here, while Jotunn's enum also has others, such as NotEnforced and
    /// VersionCheckOnly.
    /// </summary>
    public enum CompatibilityLevel { EveryoneMustHaveMod }

    public enum VersionStrictness { Minor }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = false)]
    public class NetworkCompatibility : Attribute {
        /// <summary>
        /// The constructor drops both arguments, so nothing here enforces them. In Jotunn the
        /// attribute keeps them, and the version check made when a client connects reads them.
        /// </summary>
        public NetworkCompatibility(CompatibilityLevel enforceMod, VersionStrictness enforceVersion) {
        }
    }
}

namespace Jotunn.Configs {
    public class RequirementConfig {
        public string Item;
        public int Amount;
        public int AmountPerLevel;
        public bool Recover;

        public RequirementConfig(string item, int amount = 1, int amountPerLevel = 0, bool recover = false) {
            Item = item;
            Amount = amount;
            AmountPerLevel = amountPerLevel;
            Recover = recover;
        }
    }

    public class ItemConfig {
        public string Name;
        public string Description;
        public string CraftingStation = "";
        public int Amount = 1;
        public RequirementConfig[] Requirements = new RequirementConfig[0];

        public void AddRequirement(RequirementConfig requirement) {
            var list = new List<RequirementConfig>(Requirements) { requirement };
            Requirements = list.ToArray();
        }
    }
}

namespace Jotunn.Entities {
    public abstract class ConsoleCommand {
        public abstract string Name { get; }
        public abstract string Help { get; }
        public abstract void Run(string[] args);
    }

    // A clone of a game item with a new name and description, and its recipe. ItemDrop is null when
    // the base prefab does not exist or has no ItemDrop.
    public class CustomItem {
        public GameObject ItemPrefab { get; }
        public ItemDrop ItemDrop { get; }
        public Recipe Recipe { get; }

        public CustomItem(string name, string basePrefabName, ItemConfig itemConfig) {
            ItemPrefab = PrefabManager.Instance.CreateClonedPrefab(name, basePrefabName);
            ItemDrop = ItemPrefab != null ? ItemPrefab.GetComponent<ItemDrop>() : null;
            if (ItemDrop == null) {
                return;
            }
            ItemDrop.m_itemData.m_dropPrefab = ItemPrefab;
            if (itemConfig.Name != null) {
                ItemDrop.m_itemData.m_shared.m_name = itemConfig.Name;
            }
            if (itemConfig.Description != null) {
                ItemDrop.m_itemData.m_shared.m_description = itemConfig.Description;
            }
            var resources = new List<Piece.Requirement>();
            foreach (RequirementConfig rc in itemConfig.Requirements) {
                GameObject res = PrefabManager.Instance.GetPrefab(rc.Item);
                resources.Add(new Piece.Requirement {
                    m_resItem = res != null ? res.GetComponent<ItemDrop>() : null,
                    m_amount = rc.Amount,
                    m_amountPerLevel = rc.AmountPerLevel,
                    m_recover = rc.Recover
                });
            }
            Recipe = new Recipe();
            Recipe.name = "Recipe_" + name;
            Recipe.m_item = ItemDrop;
            Recipe.m_amount = itemConfig.Amount;
            Recipe.m_craftingStationName = itemConfig.CraftingStation;
            Recipe.m_resources = resources.ToArray();
            Recipe.m_enabled = true;
        }
    }
}
