// Stand-in for the game (its world: terrain, network, prefabs, item database, local player, camera): a plain replacement so the plug-in's code runs here; not the real library.
using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// Sets up a small world for the plug-in to run against. It creates the game's singletons and a
/// flat terrain box, then registers item, piece and creature prefabs with ZNetScene, adding items
/// to ObjectDB and display words to Localization. Last, it spawns the local player from the
/// "Player" prefab and adds a camera that follows it. BuildItems has to run before BuildPieces and
/// BuildCreatures, because those look items up in s_items by key and a missing key throws. Place
/// returns null when ZNetScene is unset or the prefab is unknown, and otherwise sets the position's
/// height from the heightmap.
/// </summary>
public static class GameWorld {
    // Builds the world: the game's singletons, the base prefabs, the local player at x 0 z 0 and the camera.
    public static Player Create(string playerName = "Player") {
        ZNet.instance = new ZNet();
        ZDOMan.instance = new ZDOMan(NewId());
        ZNetScene.instance = new ZNetScene();
        ObjectDB.instance = new ObjectDB();
        Localization.instance = new Localization();
        Console.instance = new Console();
        Chat.instance = new Chat();
        MessageHud.instance = new MessageHud();
        ZInput.Initialize();

        var terrain = new GameObject("Terrain") { layer = LayerMask.NameToLayer("terrain") };
        var ground = terrain.AddComponent<BoxCollider>();
        ground.center = new Vector3(0f, 31f, 0f);
        ground.size = new Vector3(2000f, 2f, 2000f);
        terrain.AddComponent<Heightmap>();

        BuildItems();
        BuildPieces();
        BuildCreatures();

        Creature("Player", "$enemy_human", Character.Faction.Players, typeof(Player), "RightHand", "LeftHand");
        Word("enemy_human", "Human");
        Player player = Place("Player", Vector3.zero).GetComponent<Player>();
        player.m_health = 100f;
        player.m_playerID = NewId();
        player.m_playerName = playerName;
        Player.m_localPlayer = player;
        player.OnSpawned();

        var cam = new GameObject("GameCamera");
        cam.AddComponent<Camera>();
        cam.AddComponent<GameCamera>().Follow();
        return player;
    }

    // Instantiates a prefab standing on the ground; built = the local player is its builder.
    public static GameObject Place(string prefab, Vector3 pos, bool built = false) {
        GameObject p = ZNetScene.instance != null ? ZNetScene.instance.GetPrefab(prefab) : null;
        if (p == null) return null;
        if (Heightmap.GetHeight(pos, out float h)) pos.y = h;
        GameObject go = Object.Instantiate(p, pos, Quaternion.identity);
        Piece piece = go.GetComponent<Piece>();
        if (built && piece != null && Player.m_localPlayer != null) piece.SetCreator(Player.m_localPlayer.GetPlayerID());
        return go;
    }

    private static long NewId() => ((long)Random.Range(1, int.MaxValue) << 31) | (uint)Random.Range(1, int.MaxValue);

    private static void Word(string token, string text) => Localization.instance.AddWord(token, text);

    private static GameObject Prefab(string name, string layer, bool net = true) {
        var go = new GameObject(name);
        go.transform.SetParent(Engine.PrefabRoot.transform, false);
        go.layer = LayerMask.NameToLayer(layer);
        if (net) go.AddComponent<ZNetView>();
        ZNetScene.instance.AddPrefab(go);
        return go;
    }

    // Creates the children along a path "a/b/c" (reusing existing ones) and returns the last.
    private static Transform Path(GameObject root, string path) {
        Transform t = root.transform;
        foreach (string part in path.Split('/')) {
            Transform next = t.Find(part);
            if (next == null) {
                next = new GameObject(part) { layer = root.layer }.transform;
                next.SetParent(t, false);
            }
            t = next;
        }
        return t;
    }

    private static void Model(Transform parent, Vector3 size, Vector3 center) {
        var go = new GameObject("model") { layer = parent.gameObject.layer };
        go.transform.SetParent(parent, false);
        go.transform.localPosition = center;
        go.AddComponent<MeshFilter>().sharedMesh = new Mesh { name = parent.name + "_mesh", bounds = new Bounds(Vector3.zero, size) };
        go.AddComponent<MeshRenderer>();
    }

    private static void Box(GameObject go, Vector3 size) {
        var box = go.AddComponent<BoxCollider>();
        box.size = size;
        box.center = new Vector3(0f, size.y * 0.5f, 0f);
        Model(go.transform, size, box.center);
    }

