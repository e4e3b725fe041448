// Stand-in for the game (Character, Humanoid, Player, BaseAI, MonsterAI, VisEquipment and creature parts): a plain replacement so the plug-in's code runs here; not the real library.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

public interface Hoverable {
    string GetHoverText();
    string GetHoverName();
}

public interface Interactable {
    bool Interact(Humanoid user, bool hold, bool alt);
    bool UseItem(Humanoid user, ItemDrop.ItemData item);
}

public class Character : MonoBehaviour, Hoverable {
    public enum Faction {
        Players, AnimalsVeg, ForestMonsters, Undead, Demon, MountainMonsters, SeaMonsters, PlainsMonsters, Boss,
        MistlandsMonsters, Dverger, PlayerSpawned
    }

    public string m_name = "";
    public Faction m_faction = Faction.ForestMonsters;
    public float m_health = 10f;
    public float m_walkSpeed = 2f, m_runSpeed = 5f;
    public HitData.DamageModifiers m_damageModifiers;
    protected ZNetView m_nview;

    protected virtual void Awake() { m_nview = GetComponent<ZNetView>(); }

    public virtual bool IsDead() => m_health <= 0f;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public string GetHoverText() => GetHoverName();

    public string GetHoverName() => Localization.Text(m_name);

    // Gravity, plainly: a character above the ground lands on it.
    protected virtual void FixedUpdate() {
        if (m_nview == null || !m_nview.IsOwner()) return;
        Vector3 p = transform.position;
        if (Heightmap.GetHeight(p, out float h) && p.y > h) transform.position = new Vector3(p.x, h, p.z);
    }

    // Only the local player's messages are shown (printed to the host's output).
    public void Message(MessageHud.MessageType type, string msg, int amount = 0, Sprite icon = null) {
        if (this == Player.m_localPlayer && MessageHud.instance != null) MessageHud.instance.ShowMessage(type, msg, amount, icon);
    }
}

public class Humanoid : Character {
    public GameObject[] m_defaultItems = new GameObject[0];
    public GameObject[] m_randomWeapon = new GameObject[0];
    public GameObject[] m_randomArmor = new GameObject[0];
    public GameObject[] m_randomShield = new GameObject[0];
    public GameObject[] m_randomSets = new GameObject[0];
    public int m_attackCount;
    protected Inventory m_inventory;
    private ItemDrop.ItemData m_rightItem;

    protected override void Awake() {
        base.Awake();
        m_inventory = new Inventory("Inventory", null, 8, 4);
        m_inventory.m_onChanged += OnInventoryChanged;
    }

    protected virtual void OnInventoryChanged() {
        if (m_rightItem != null && !m_inventory.ContainsItem(m_rightItem)) UnequipItem(m_rightItem, false);
    }

    public Inventory GetInventory() => m_inventory;

    public bool EquipItem(ItemDrop.ItemData item, bool triggerEquipEffects = true) {
        if (item == null || !item.IsEquipable() || !m_inventory.ContainsItem(item)) return false;
        if (m_rightItem != null) UnequipItem(m_rightItem, false);
        m_rightItem = item;
        item.m_equipped = true;
        VisEquipment vis = GetComponent<VisEquipment>();
        if (vis != null) vis.SetRightItem(item.m_dropPrefab != null ? item.m_dropPrefab.name : "");
        return true;
    }

    public void UnequipItem(ItemDrop.ItemData item, bool triggerEquipEffects = true) {
        if (item == null) return;
        item.m_equipped = false;
        if (item != m_rightItem) return;
        m_rightItem = null;
        VisEquipment vis = GetComponent<VisEquipment>();
        if (vis != null) vis.SetRightItem("");
    }


    // A swing or cast with the right-hand item (or bare hands) begins.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool StartAttack(Character target, bool secondaryAttack) {
        // In this stub an attack starts whenever the character is alive, and all it does is raise
        // m_attackCount. Valheim's Humanoid.StartAttack also refuses during another attack, a
        // dodge or a stagger, and starts the weapon's attack.
        if (IsDead()) return false;
        m_attackCount++;
        return true;
    }
}

public class Player : Humanoid {
    public static Player m_localPlayer;
    private static readonly List<Player> s_players = new List<Player>();
    private static readonly int s_interactMask = LayerMask.GetMask("Default", "static_solid", "Default_small", "piece",
        "piece_nonsolid", "terrain", "vehicle", "character", "character_net", "character_ghost", "item");

