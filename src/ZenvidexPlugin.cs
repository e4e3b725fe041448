/*
 * Sets up the mod when BepInEx loads it. Awake binds every setting, registers the console
 * commands, adds the wand controller on clients that have a GUI, and runs Harmony over each type
 * in the assembly. Later, once vanilla prefabs are available, CreatePrefabs clones the two worker
 * prefabs and registers the wand and both houses. The grip and glow settings are free text, parsed
 * into case-insensitive tables. Each table is cached together with the exact string it was built
 * from, so a changed setting is re-parsed on its next read. Every visual setting change also bumps
 * VisualVersion.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using Jotunn.Managers;
using Jotunn.Utils;
using UnityEngine;

namespace Zenvidex
{
    /// <summary>
    /// Jotunn uses these flags to require the mod on every peer, with versions that match up to the
    /// minor number.
    /// </summary>
    [BepInPlugin(Guid, "Zenvidex", Version)]
    [BepInDependency(Jotunn.Main.ModGuid)]
    [NetworkCompatibility(CompatibilityLevel.EveryoneMustHaveMod, VersionStrictness.Minor)]
    public class ZenvidexPlugin : BaseUnityPlugin
    {
        /// <summary>
        /// The same id serves as the BepInEx plugin id and the Harmony instance id in Awake.
        /// </summary>
        public const string Guid = "quadalix.zenvidex";
        public const string Version = "0.9.0";
        /// <summary>
        /// These names are given to the cloned prefabs and passed as the first argument when the
        /// display name is built in CreatePrefabs.
        /// </summary>
        public const string PrefabName = "Moonass";
        public const string KarlanPrefabName = "Karlan";

        /// <summary>
        /// All config entries are static and stay null until Awake binds them, so the static
        /// helpers below may only run after Awake.
        /// </summary>
        internal static ConfigEntry<string> KarlanCost;
        internal static ConfigEntry<int> KarlanCapacity;
        internal static ConfigEntry<float> KarlanHouseScale;
        internal static ConfigEntry<string> KarlanHouseBase;
        internal static ConfigEntry<float> KarlanScale;

        /// <summary>
        /// The Chain entries are bound with the shared admin-only attribute in Awake.
        /// </summary>
        internal static ConfigEntry<int> ChainMaxCells;
        internal static ConfigEntry<float> StationRadius;
        internal static ConfigEntry<int> MinStationSpace;
        internal static ConfigEntry<int> ChainMaxRadius;

        internal static ConfigEntry<string> WandModel;
        internal static ConfigEntry<string> WandIconColor;
        // The cost of the Moonass House: Prefab:amount list, the house capacity.
        internal static ConfigEntry<string> HouseCost;
        internal static ConfigEntry<int> HouseCapacity;
        // The visible size of Moonass House and Moonass.
        internal static ConfigEntry<float> HouseScale;
        internal static ConfigEntry<float> MoonassScale;
        /// <summary>
        /// Defaults to true, so pick-up and delivery logging is on unless turned off.
        /// </summary>
        internal static ConfigEntry<bool> Verbose;
        // The size/pose of the picked item in the moonass's hand.
        internal static ConfigEntry<float> HeldScale;
        // The largest size of a small picked item (ore/ingot/coal): its model shrinks to this height;
        // the weapons/tools of the list below are left alone.
        internal static ConfigEntry<float> MaxHeldSize;
        /// <summary>
        /// These are kept as text and parsed again with ParseVec on every GetGrip call that finds
        /// no table entry.
        /// </summary>
        internal static ConfigEntry<string> GripOffset;
        internal static ConfigEntry<string> GripRotation;
        internal static ConfigEntry<string> ItemGrips;
        internal static ConfigEntry<string> GlowItems;
        internal static ConfigEntry<string> GlowColor;
        internal static ConfigEntry<float> GlowRange;
        internal static ConfigEntry<float> GlowIntensity;

        /// <summary>
        /// Assigned first thing in Awake, before any code that logs through it.
        /// </summary>
        internal static ManualLogSource Log;
        // The grip of the item in hand: its own scale plus the shift and turn (meters, degrees).
        internal struct Grip
        {
            /// <summary>
            /// It is clamped to 0.05–5 when it comes from the ItemGrips table, and taken unclamped
            /// from HeldScale otherwise.
            /// </summary>
            public float Scale;
            public Vector3 Offset;
            public Vector3 Rotation;
        }

        // Парсер 'ItemGrips': префаб -> своя длина/сдвиг/поворот.
        private static Dictionary<string, Grip> _gripTable;
        /// <summary>
        /// Holds the ItemGrips text that _gripTable was parsed from; any difference makes
        /// ItemGripTable rebuild it.
        /// </summary>
        private static string _gripTableSrc;
        internal static int VisualVersion; // settings were changed -> refresh the zenvidex

        // 'Glowing items': which items glow in the hands like a torch, and with what light.
        internal struct Glow
        {
            /// <summary>
            /// An RGB triple stored in a Vector3, read from text by ParseVec or from table numbers.
            /// </summary>
            public Vector3 Color;
            public float Range;
            public float Intensity;
        }

        // Парсер 'GlowItems': префаб -> свой свет (цвет/дальность/яркость).
        private static Dictionary<string, List<float>> _glowTable;
        /// <summary>
        /// Holds the GlowItems text that _glowTable was parsed from, and works the same way as
        /// _gripTableSrc.
        /// </summary>
        private static string _glowTableSrc;

        /// <summary>
        /// Log is set before anything that could log. The entries are bound before their
        /// SettingChanged handlers are attached, and patching runs last.
        /// </summary>
        private void Awake()
        {
            Log = Logger;
            L.Bind(Config);
            // One attribute instance is shared by every entry that Jotunn should treat as
            // admin-only.
            var adminOnly = new ConfigurationManagerAttributes { IsAdminOnly = true };
            // The AcceptableValueRange keeps the value within 2–20.
            ChainMaxCells = Config.Bind("Chain", "Max cells", 20,
                new ConfigDescription(L.T("The largest number of tasks in the chain of one worker (the \"+ Task\" button in the chain window).",
                    "Наибольшее число задач в цепочке одного работника (в окне цепочки кнопка «+ Задача»)."), new AcceptableValueRange<int>(2, 20), adminOnly));
            MinStationSpace = Config.Bind("Chain", "Min station space", 1,
                new ConfigDescription(L.T(
                    "Destination station: the worker does not go for cargo until the station has this many free places (for ore or fuel). 1 = carries at once, even a single piece. More = fewer trips, but bigger loads.",
                    "Станок-приёмник: работник не идёт за грузом, пока в станке не освободится столько мест (руды или топлива). 1 — носит сразу, даже по одной штуке. Больше — реже ходит, но носит помногу."),
                    new AcceptableValueRange<int>(1, 20), adminOnly));
            ChainMaxRadius = Config.Bind("Chain", "Max radius", 30,
                new ConfigDescription(L.T("The largest radius of a zone (all chests, stations or bushes around the point you picked with the wand), m.",
                    "Наибольший радиус зоны (все сундуки, станки или кусты вокруг точки, которую вы указали жезлом), м."), new AcceptableValueRange<int>(5, 50), adminOnly));
            // MoonassSpeech binds its own entries on the same config file.
            MoonassSpeech.Bind(Config);
            StationRadius = Config.Bind("General", "Station output radius", 2f,
                new ConfigDescription(L.T("Source station: the radius around the output point where the worker picks up finished items from the ground, m.",
                    "Станок-источник: радиус вокруг точки выдачи, где работник подбирает готовое с земли, м."), new AcceptableValueRange<float>(0.5f, 5f), adminOnly));

            // A plain string with no change handler, read only when the wand prefab is built.
            WandModel = Config.Bind("Wand", "Model", "StaffIceShards",
                L.T("The game staff whose model and icon the Moon Wand uses (needs a game restart): StaffIceShards (Frost Staff), StaffFireball (Staff of Embers), StaffShield (Staff of Protection), StaffSkeleton (Staff of the Dead), StaffGreenRoots (Staff of Nature).",
                    "Посох игры, чья модель и иконка у Лунного жезла (нужен перезапуск игры): StaffIceShards (Посох льда), StaffFireball (Посох углей), StaffShield (Посох защиты), StaffSkeleton (Посох мёртвых), StaffGreenRoots (Посох дикой природы)."));
            WandIconColor = Config.Bind("Wand", "Icon background", "0.45 0.3 0.85",
                L.T("The color of the plate under the wand icon: R G B from 0 to 1 (needs a game restart).",
                    "Цвет плашки под иконкой жезла: R G B от 0 до 1 (нужен перезапуск игры)."));
            // No value range is given; the text is read and parsed by the house code.
            HouseCost = Config.Bind("House", "Cost", "Wood:10, Resin:4, Thistle:2",
                new ConfigDescription(L.T("The cost of the Moonass House: Prefab:amount, comma-separated.",
                    "Стоимость Дома Лунопопиков: Префаб:количество через запятую."), null, adminOnly));
            HouseCapacity = Config.Bind("House", "Zenvidex per house", 6,
                new ConfigDescription(L.T("How many Zenvidex can be summoned from one house (LMB with the wand on the house).",
                    "Сколько Лунопопиков можно призвать из одного дома (ЛКМ жезлом на доме)."), new AcceptableValueRange<int>(1, 10), adminOnly));
            HouseScale = Config.Bind("House", "House scale", 0.7f,
                new ConfigDescription(L.T("The size of the Moonass House (1 = like a Greydwarf nest). Applies at once, also to houses already built.",
                    "Размер Дома Лунопопиков (1 = как гнездо грейдворфов). Меняется сразу, у уже построенных домов тоже."), new AcceptableValueRange<float>(0.3f, 2f), adminOnly));
            // Changing either house scale runs the same ApplyScaleAll, which updates houses that
            // are already built.
            HouseScale.SettingChanged += (_, __) => MoonassHouse.ApplyScaleAll();

            KarlanCost = Config.Bind("KarlanHouse", "Cost", "BlackMarble:10, YggdrasilWood:10, Sap:4",
                new ConfigDescription(L.T("The cost of the Karlan House: Prefab:amount, comma-separated. By default items that are found only in the Mistlands (black marble, Yggdrasil wood, sap).",
                    "Стоимость Дома Карланов: Префаб:количество через запятую. По умолчанию предметы, которые добываются только в Туманных землях (чёрный мрамор, древо Иггдрасиля, сок)."), null, adminOnly));
            KarlanCapacity = Config.Bind("KarlanHouse", "Karlans per house", 6,
                new ConfigDescription(L.T("How many Karlans can be summoned from one house (LMB with the wand on the house).",
                    "Сколько Карланов можно призвать из одного дома (ЛКМ жезлом на доме)."), new AcceptableValueRange<int>(1, 10), adminOnly));
            KarlanHouseScale = Config.Bind("KarlanHouse", "House scale", 0.8f,
                new ConfigDescription(L.T("The size of the Karlan House (1 = the size of the game model). Applies at once, also to houses already built.",
                    "Размер Дома Карланов (1 = размер модели игры). Меняется сразу, у уже построенных домов тоже."), new AcceptableValueRange<float>(0.3f, 2f), adminOnly));
            KarlanHouseScale.SettingChanged += (_, __) => MoonassHouse.ApplyScaleAll();
            KarlanHouseBase = Config.Bind("KarlanHouse", "Base prefab", "dverger_guardstone",
                L.T("The game building whose model the Karlan House uses (needs a game restart). If there is none, a Greydwarf nest is used and all prefabs with the word dverger are written to the log: pick a suitable one from them.",
                    "Постройка игры, чья модель у Дома Карланов (нужен перезапуск игры). Если такой нет, берётся гнездо грейдворфов, а в лог выписываются все префабы со словом dverger: выберите из них подходящий."));

            KarlanScale = Config.Bind("Visual", "Karlan scale", 0.6f,
                new ConfigDescription(L.T("The size of a Karlan (1 = like a Dverger). The item in hand shrinks together with it.",
                    "Размер Карлана (1 = как Дверг). Предмет в руке уменьшается вместе с ним."), new AcceptableValueRange<float>(0.3f, 2f), adminOnly));
            // Both worker prefabs carry MoonassWorker, so this resizes Moonass workers as well as
            // Karlans. The counter bump then lets held items be redone at the new size.
            KarlanScale.SettingChanged += (_, __) =>
            {
                // FindObjectsSortMode.None skips sorting, since the order does not matter here.
                foreach (var m in UnityEngine.Object.FindObjectsByType<MoonassWorker>(FindObjectsSortMode.None)) m.ApplyScale();
                VisualVersion++;
            };
            Verbose = Config.Bind("Debug", "Verbose log", true, L.T("Write to the log what was picked up and where it was taken.", "Писать в лог, что подобрал и куда отнёс."));

            // Handled the same way as KarlanScale: every live worker is rescaled and the counter
            // is bumped.
            MoonassScale = Config.Bind("Visual", "Moonass scale", 0.8f,
                new ConfigDescription(L.T("The size of a Moonass (1 = like a Greyling). The item in hand shrinks together with it.",
                    "Размер Лунопопика (1 = как Greyling). Предмет в руке уменьшается вместе с ним."), new AcceptableValueRange<float>(0.3f, 2f), adminOnly));
            MoonassScale.SettingChanged += (_, __) =>
            {
                foreach (var m in UnityEngine.Object.FindObjectsByType<MoonassWorker>(FindObjectsSortMode.None)) m.ApplyScale();
                VisualVersion++;
            };
            HeldScale = Config.Bind("Visual", "Held item scale", 1f,
                L.T("The size of the item in a worker's hand (1 = the real size of the item).", "Размер предмета в руке работника (1 = настоящий размер предмета)."));
            MaxHeldSize = Config.Bind("Visual", "Max held size", 0.15f,
                new ConfigDescription(L.T(
                    "The largest size of an item in hand, m (for a worker of size 1). Applies to small items (berries, ingots, coal, trophies): their model shrinks to this size. Weapons, tools, the torch and items from Item grips are left alone.",
                    "Наибольший размер предмета в руке, м (для работника размера 1). Касается мелких предметов (ягоды, слитки, уголь, трофеи): их модель уменьшается до этого размера. Оружие, инструменты, факел и предметы из Item grips не трогает."),
                    new AcceptableValueRange<float>(0.05f, 2f)));
            // MaxHeldSize has no admin attribute, so unlike the Chain and House entries it is not
            // admin-only.
            MaxHeldSize.SettingChanged += (_, __) => VisualVersion++;
            GripOffset = Config.Bind("Visual", "Grip offset", "0 0.1 0",
                L.T("The offset of the item in hand, m: x y z separated by spaces. Easier to change with the moonass_grip command.", "Сдвиг предмета в руке, м: x y z через пробел. Удобнее менять командой moonass_grip."));
            GripRotation = Config.Bind("Visual", "Grip rotation", "-10 100 50",
                L.T("The rotation of the item in hand, degrees: x y z separated by spaces.", "Поворот предмета в руке, градусы: x y z через пробел."));
            ItemGrips = Config.Bind("Visual", "Item grips", "Thistle=0.4 0 0.1 0 0 0 -100",
                L.T("Own grip for individual items: Prefab=scale offset_x y z rotation_x y z, entries separated by ';'. Easier to change with the command moonass_grip <Prefab> ...",
                    "Свой хват для отдельных предметов: Префаб=размер сдвиг_x y z поворот_x y z, записи через ';'. Удобнее менять командой moonass_grip <Префаб> ..."));
            GlowItems = Config.Bind("Visual", "Glowing items", "Thistle",
                L.T("Items that glow in a worker's hand like a torch, entries separated by ';'. Just Prefab: the common light (Glow color/range/intensity). Prefab=R G B [range] [intensity]: its own light, decimals with a point. Easier to change with the command moonass_glow <Prefab> ...",
                    "Предметы, которые светятся в руке работника как факел, записи через ';'. Просто Префаб: общий свет (Glow color/range/intensity). Префаб=R G B [дальность] [яркость]: свой свет, дробные числа через точку. Удобнее менять командой moonass_glow <Префаб> ..."));
            GlowColor = Config.Bind("Visual", "Glow color", "0.45 0.75 1", L.T("The glow color: R G B from 0 to 1 separated by spaces.", "Цвет свечения: R G B от 0 до 1 через пробел."));
            GlowRange = Config.Bind("Visual", "Glow range", 6f, L.T("The glow range, m.", "Дальность свечения, м."));
            GlowIntensity = Config.Bind("Visual", "Glow intensity", 1.5f, L.T("The glow brightness.", "Яркость свечения."));
            // None of these handlers touch the cached tables directly; the caches notice the new
            // text on their next read. The handlers only bump the counter.
            HeldScale.SettingChanged += (_, __) => VisualVersion++;
            GripOffset.SettingChanged += (_, __) => VisualVersion++;
            GripRotation.SettingChanged += (_, __) => VisualVersion++;
            ItemGrips.SettingChanged += (_, __) => VisualVersion++;
            GlowItems.SettingChanged += (_, __) => VisualVersion++;
            GlowColor.SettingChanged += (_, __) => VisualVersion++;
            GlowRange.SettingChanged += (_, __) => VisualVersion++;
            GlowIntensity.SettingChanged += (_, __) => VisualVersion++;

            // CreatePrefabs unsubscribes itself, so the prefabs are built once.
            PrefabManager.OnVanillaPrefabsAvailable += CreatePrefabs;
            CommandManager.Instance.AddConsoleCommand(new SpawnCommand());
            CommandManager.Instance.AddConsoleCommand(new RemoveCommand());
            CommandManager.Instance.AddConsoleCommand(new HandsCommand());
            CommandManager.Instance.AddConsoleCommand(new GripCommand());
            CommandManager.Instance.AddConsoleCommand(new GlowCommand());
            // A headless server gets no wand controller, since it has no player input.
            if (!Jotunn.Managers.GUIManager.IsHeadless())
                gameObject.AddComponent<WandController>();

            // Мы сами патчим сборку (без [HarmonyPatch] на Plugin): патчится только существующее.
            Harmony harmony = new Harmony(Guid);
            // Each type gets its own try/catch, so one failing patch is logged with the type name
            // and does not stop the rest from being applied.
            foreach (Type type in typeof(ZenvidexPlugin).Assembly.GetTypes())
                try { harmony.CreateClassProcessor(type).Patch(); }
                catch (Exception ex) { Log.LogError(L.F("Patch {0} was not applied: {1}", "Патч {0} не применён: {1}", type.Name, ex.Message)); }
        }

        /// <summary>
        /// The Moonass and Karlan workers are cloned first, then the wand and the two houses are
        /// registered (false, then true).
        /// </summary>
        private void CreatePrefabs()
        {
            // Unsubscribing before any work keeps a second raise of the event from cloning the
            // prefabs again.
            PrefabManager.OnVanillaPrefabsAvailable -= CreatePrefabs;
            MakeWorker(PrefabName, "Greyling", L.T(PrefabName, ""), false);
            MakeWorker(KarlanPrefabName, "Dverger", L.T(KarlanPrefabName, ""), true);
            MoonassWand.Register();
            MoonassHouse.Register(false);
            MoonassHouse.Register(true);
        }

        // A prefab of a tameable worker cloned from "basePrefab" (Greyling or Dverger).
        private static void MakeWorker(string prefabName, string basePrefab, string displayName, bool karlan)
        {
            // On a failed clone the worker is skipped after logging, and the other prefabs are
            // still created.
            GameObject prefab = PrefabManager.Instance.CreateClonedPrefab(prefabName, basePrefab);
            if (prefab == null)
            {
                Log.LogError(L.F("Could not clone {0}", "Не удалось клонировать {0}", basePrefab));
                return;
            }
            // Both base prefabs are expected to carry a Character; there is no null check here.
            Character ch = prefab.GetComponent<Character>();
            ch.m_name = displayName;
            // The Players faction puts the worker on the players' side.
            ch.m_faction = Character.Faction.Players;
            // Practically unkillable: huge health and immune to every kind of damage.
            ch.m_health = 100000f;
            // Every damage type in the struct is set to Immune, so together with the health value
            // hits leave no mark.
            ch.m_damageModifiers = new HitData.DamageModifiers { m_blunt = HitData.DamageModifier.Immune,
                m_slash = HitData.DamageModifier.Immune, m_pierce = HitData.DamageModifier.Immune,
                m_chop = HitData.DamageModifier.Immune, m_pickaxe = HitData.DamageModifier.Immune,
                m_fire = HitData.DamageModifier.Immune, m_frost = HitData.DamageModifier.Immune,
                m_lightning = HitData.DamageModifier.Immune, m_poison = HitData.DamageModifier.Immune,
                m_spirit = HitData.DamageModifier.Immune };
            if (karlan)
            {
                // A Dverger comes with its own gear, drops, talk and taming; a Karlan has none of that.
                var humanoid = prefab.GetComponent<Humanoid>();
                // The field names are looked up by reflection, and EmptyArray quietly skips any
                // that is missing or is not an array.
                if (humanoid != null)
                    foreach (string f in new[] { "m_defaultItems", "m_randomWeapon", "m_randomArmor", "m_randomShield", "m_randomSets" })
                        EmptyArray(humanoid, f);
                // Components are matched by their exact runtime type name, so a type with any
                // other name stays.
                var cut = new System.Collections.Generic.HashSet<string> { "CharacterDrop", "NpcTalk", "Tameable", "Procreation" };
                // Each pass searches the whole hierarchy, inactive children included. The loop
                // stops as soon as a pass destroys nothing, and never runs more than three passes.
                for (int pass = 0; pass < 3; pass++) // MonoBehaviours can sit on children
                {
                    bool any = false;
                    foreach (MonoBehaviour mb in prefab.GetComponentsInChildren<MonoBehaviour>(true))
                        if (mb != null && cut.Contains(mb.GetType().Name))
                        {
                            // DestroyImmediate removes the component at once, so the next pass's
                            // search already sees the result.
                            UnityEngine.Object.DestroyImmediate(mb);
                            any = true;
                        }
                    if (!any) break;
                }
            }
            // This is added to both worker kinds, which is why the scale handlers find Moonass and
            // Karlan alike.
            prefab.AddComponent<MoonassWorker>();
            // Hands the finished clone to Jotunn's prefab manager for registration.
            PrefabManager.Instance.AddPrefab(prefab);
            Log.LogInfo(L.F("Prefab {0} created (based on {1})", "Префаб {0} создан (основа {1})", prefabName, basePrefab));
        }

        // An empty array of the needed type in an array field (via reflection).
        private static void EmptyArray(object obj, string field)
        {
            // AccessTools.Field looks the field up by name, non-public fields included.
            System.Reflection.FieldInfo fi = AccessTools.Field(obj.GetType(), field);
            if (fi == null || !fi.FieldType.IsArray) return;
            // The empty array has the field's own element type, so a GameObject[] field gets a new
            // GameObject[0] and the assignment is type-correct.
            fi.SetValue(obj, Array.CreateInstance(fi.FieldType.GetElementType(), 0));
        }

        // Vector3 from a text "x y z" (also "x;y;z"); no numbers -> zero.
        internal static Vector3 ParseVec(string s)
        {
            // Each token keeps its place even if it fails to parse. For example, "a 2 3" gives (0,
            // 2, 3), "1,5 2" gives (1.5, 2, 0), and tokens after the third are ignored.
            Vector3 res = Vector3.zero;
            if (string.IsNullOrEmpty(s)) return res;
            string[] parts = s.Split(new[] { ' ', ';' }, StringSplitOptions.RemoveEmptyEntries);
            for (int i = 0; i < parts.Length && i < 3; i++)
            {
                float v;
                if (float.TryParse(parts[i].Replace(',', '.'), NumberStyles.Float, CultureInfo.InvariantCulture, out v)) res[i] = v;
            }
            return res;
        }

        /// <summary>
        /// Writes up to three decimals with a point, so the text reads back through ParseVec;
        /// 1.23456 becomes "1.235".
        /// </summary>
        internal static string VecText(Vector3 v)
        {
            return string.Format(CultureInfo.InvariantCulture, "{0:0.###} {1:0.###} {2:0.###}", v.x, v.y, v.z);
        }

        /// <summary>
        /// Writes seven numbers in the order ItemGripTable reads them: scale, offset, then
        /// rotation. Scale 0.4, offset (0,0.1,0) and rotation (0,0,-100) give "0.4 0 0.1 0 0 0
        /// -100".
        /// </summary>
        internal static string GripText(Grip g)
        {
            return string.Format(CultureInfo.InvariantCulture, "{0:0.###} {1} {2}", g.Scale, VecText(g.Offset), VecText(g.Rotation));
        }

        // The grip of an item by its prefab name: from the table or the common GripOffset/GripRotation.
        internal static Grip GetGrip(string prefabName)
        {
            // A table entry wins outright. Only when there is none are all three fields filled
            // from the common settings.
            Grip g;
            if (!string.IsNullOrEmpty(prefabName) && ItemGripTable().TryGetValue(prefabName, out g)) return g;
            g.Scale = HeldScale.Value;
            g.Offset = ParseVec(GripOffset.Value);
            g.Rotation = ParseVec(GripRotation.Value);
            return g;
        }

        /// <summary>
        /// Matching is case-insensitive, since the table uses OrdinalIgnoreCase.
        /// </summary>
        internal static bool HasItemGrip(string prefabName)
        {
            return !string.IsNullOrEmpty(prefabName) && ItemGripTable().ContainsKey(prefabName);
        }

        /// <summary>
        /// Returns the cached dictionary itself, not a copy. A caller that edits it and then calls
        /// SaveItemGrips changes the stored text, and the next call parses that text again.
        /// </summary>
        internal static Dictionary<string, Grip> ItemGripTable()
        {
            string src = ItemGrips.Value ?? "";
            if (_gripTable != null && _gripTableSrc == src) return _gripTable;
            var table = new Dictionary<string, Grip>(StringComparer.OrdinalIgnoreCase);
            // Segments are split only on ';'. Empty segments have no '=' and are dropped by the
            // next check.
            foreach (string part in src.Split(new[] { ';' }))
            {
                int eq = part.IndexOf('=');
                // eq <= 0 skips segments with no '=' and segments that start with '=', since those
                // have no name.
                if (eq <= 0) continue;
                string name = part.Substring(0, eq).Trim();
                List<float> numbers = ParseNumbers(part.Substring(eq + 1));
                if (name.Length == 0 || numbers.Count == 0) continue;
                // Out-of-range scales are clamped, so a scale of 10 becomes 5.
                var g = new Grip { Scale = Mathf.Clamp(numbers[0], 0.05f, 5f), Offset = Vector3.zero, Rotation = Vector3.zero };
                // The offset needs at least four numbers and the rotation at least seven. With two
                // or three numbers only the scale is used; with four to six, the scale and the
                // offset.
                if (numbers.Count >= 4) g.Offset = new Vector3(numbers[1], numbers[2], numbers[3]);
                if (numbers.Count >= 7) g.Rotation = new Vector3(numbers[4], numbers[5], numbers[6]);
                // When a name appears twice, the later entry replaces the earlier one.
                table[name] = g;
            }
            _gripTable = table;
            _gripTableSrc = src;
            return table;
        }

        /// <summary>
        /// Writing Value fires SettingChanged, which bumps VisualVersion. Entries come out in the
        /// dictionary's enumeration order, joined with "; ".
        /// </summary>
        internal static void SaveItemGrips(Dictionary<string, Grip> table)
        {
            var parts = new List<string>();
            foreach (KeyValuePair<string, Grip> kv in table)
                parts.Add(kv.Key + "=" + GripText(kv.Value));
            ItemGrips.Value = string.Join("; ", parts.ToArray());
        }

        internal static Dictionary<string, List<float>> GlowTable()
        {
            string src = GlowItems.Value ?? "";
            if (_glowTable != null && _glowTableSrc == src) return _glowTable;
            var table = new Dictionary<string, List<float>>(StringComparer.OrdinalIgnoreCase);
            // Entries here are split on both ';' and ',', so no comma reaches ParseNumbers and
            // decimals must be written with a point.
            foreach (string part in src.Split(new[] { ';', ',' }, StringSplitOptions.RemoveEmptyEntries))
            {
                string p = part.Trim();
                int eq = p.IndexOf('=');
                string name = (eq < 0 ? p : p.Substring(0, eq)).Trim();
                if (name.Length == 0) continue;
                // A bare name such as "Thistle" maps to an empty list, meaning the common light.
                // "Torch=1 0.5 0 8" maps to [1, 0.5, 0, 8].
                table[name] = eq < 0 ? new List<float>() : ParseNumbers(p.Substring(eq + 1));
            }
            _glowTable = table;
            _glowTableSrc = src;
            return table;
        }

        /// <summary>
        /// An empty list is written back as the bare name, so a SaveGlowTable/GlowTable round trip
        /// keeps "common light" entries.
        /// </summary>
        internal static void SaveGlowTable(Dictionary<string, List<float>> table)
        {
            var parts = new List<string>();
            foreach (KeyValuePair<string, List<float>> kv in table)
            {
                if (kv.Value.Count == 0) { parts.Add(kv.Key); continue; }
                var nums = new List<string>();
                foreach (float v in kv.Value) nums.Add(v.ToString("0.###", CultureInfo.InvariantCulture));
                parts.Add(kv.Key + "=" + string.Join(" ", nums.ToArray()));
            }
            GlowItems.Value = string.Join("; ", parts.ToArray());
        }

        // The common light (the 'Glow color/range/intensity' settings).
        internal static Glow CommonGlow()
        {
            // Reads the three settings on every call; nothing here is cached.
            return new Glow { Color = ParseVec(GlowColor.Value), Range = GlowRange.Value, Intensity = GlowIntensity.Value };
        }

        // The light of an item: from the table (its own one, or the common one) or, when there is no entry, from the common one.
        internal static bool TryGetGlow(string prefabName, out Glow g)
        {
            // g is filled with the common light before the lookup, so it holds valid values even
            // when the method returns false.
            g = CommonGlow();
            List<float> v;
            if (string.IsNullOrEmpty(prefabName) || !GlowTable().TryGetValue(prefabName, out v)) return false;
            // Numbers only override from the front. "X=1 0" leaves the whole common light in
            // place, while four numbers also replace the range and five replace the intensity.
            if (v.Count >= 3) g.Color = new Vector3(v[0], v[1], v[2]);
            if (v.Count >= 4) g.Range = v[3];
            if (v.Count >= 5) g.Intensity = v[4];
            return true;
        }

        /// <summary>
        /// True for any listed prefab, whether it has its own numbers or uses the common light.
        /// </summary>
        internal static bool IsGlowing(string prefabName)
        {
            Glow g;
            return TryGetGlow(prefabName, out g);
        }

        // The prefab has its own light in the table (numbers after '='), not the common one.
        internal static bool HasOwnGlow(string prefabName)
        {
            List<float> v;
            // The threshold of three numbers matches the point where TryGetGlow starts replacing
            // the color.
            return !string.IsNullOrEmpty(prefabName) && GlowTable().TryGetValue(prefabName, out v) && v.Count >= 3;
        }

        internal static string GlowText(Glow g)
        {
            return L.F("color {0}, range {1:0.##} m, intensity {2:0.##}", "цвет {0}, дальность {1:0.##} м, яркость {2:0.##}",
                VecText(g.Color), g.Range, g.Intensity);
        }

        // Numbers out of a text, separated by spaces or tabs; junk is skipped.
        private static List<float> ParseNumbers(string s)
        {
            // Unparseable tokens are dropped, so the numbers after them move forward. "abc 2"
            // gives [2], unlike ParseVec, which keeps each position.
            var res = new List<float>();
            foreach (string part in s.Split(new[] { ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries))
            {
                float v;
                // A comma inside a token is read as a decimal point, so "1,5" becomes 1.5.
                if (float.TryParse(part.Replace(',', '.'), NumberStyles.Float, CultureInfo.InvariantCulture, out v)) res.Add(v);
            }
            return res;
        }
    }
}