    private static ItemDrop Item(string name, string display, ItemDrop.ItemData.ItemType type, int maxStack, Vector3 size) {
        GameObject go = Prefab(name, "item");
        var box = go.AddComponent<BoxCollider>();
        box.size = size;
        box.center = new Vector3(0f, size.y * 0.5f, 0f);
        var drop = go.AddComponent<ItemDrop>();
        var shared = drop.m_itemData.m_shared;
        shared.m_name = "$item_" + name.ToLowerInvariant();
        shared.m_itemType = type;
        shared.m_maxStackSize = maxStack;
        shared.m_icons = new[] { Sprite.Create(new Texture2D(64, 64), new Rect(0f, 0f, 64f, 64f), new Vector2(0.5f, 0.5f), 100f) };
        drop.m_itemData.m_dropPrefab = go;
        Model(go.transform, size, box.center);
        Model(Path(go, "attach"), size, new Vector3(0f, size.y * 0.5f, 0f));
        ObjectDB.instance.m_items.Add(go);
        Word(shared.m_name, display);
        return drop;
    }

    private static readonly Dictionary<string, ItemDrop> s_items = new Dictionary<string, ItemDrop>();

    private static void BuildItems() {
        s_items.Clear();
        var small = new Vector3(0.3f, 0.2f, 0.3f);
        var mat = ItemDrop.ItemData.ItemType.Material;
        foreach (var (name, display) in new[] {
            ("Wood", "Wood"), ("Resin", "Resin"), ("Thistle", "Thistle"), ("BlackMarble", "Black marble"),
            ("YggdrasilWood", "Yggdrasil wood"), ("Sap", "Sap"), ("Coal", "Coal"), ("CopperOre", "Copper ore"),
            ("Copper", "Copper"), ("TinOre", "Tin ore"), ("Tin", "Tin"), ("Iron", "Iron"), ("CarrotSeeds", "Carrot seeds") }) {
            s_items[name] = Item(name, display, mat, 50, small);
        }
        s_items["Raspberry"] = Item("Raspberry", "Raspberries", ItemDrop.ItemData.ItemType.Consumable, 50, small);
        s_items["Carrot"] = Item("Carrot", "Carrot", ItemDrop.ItemData.ItemType.Consumable, 50, small);
        var staff = new Vector3(0.1f, 1.6f, 0.1f);
        s_items["StaffIceShards"] = Item("StaffIceShards", "Staff of frost", ItemDrop.ItemData.ItemType.TwoHandedWeapon, 1, staff);
        s_items["StaffFireball"] = Item("StaffFireball", "Staff of embers", ItemDrop.ItemData.ItemType.TwoHandedWeapon, 1, staff);
        s_items["Hammer"] = Item("Hammer", "Hammer", ItemDrop.ItemData.ItemType.Tool, 1, new Vector3(0.3f, 0.6f, 0.1f));
    }

    private static Piece Building(string name, string token, string display, string layer, Vector3 size) {
        GameObject go = Prefab(name, layer);
        Box(go, size);
        var piece = go.AddComponent<Piece>();
        piece.m_name = token;
        Word(token, display);
        return piece;
    }