    [NonSerialized] public Dictionary<string, string> m_customData = new Dictionary<string, string>();
    public long m_playerID;
    public string m_playerName = "";
    private bool m_noPlacementCost;
    private HashSet<string> m_knownRecipes = new HashSet<string>();
    private readonly HashSet<string> m_knownMaterial = new HashSet<string>();

    public static List<Player> GetAllPlayers() => s_players;
    protected override void Awake() {
        base.Awake();
        s_players.Add(this);
    }

    private void OnDestroy() {
        s_players.Remove(this);
        if (ReferenceEquals(m_localPlayer, this)) m_localPlayer = null;
    }

    public long GetPlayerID() => m_playerID;
    public string GetPlayerName() => m_playerName;

    internal void OnSpawned() => UpdateKnownRecipesList();

    protected override void OnInventoryChanged() {
        base.OnInventoryChanged();
        foreach (ItemDrop.ItemData it in m_inventory.GetAllItems()) m_knownMaterial.Add(it.m_shared.m_name);
        UpdateKnownRecipesList();
    }

    // A recipe becomes known once every material it needs has been seen.
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void UpdateKnownRecipesList() {
        if (ObjectDB.instance == null) return;
        foreach (Recipe r in ObjectDB.instance.m_recipes) {
            if (r == null || !r.m_enabled || r.m_item == null) continue;
            bool seen = true;
            foreach (Piece.Requirement req in r.m_resources) {
                if (req.m_resItem != null && !m_knownMaterial.Contains(req.m_resItem.m_itemData.m_shared.m_name)) seen = false;
            }
            if (seen) m_knownRecipes.Add(r.m_item.m_itemData.m_shared.m_name);
        }
    }

    private bool TakeInput() => !InventoryGui.IsVisible() && !Menu.IsVisible() && !Jotunn.Managers.GUIManager.InputBlocked;

    private void Update() {
        // Tab closes the open inventory window (and the chest shown in it).
        if (ReferenceEquals(this, m_localPlayer) && InventoryGui.IsVisible() && ZInput.GetButtonDown("Inventory")) InventoryGui.Hide();
        if (!ReferenceEquals(this, m_localPlayer) || IsDead() || !TakeInput()) return;
        if (ZInput.GetButtonDown("Attack")) StartAttack(null, false);
        if (ZInput.GetButtonDown("SecondaryAttack")) StartAttack(null, true);
        if (ZInput.GetButtonDown("Use")) {
            GameObject hover = GetHoverObject();
            Interactable target = hover != null ? hover.GetComponentInParent<Interactable>() : null;
            if (target != null) target.Interact(this, false, ZInput.GetButton("AltPlace"));
        }
    }

    // The nearest thing the camera's centre ray hits, not the player itself.
    public GameObject GetHoverObject() {
        if (GameCamera.instance == null) return null;
        Transform cam = GameCamera.instance.transform;
        GameObject best = null;
        float bestDist = float.MaxValue;
        foreach (RaycastHit hit in Physics.RaycastAll(cam.position, cam.forward, 50f, s_interactMask, QueryTriggerInteraction.Ignore)) {
            if (hit.collider.transform.IsChildOf(transform) || hit.distance >= bestDist) continue;
            bestDist = hit.distance;
            best = hit.collider.gameObject;
        }
        return best;
    }

