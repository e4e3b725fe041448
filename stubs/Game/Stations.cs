// Stand-in for the game (Container, Smelter, Pickable, Plant, Piece, Heightmap, PrivateArea, EffectArea, EffectList and building parts): a plain replacement so the plug-in's code runs here; not the real library.
using System;
using System.Collections.Generic;
using UnityEngine;

public class Container : MonoBehaviour, Interactable {
    public enum PrivacySetting { Private, Group, Public }

    public string m_name = "Container";
    public int m_width = 3, m_height = 2;
    public PrivacySetting m_privacy = PrivacySetting.Public;
    private Inventory m_inventory;
    private bool m_inUse;

    private void Awake() { m_inventory = new Inventory(m_name, null, m_width, m_height); }
    public Inventory GetInventory() => m_inventory;
    public bool IsInUse() => m_inUse;
    // In use while a player has it open in the inventory window.
    public void SetInUse(bool inUse) => m_inUse = inUse;

    // E opens the chest in the inventory window; it stays in use until the window closes.
    public bool Interact(Humanoid user, bool hold, bool alt) {
        if (hold || m_inUse) return false;
        InventoryGui.Show(this);
        return true;
    }

    public bool UseItem(Humanoid user, ItemDrop.ItemData item) => false;
}

// Smelts queued ore, one at a time, while it has fuel. State lives in its ZDO: "fuel", "queued", "item{i}".
public class Smelter : MonoBehaviour {
    [Serializable]
    public class ItemConversion {
        public ItemDrop m_from;
        public ItemDrop m_to;
    }

    public string m_name = "Smelter";
    public ItemDrop m_fuelItem;
    public int m_maxOre = 10;
    public int m_maxFuel = 20;
    public int m_fuelPerProduct = 2;
    public float m_secPerProduct = 30f;
    public Transform m_outputPoint;
    public List<ItemConversion> m_conversion = new List<ItemConversion>();
    private ZNetView m_nview;

    private void Awake() {
        m_nview = GetComponent<ZNetView>();
        if (m_nview == null || !m_nview.IsValid()) return;
        m_nview.Register<string>("RPC_AddOre", RPC_AddOre);
        m_nview.Register("RPC_AddFuel", RPC_AddFuel);
    }

    private ItemConversion GetConversion(string prefab) =>
        m_conversion.Find(c => c != null && c.m_from != null && c.m_from.gameObject.name == prefab);

    private void RPC_AddOre(long sender, string name) {
        ZDO zdo = m_nview.GetZDO();
        int queued = zdo.GetInt("queued");
        if (GetConversion(name) == null || queued >= m_maxOre) return;
        zdo.Set("item" + queued, name);
        zdo.Set("queued", queued + 1);
    }

    private void RPC_AddFuel(long sender) {
        ZDO zdo = m_nview.GetZDO();
        float fuel = zdo.GetFloat("fuel");
        if (fuel + 1f <= m_maxFuel) zdo.Set("fuel", fuel + 1f);
    }

    private void Update() {
        if (m_nview == null || !m_nview.IsValid() || !m_nview.IsOwner()) return;
        ZDO zdo = m_nview.GetZDO();
        int queued = zdo.GetInt("queued");
        float fuel = zdo.GetFloat("fuel");
        if (queued <= 0 || m_fuelItem != null && fuel <= 0f) return;
        float dt = Time.deltaTime;
        if (m_fuelItem != null) zdo.Set("fuel", Mathf.Max(0f, fuel - dt * m_fuelPerProduct / m_secPerProduct));
        float timer = zdo.GetFloat("bakeTimer") + dt;
        if (timer >= m_secPerProduct) {
            timer -= m_secPerProduct;
            string ore = zdo.GetString("item0");
            for (int i = 0; i < queued - 1; i++) zdo.Set("item" + i, zdo.GetString("item" + (i + 1)));
            zdo.Set("item" + (queued - 1), "");
            zdo.Set("queued", --queued);
            if (queued == 0) timer = 0f;
            ItemConversion c = GetConversion(ore);
            Transform at = m_outputPoint != null ? m_outputPoint : transform;
            if (c != null && c.m_to != null) ItemDrop.DropItem(c.m_to.m_itemData, 1, at.position, at.rotation);
        }
        zdo.Set("bakeTimer", timer);
    }
}

// A bush or a grown plant: E drops its produce and marks it picked.
public class Pickable : MonoBehaviour, Interactable {
    public GameObject m_itemPrefab;
    public int m_amount = 1;
    private bool m_picked;
    private ZNetView m_nview;

    private void Awake() {
        m_nview = GetComponent<ZNetView>();
        m_picked = m_nview != null && m_nview.IsValid() && m_nview.GetZDO().GetBool("picked");
    }

    public bool Interact(Humanoid character, bool repeat, bool alt) {
        if (repeat || m_picked || m_nview == null || !m_nview.IsValid() || m_itemPrefab == null) return false;
        ItemDrop drop = m_itemPrefab.GetComponent<ItemDrop>();
        if (drop == null) return false;
        Vector3 at = transform.position + new Vector3(UnityEngine.Random.Range(-0.5f, 0.5f), 0.2f, UnityEngine.Random.Range(-0.5f, 0.5f));
        ItemDrop.DropItem(drop.m_itemData, m_amount, at, Quaternion.identity);
        m_nview.GetZDO().Set("picked", true);
        m_picked = true;
        return true;
    }

    public bool UseItem(Humanoid user, ItemDrop.ItemData item) => false;
}

