// Stand-in for the game (ItemDrop, ItemData, Inventory, ObjectDB, Recipe, HitData): a plain replacement so the plug-in's code runs here; not the real library.
using System;
using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// Imitates the game's item types: ItemDrop for items lying in the world, ItemData with its
/// SharedData, a grid Inventory, and an ObjectDB that looks item prefabs up by name. Inventory
/// merges stacks that share a shared name and quality. Save writes each item's prefab name, and
/// Load turns those names back into items through ObjectDB. Load skips names ObjectDB does not know
/// and moves an item to the first free slot when its saved slot is outside the grid or already
/// used.
/// </summary>
public struct Vector2i {
    public int x, y;
    public Vector2i(int x, int y) { this.x = x; this.y = y; }
}

public class HitData {
    public enum DamageModifier { Normal, Resistant, Weak, Immune, Ignore, VeryResistant, VeryWeak }

    [Serializable]
    public struct DamageModifiers {
        public DamageModifier m_blunt, m_slash, m_pierce, m_chop, m_pickaxe, m_fire, m_frost, m_lightning, m_poison, m_spirit;
    }

    /// <summary>
    /// This struct has no fields here, unlike the game's, which holds one damage value per damage
    /// type.
    /// </summary>
    [Serializable]
    public struct DamageTypes { }
}

// An item lying in the world (and the item prefab ObjectDB knows).
public class ItemDrop : MonoBehaviour, Interactable {
    public ItemData m_itemData = new ItemData();

    private void Awake() {
        // An instance's drop prefab is the prefab it came from, not the instance itself.
        string name = ZNetView.GetPrefabName(gameObject.name);
        GameObject prefab = ObjectDB.instance != null ? ObjectDB.instance.GetItemPrefab(name) : null;
        if (prefab == null && ZNetScene.instance != null) prefab = ZNetScene.instance.GetPrefab(name);
        if (prefab != null) m_itemData.m_dropPrefab = prefab;
    }

    // Spawns the item's prefab with that stack; it lands on the ground below the point.
    public static ItemDrop DropItem(ItemData item, int amount, Vector3 position, Quaternion rotation) {
        if (item == null || item.m_dropPrefab == null) return null;
        if (Heightmap.GetHeight(position, out float h)) position.y = h;
        GameObject go = Instantiate(item.m_dropPrefab, position, rotation);
        ItemDrop drop = go.GetComponent<ItemDrop>();
        if (drop == null) return null;
        GameObject prefab = item.m_dropPrefab;
        drop.m_itemData = item.Clone();
        drop.m_itemData.m_dropPrefab = prefab;
        drop.m_itemData.m_equipped = false;
        if (amount > 0) drop.m_itemData.m_stack = amount;
        return drop;
    }

    // E on an item: into the inventory if it fits.
    public bool Interact(Humanoid user, bool hold, bool alt) {
        Inventory inv = user != null ? user.GetInventory() : null;
        if (hold || inv == null || !inv.CanAddItem(m_itemData)) return false;
        inv.AddItem(m_itemData);
        ZNetScene.instance.Destroy(gameObject);
        return true;
    }

    public bool UseItem(Humanoid user, ItemData item) => false;

    [Serializable]
    public class ItemData {
        public enum ItemType {
            None, Material, Consumable, OneHandedWeapon, Bow, Shield, Helmet, Chest, Ammo, Customization, Legs, Hands,
            Trophy, TwoHandedWeapon, Torch, Misc, Shoulder, Utility, Tool
        }

        [Serializable]
        public class SharedData {
            public string m_name = "";
            public string m_description = "";
            public ItemType m_itemType = ItemType.Misc;
            public Sprite[] m_icons = new Sprite[0];
            public int m_maxStackSize = 1;
            public float m_movementModifier;
            public GameObject m_buildPieces;
            public HitData.DamageTypes m_damages;
            public object m_equipStatusEffect;
        }

        public int m_stack = 1;
        public float m_durability = 100f;
        public int m_quality = 1;
        public int m_variant;
        public bool m_equipped;
        public Vector2i m_gridPos;
        public SharedData m_shared = new SharedData();
        public GameObject m_dropPrefab;