    // Host helper: crafts by a known recipe when every material is in the inventory.
    public bool Craft(string itemPrefab, out string message) {
        Recipe recipe = null;
        if (ObjectDB.instance != null) {
            foreach (Recipe r in ObjectDB.instance.m_recipes) {
                if (r != null && r.m_enabled && r.m_item != null && r.m_item.gameObject.name == itemPrefab) { recipe = r; break; }
            }
        }
        if (recipe == null) { message = "No recipe for " + itemPrefab; return false; }
        UpdateKnownRecipesList();
        string token = recipe.m_item.m_itemData.m_shared.m_name;
        string shown = Localization.Text(token);
        if (!m_knownRecipes.Contains(token)) { message = "Recipe not known: " + shown; return false; }
        var missing = new List<string>();
        foreach (Piece.Requirement req in recipe.m_resources) {
            if (req.m_resItem == null) continue;
            string name = req.m_resItem.m_itemData.m_shared.m_name;
            int have = m_inventory.CountItems(name);
            if (have < req.m_amount) missing.Add(Localization.Text(name) + " " + have + "/" + req.m_amount);
        }
        if (missing.Count > 0) { message = "Missing: " + string.Join(", ", missing); return false; }
        ItemDrop.ItemData made = Inventory.NewItem(itemPrefab, Math.Max(1, recipe.m_amount));
        if (!m_inventory.CanAddItem(made)) { message = "Inventory is full"; return false; }
        foreach (Piece.Requirement req in recipe.m_resources) {
            if (req.m_resItem != null) m_inventory.RemoveItem(req.m_resItem.m_itemData.m_shared.m_name, req.m_amount);
        }
        m_inventory.AddItem(made);
        message = "Crafted " + shown + (made.m_stack > 1 ? " x" + made.m_stack : "");
        return true;
    }

    // Host helper: uses an inventory item on the Interactable the player aims at.
    public bool UseItemOn(GameObject target, ItemDrop.ItemData item) {
        if (target == null || item == null || !m_inventory.ContainsItem(item)) return false;
        Interactable i = target.GetComponentInParent<Interactable>();
        return i != null && i.UseItem(this, item);
    }
}

public class BaseAI : MonoBehaviour {
    protected Character m_character;
    protected ZNetView m_nview;
    public Vector3 m_moveDir;

    protected virtual void Awake() {
        m_character = GetComponent<Character>();
        m_nview = GetComponent<ZNetView>();
    }

    // Walks (or runs) toward the point on the ground; true when already within the distance.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool MoveTo(float dt, Vector3 point, float dist, bool run) {
        // This stub moves the body itself along a straight line toward the point, sliding along
        // one axis when a step is blocked. Valheim's BaseAI.MoveTo finds a path with the game's
        // pathfinding and steers the character, whose own physics then moves it.
        Vector3 pos = transform.position;
        Vector3 d = point - pos;
        d.y = 0f;
        float left = d.magnitude;
        if (left <= Mathf.Max(dist, 0.01f)) { StopMoving(); return true; }
        float speed = m_character != null ? (run ? m_character.m_runSpeed : m_character.m_walkSpeed) : (run ? 5f : 2f);
        Vector3 dir = d / left;
        Vector3 step = dir * Mathf.Min(speed * dt, left);
        // A solid wall or piece stops the body; it slides along the free axis, as a capsule along a wall.
        if (Free(pos) && !Free(pos + step))
            step = Free(pos + new Vector3(step.x, 0f, 0f)) ? new Vector3(step.x, 0f, 0f) : Free(pos + new Vector3(0f, 0f, step.z)) ? new Vector3(0f, 0f, step.z) : Vector3.zero;
        pos += step;
        if (Heightmap.GetHeight(pos, out float h)) pos.y = h;
        transform.SetPositionAndRotation(pos, Quaternion.LookRotation(dir));
        m_moveDir = dir;
        return false;
    }

    public void StopMoving() { m_moveDir = Vector3.zero; }

    private static readonly int s_solid = LayerMask.GetMask("Default", "static_solid", "Default_small", "piece");
    private static bool Free(Vector3 p) => !Physics.CheckSphere(p + Vector3.up * 0.5f, 0.35f, s_solid, QueryTriggerInteraction.Ignore);
}

public class MonsterAI : BaseAI {
    private void Update() {
        if (m_nview != null && m_nview.IsValid() && m_nview.IsOwner()) UpdateAI(Time.deltaTime);
    }

    // The creature's own behaviour each frame on the owner: it stands idle here.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UpdateAI(float dt) {
        // Valheim's MonsterAI.UpdateAI picks targets, attacks, follows and wanders; this stub only
        // stops the creature each frame.
        StopMoving();
    }
}

public class VisEquipment : MonoBehaviour {
    public Transform m_rightHand, m_leftHand;
    private string m_rightItem = "";
    internal void SetRightItem(string prefab) => m_rightItem = prefab;
}

public class CharacterDrop : MonoBehaviour { }
public class NpcTalk : MonoBehaviour { }
public class Tameable : MonoBehaviour { }
public class Procreation : MonoBehaviour { }