// A sapling and the prefab it grows into (it does not grow here).
public class Plant : MonoBehaviour {
    public float m_growRadius = 0.5f;
    public GameObject[] m_grownPrefabs = new GameObject[0];
}

public class Piece : MonoBehaviour {
    [Serializable]
    public class Requirement {
        public ItemDrop m_resItem;
        public int m_amount = 1;
        public int m_amountPerLevel = 1;
        public bool m_recover = true;
    }

    public string m_name = "";
    public Requirement[] m_resources = new Requirement[0];
    public EffectList m_placeEffect = new EffectList();
    public bool m_cultivatedGroundOnly;
    public long m_creator;

    public long GetCreator() => m_creator;
    public void SetCreator(long id) => m_creator = id;
    public bool IsCreator() => Player.m_localPlayer != null && m_creator == Player.m_localPlayer.GetPlayerID();
}

[Serializable]
public class EffectList {
    public GameObject[] m_effectPrefabs = new GameObject[0];

    public GameObject[] Create(Vector3 pos, Quaternion rot, Transform parent = null, float scale = 1f, int variant = -1) {
        var made = new List<GameObject>();
        foreach (GameObject prefab in m_effectPrefabs) {
            if (prefab == null) continue;
            GameObject go = UnityEngine.Object.Instantiate(prefab, pos, rot);
            if (parent != null) go.transform.SetParent(parent, true);
            made.Add(go);
        }
        return made.ToArray();
    }
}

// Flat ground of the world; the host marks cultivated circles.
public class Heightmap : MonoBehaviour {
    private static readonly List<Heightmap> s_heightmaps = new List<Heightmap>();
    private static readonly List<Vector3> s_cultivated = new List<Vector3>(); // x, z, radius
    public float m_height = 32f;
    public float m_halfSize = 1000f;

    private void Awake() => s_heightmaps.Add(this);
    private void OnDestroy() => s_heightmaps.Remove(this);
    
    public static Heightmap FindHeightmap(Vector3 point) {
        foreach (Heightmap h in s_heightmaps) {
            Vector3 c = h.transform.position;
            if (Mathf.Abs(point.x - c.x) <= h.m_halfSize && Mathf.Abs(point.z - c.z) <= h.m_halfSize) return h;
        }
        return null;
    }

    public static bool GetHeight(Vector3 point, out float height) {
        Heightmap h = FindHeightmap(point);
        height = h != null ? h.m_height : 0f;
        return h != null;
    }

    public bool IsCultivated(Vector3 point) {
        foreach (Vector3 c in s_cultivated) {
            float dx = point.x - c.x, dz = point.z - c.y;
            if (dx * dx + dz * dz <= c.z * c.z) return true;
        }
        return false;
    }

    // Host helper: a cultivator pass over a circle.
    public static void Cultivate(Vector3 center, float radius) => s_cultivated.Add(new Vector3(center.x, center.z, radius));
}

// A ward: nobody but its builder may act inside an enabled one.
public class PrivateArea : MonoBehaviour {
    private static readonly List<PrivateArea> s_allAreas = new List<PrivateArea>();
    public float m_radius = 10f;
    private Piece m_piece;

    private void Awake() { m_piece = GetComponent<Piece>(); s_allAreas.Add(this); }
    private void OnDestroy() => s_allAreas.Remove(this);

    public long GetCreator() => m_piece != null ? m_piece.GetCreator() : 0L;
    public bool IsPermitted(long playerID) => playerID != 0L && playerID == GetCreator();

    public static bool CheckAccess(Vector3 point, float radius = 0f, bool flash = true, bool wardCheck = false) {
        long id = Player.m_localPlayer != null ? Player.m_localPlayer.GetPlayerID() : 0L;
        foreach (PrivateArea a in s_allAreas) {
            if (!a.isActiveAndEnabled || a.IsPermitted(id)) continue;
            Vector3 d = a.transform.position - point;
            d.y = 0f;
            if (d.magnitude <= a.m_radius + radius) return false;
        }
        return true;
    }
}

public class EffectArea : MonoBehaviour {
    [Flags]
    public enum Type { None = 0, Heat = 1, Fire = 2, PlayerBase = 4, Burning = 8, Teleport = 16, NoMonsters = 32, WarmCozyArea = 64, PrivateProperty = 128 }

    private static readonly List<EffectArea> s_allAreas = new List<EffectArea>();
    public Type m_type = Type.None;
    public float m_radius = 2f;

    private void Awake() => s_allAreas.Add(this);
    private void OnDestroy() => s_allAreas.Remove(this);

    public static bool IsPointInsideArea(Vector3 point, Type type, float radius = 0f) {
        foreach (EffectArea a in s_allAreas) {
            if ((a.m_type & type) != 0 && a.isActiveAndEnabled && Vector3.Distance(a.transform.position, point) <= a.m_radius + radius) return true;
        }
        return false;
    }
}

public class HoverText : MonoBehaviour { }

public class TombStone : MonoBehaviour { }
public class Ship : MonoBehaviour { }
public class Vagon : MonoBehaviour { }
public class SpawnArea : MonoBehaviour { }
public class CreatureSpawner : MonoBehaviour { }
public class DropOnDestroyed : MonoBehaviour { }
public class Destructible : MonoBehaviour { }
public class WearNTear : MonoBehaviour { }
public class Demister : MonoBehaviour { }
public class Fireplace : MonoBehaviour { }
public class CookingStation : MonoBehaviour { }