    private static void BuildPieces() {
        Building("piece_workbench", "$piece_workbench", "Workbench", "piece", new Vector3(2f, 1f, 1f));

        GameObject chest = Building("piece_chest_wood", "$piece_chestwood", "Chest", "piece", new Vector3(1.2f, 0.8f, 0.8f)).gameObject;
        var box = chest.AddComponent<Container>();
        box.m_name = "$piece_chestwood";
        box.m_width = 5;
        box.m_height = 4;

        GameObject personal = Building("piece_chest_private", "$piece_chestprivate", "Personal chest", "piece", new Vector3(1f, 0.8f, 0.6f)).gameObject;
        var pbox = personal.AddComponent<Container>();
        pbox.m_name = "$piece_chestprivate";
        pbox.m_privacy = Container.PrivacySetting.Private;

        GameObject smelter = Building("smelter", "$piece_smelter", "Smelter", "piece", new Vector3(1.5f, 2.5f, 1.5f)).gameObject;
        var sm = smelter.AddComponent<Smelter>();
        sm.m_name = "$piece_smelter";
        sm.m_fuelItem = s_items["Coal"];
        sm.m_conversion.Add(new Smelter.ItemConversion { m_from = s_items["CopperOre"], m_to = s_items["Copper"] });
        sm.m_conversion.Add(new Smelter.ItemConversion { m_from = s_items["TinOre"], m_to = s_items["Tin"] });
        sm.m_outputPoint = Path(smelter, "output");
        sm.m_outputPoint.localPosition = new Vector3(0f, 0.5f, 1.5f);

        GameObject ward = Building("dverger_guardstone", "$piece_dvergerguardstone", "Dvergr guardstone", "piece", new Vector3(1f, 2f, 1f)).gameObject;
        ward.AddComponent<PrivateArea>().m_radius = 10f;
        ward.AddComponent<WearNTear>();
        ward.AddComponent<Demister>();

        GameObject nest = Prefab("Spawner_GreydwarfNest", "piece");
        Box(nest, new Vector3(2f, 2f, 2f));
        nest.AddComponent<SpawnArea>();
        nest.AddComponent<Destructible>();
        nest.AddComponent<WearNTear>();
        nest.AddComponent<HoverText>();
        nest.AddComponent<DropOnDestroyed>();
        Word("enemy_greydwarfspawner", "Greydwarf nest");

        GameObject bush = Prefab("RaspberryBush", "piece_nonsolid");
        Box(bush, new Vector3(1f, 1f, 1f));
        var pick = bush.AddComponent<Pickable>();
        pick.m_itemPrefab = s_items["Raspberry"].gameObject;

        GameObject grown = Prefab("Pickable_Carrot", "piece_nonsolid");
        Box(grown, new Vector3(0.5f, 0.5f, 0.5f));
        grown.AddComponent<Pickable>().m_itemPrefab = s_items["Carrot"].gameObject;

        Piece sapling = Building("sapling_carrot", "$piece_sapling_carrot", "Carrot sapling", "piece_nonsolid", new Vector3(0.4f, 0.4f, 0.4f));
        sapling.m_resources = new[] { new Piece.Requirement { m_resItem = s_items["CarrotSeeds"], m_amount = 1 } };
        sapling.m_cultivatedGroundOnly = true;
        var plant = sapling.gameObject.AddComponent<Plant>();
        plant.m_grownPrefabs = new[] { grown };
    }

    // A humanoid with hand bones under Visual/Armature; returns the prefab.
    private static GameObject Creature(string name, string token, Character.Faction faction, System.Type type, string right, string left) {
        GameObject go = Prefab(name, "character");
        var capsule = go.AddComponent<CapsuleCollider>();
        capsule.center = new Vector3(0f, 0.9f, 0f);
        capsule.radius = 0.4f;
        capsule.height = 1.8f;
        var h = (Humanoid)go.AddComponent(type);
        h.m_name = token;
        h.m_faction = faction;
        h.m_health = 50f;
        Transform visual = Path(go, "Visual");
        visual.gameObject.AddComponent<Animator>();
        Model(visual, new Vector3(0.8f, 1.8f, 0.5f), new Vector3(0f, 0.9f, 0f));
        var vis = go.AddComponent<VisEquipment>();
        vis.m_rightHand = Path(go, "Visual/Armature/Hips/Spine/RightArm/" + right);
        vis.m_leftHand = Path(go, "Visual/Armature/Hips/Spine/LeftArm/" + left);
        vis.m_rightHand.localPosition = new Vector3(-0.4f, 1.1f, 0.2f);
        vis.m_leftHand.localPosition = new Vector3(0.4f, 1.1f, 0.2f);
        return go;
    }

    private static void BuildCreatures() {
        GameObject greyling = Creature("Greyling", "$enemy_greyling", Character.Faction.ForestMonsters, typeof(Humanoid), "RightHand", "LeftHand");
        greyling.AddComponent<MonsterAI>();
        greyling.AddComponent<CharacterDrop>();
        greyling.AddComponent<Tameable>();
        greyling.AddComponent<Procreation>();
        Word("enemy_greyling", "Greyling");

        GameObject dverger = Creature("Dverger", "$enemy_dverger", Character.Faction.Dverger, typeof(Humanoid), "r_hand", "l_hand");
        dverger.AddComponent<MonsterAI>();
        dverger.AddComponent<CharacterDrop>();
        dverger.AddComponent<NpcTalk>();
        var hd = dverger.GetComponent<Humanoid>();
        hd.m_defaultItems = new[] { s_items["Hammer"].gameObject };
        hd.m_randomWeapon = new[] { s_items["StaffFireball"].gameObject, s_items["StaffIceShards"].gameObject };
        hd.m_randomArmor = new[] { s_items["Iron"].gameObject };
        hd.m_randomShield = new GameObject[0];
        hd.m_randomSets = new[] { s_items["Copper"].gameObject };
        Word("enemy_dverger", "Dvergr");
    }
}