        public ItemData Clone() => (ItemData)MemberwiseClone();

        public Sprite GetIcon() {
            Sprite[] icons = m_shared.m_icons;
            return icons != null && icons.Length > 0 ? icons[Mathf.Clamp(m_variant, 0, icons.Length - 1)] : null;
        }

        public bool IsEquipable() {
            // Helmet, Chest, Legs, Shoulder, Utility and Ammo give false here, while in the game
            // items of those types are equipable too.
            ItemType t = m_shared.m_itemType;
            return t == ItemType.OneHandedWeapon || t == ItemType.TwoHandedWeapon || t == ItemType.Bow || t == ItemType.Tool
                || t == ItemType.Torch || t == ItemType.Shield;
        }
    }
}

// A grid of item stacks.
public class Inventory {
    public string m_name;
    private readonly int m_width, m_height;
    private readonly List<ItemDrop.ItemData> m_inventory = new List<ItemDrop.ItemData>();
    public Action m_onChanged;

    public Inventory(string name, Sprite bkg, int w, int h) {
        m_name = name;
        m_width = w;
        m_height = h;
    }

    public List<ItemDrop.ItemData> GetAllItems() => m_inventory;
    public int GetEmptySlots() => m_width * m_height - m_inventory.Count;
    public bool ContainsItem(ItemDrop.ItemData item) => m_inventory.Contains(item);
    private void Changed() => m_onChanged?.Invoke();

    private static bool SameStack(ItemDrop.ItemData a, ItemDrop.ItemData b) =>
        a != b && a.m_shared.m_name == b.m_shared.m_name && a.m_quality == b.m_quality;

    private Vector2i FindEmptySlot() {
        for (int y = 0; y < m_height; y++) {
            for (int x = 0; x < m_width; x++) {
                if (!m_inventory.Exists(i => i.m_gridPos.x == x && i.m_gridPos.y == y)) return new Vector2i(x, y);
            }
        }
        return new Vector2i(-1, -1);
    }

    public bool CanAddItem(ItemDrop.ItemData item, int stack = -1) {
        if (item == null) return false;
        if (stack <= 0) stack = item.m_stack;
        int max = Math.Max(1, item.m_shared.m_maxStackSize);
        int room = GetEmptySlots() * max;
        if (max > 1) {
            foreach (ItemDrop.ItemData it in m_inventory) {
                if (SameStack(it, item)) room += Math.Max(0, max - it.m_stack);
            }
        }
        return room >= stack;
    }

    // Tops up stacks of the same item and quality, then fills empty slots; false if some did not fit.
    public bool AddItem(ItemDrop.ItemData item) {
        if (item == null) return false;
        int max = Math.Max(1, item.m_shared.m_maxStackSize);
        int left = item.m_stack;
        if (max > 1) {
            foreach (ItemDrop.ItemData it in m_inventory) {
                if (left <= 0) break;
                if (!SameStack(it, item) || it.m_stack >= max) continue;
                int n = Math.Min(max - it.m_stack, left);
                it.m_stack += n;
                left -= n;
            }
        }
        bool useSelf = max == 1 && !m_inventory.Contains(item);
        while (left > 0) {
            Vector2i slot = FindEmptySlot();
            if (slot.x < 0) break;
            ItemDrop.ItemData d = useSelf ? item : item.Clone();
            useSelf = false;
            d.m_stack = Math.Min(left, max);
            d.m_gridPos = slot;
            m_inventory.Add(d);
            left -= d.m_stack;
        }
        Changed();
        return left <= 0;
    }

    // Host helper: n items of an ObjectDB prefab.
    public bool AddItem(string prefab, int amount) {
        ItemDrop.ItemData item = amount > 0 ? NewItem(prefab, amount) : null;
        return item != null && AddItem(item);
    }

    // A fresh, unequipped stack of an ObjectDB item prefab; null if there is no such item.
    internal static ItemDrop.ItemData NewItem(string prefab, int stack) {
        GameObject go = ObjectDB.instance != null ? ObjectDB.instance.GetItemPrefab(prefab) : null;
        ItemDrop drop = go != null ? go.GetComponent<ItemDrop>() : null;
        if (drop == null) return null;
        ItemDrop.ItemData item = drop.m_itemData.Clone();
        item.m_dropPrefab = go;
        item.m_stack = stack;
        item.m_equipped = false;
        return item;
    }

    public bool RemoveItem(ItemDrop.ItemData item) {
        if (!m_inventory.Remove(item)) return false;
        Changed();
        return true;
    }

    public bool RemoveItem(ItemDrop.ItemData item, int amount) {
        if (!m_inventory.Contains(item)) return false;
        item.m_stack -= Math.Min(amount, item.m_stack);
        if (item.m_stack <= 0) m_inventory.Remove(item);
        Changed();
        return true;
    }

    /// <summary>
    /// worldLevelBased is ignored here, as is matchWorldLevel in CountItems; the game also uses
    /// these to match items by world level.
    /// </summary>
    public void RemoveItem(string name, int amount, int itemQuality = -1, bool worldLevelBased = true) {
        foreach (ItemDrop.ItemData it in m_inventory) {
            if (amount <= 0) break;
            if (it.m_shared.m_name != name || itemQuality >= 0 && it.m_quality != itemQuality) continue;
            int n = Math.Min(it.m_stack, amount);
            it.m_stack -= n;
            amount -= n;
        }
        m_inventory.RemoveAll(i => i.m_stack <= 0);
        Changed();
    }

    public int CountItems(string name, int quality = -1, bool matchWorldLevel = true) {
        int n = 0;
        foreach (ItemDrop.ItemData it in m_inventory) {
            if (it.m_shared.m_name == name && (quality < 0 || it.m_quality == quality)) n += it.m_stack;
        }
        return n;
    }

    // Prefab name, stack, durability, slot, quality, variant per item; the equipped flag is not kept.
    public void Save(ZPackage pkg) {
        pkg.Write(1);
        pkg.Write(m_inventory.Count);
        foreach (ItemDrop.ItemData it in m_inventory) {
            pkg.Write(it.m_dropPrefab != null ? it.m_dropPrefab.name : "");
            pkg.Write(it.m_stack);
            pkg.Write(it.m_durability);
            pkg.Write(it.m_gridPos.x);
            pkg.Write(it.m_gridPos.y);
            pkg.Write(it.m_quality);
            pkg.Write(it.m_variant);
        }
    }

    public void Load(ZPackage pkg) {
        m_inventory.Clear();
        pkg.ReadInt();
        int count = pkg.ReadInt();
        for (int i = 0; i < count; i++) {
            string prefab = pkg.ReadString();
            int stack = pkg.ReadInt();
            float durability = pkg.ReadSingle();
            var pos = new Vector2i(pkg.ReadInt(), pkg.ReadInt());
            int quality = pkg.ReadInt(), variant = pkg.ReadInt();
            ItemDrop.ItemData it = NewItem(prefab, stack);
            if (it == null) continue;
            it.m_durability = durability;
            it.m_quality = quality;
            it.m_variant = variant;
            bool taken = pos.x < 0 || pos.x >= m_width || pos.y < 0 || pos.y >= m_height
                || m_inventory.Exists(o => o.m_gridPos.x == pos.x && o.m_gridPos.y == pos.y);
            it.m_gridPos = taken ? FindEmptySlot() : pos;
            if (it.m_gridPos.x >= 0) m_inventory.Add(it);
        }
        Changed();
    }
}

public class Recipe : ScriptableObject {
    public ItemDrop m_item;
    public int m_amount = 1;
    public bool m_enabled = true;
    public string m_craftingStationName = "";
    public Piece.Requirement[] m_resources = new Piece.Requirement[0];
}

public class ObjectDB {
    public static ObjectDB instance;
    public List<GameObject> m_items = new List<GameObject>();
    public List<Recipe> m_recipes = new List<Recipe>();

    /// <summary>
    /// Scans m_items by name, so an item added to the list is found at once. The game's ObjectDB
    /// looks names up in a hash table built from m_items, so there a new item is found only after
    /// that table is rebuilt.
    /// </summary>
    public GameObject GetItemPrefab(string name) {
        foreach (GameObject go in m_items) {
            if (go != null && go.name == name) return go;
        }
        return null;
    }
}
