/*
 * Defines a placeable house for worker creatures in two variants. It is cloned from an existing
 * game prefab, and its state is kept on the house's network object (ZDO). Register builds each
 * house prefab once by cloning a base prefab, stripping unwanted components and adding this
 * script. Place checks protection and cost, spends resources, and records the creator and the cost
 * string. Summon and RecallNearest add and remove worker uids in a comma-separated members list.
 * AliveMembers prunes that list against a cached server-side scan of all worker ZDOs. Dismantle
 * works only once no members are outside; it drops the lost-item store and refunds the recorded
 * cost.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using Jotunn.Managers;
using UnityEngine;

namespace Zenvidex
{
    /// <summary>
    /// One component serves both house variants, and the variant is read from the GameObject name.
    /// Hoverable supplies the hover text, and Interactable routes the use key to Interact, which
    /// hands out the lost-item store.
    /// </summary>
    public class MoonassHouse : MonoBehaviour, Hoverable, Interactable
    {
        /// <summary>
        /// Name the cloned Moonass house prefab is registered under, and the spawner prefab it is
        /// cloned from.
        /// </summary>
        public const string PrefabName = "MoonassHouse";
        public const string BasePrefab = "Spawner_GreydwarfNest";

        /// <summary>
        /// The Karlan house can use a configured base prefab; KarlanFallbackBase is used when that
        /// setting is empty or names no existing prefab.
        /// </summary>
        public const string KarlanPrefabName = "KarlanHouse";
        private const string KarlanFallbackBase = "Spawner_GreydwarfNest";

        /// <summary>
        /// ZDO keys on the house object. CostKey holds the cost string spent at placement, so a
        /// refund matches what was paid even if the config changes later.
        /// </summary>
        private const string CreatorKey = "moonass_house_creator";
        private const string CreatorNameKey = "moonass_house_creator_name";
        private const string CostKey = "moonass_house_cost";
        // Уникальные номера живых работников на улице — строкой через запятую.
        private const string MembersKey = "moonass_house_members2";

        /// <summary>
        /// Component types removed from every cloned house, matched by the simple type name from
        /// GetType().Name, without namespace.
        /// </summary>
        private static readonly HashSet<string> Strip = new HashSet<string>
        {
            "SpawnArea", "CreatureSpawner", "DropOnDestroyed", "HoverText", "Destructible", "WearNTear", "Piece"
        };

        /// <summary>
        /// Reflection handle on a private Player field. If the field is not found this stays null
        /// and NoCost always answers false.
        /// </summary>
        private static readonly FieldInfo NoCostField = AccessTools.Field(typeof(Player), "m_noPlacementCost");

        /// <summary>
        /// Enabled house instances, kept by OnEnable and OnDisable and scanned by FindNear.
        /// </summary>
        private static readonly List<MoonassHouse> Houses = new List<MoonassHouse>();

        /// <summary>
        /// Unscaled base scales captured in Register. ApplyScale multiplies these rather than the
        /// current scale, so repeated calls do not compound: base 1.2 with config 0.5 always gives
        /// 0.6.
        /// </summary>
        private static Vector3 _baseScale = Vector3.one;
        private static Vector3 _karlanBaseScale = Vector3.one;

        /// <summary>
        /// Cached in Awake. Every method checks for presence and IsValid before touching the ZDO,
        /// because an instance may have no usable network view.
        /// </summary>
        private ZNetView _nview;

        // Склад потерянных предметов дома: их могут забрать, положить и оставить.
        private const string LostKey = "moonass_house_lost";
        /// <summary>
        /// The lost-item store is an 8 by 4 inventory, so 32 slots.
        /// </summary>
        private const int LostWidth = 8;
        private const int LostHeight = 4;
        /// <summary>
        /// Cache for LostCount: the raw ZDO string decoded last time and its total stack count. A
        /// recount happens only when the stored string changes.
        /// </summary>
        private string _lostRaw;
        private int _lostCount;

        /// <summary>
        /// Per-variant settings. Cost, Capacity and Scale are delegates, so config values are read
        /// at each call and a changed setting applies without registering again.
        /// </summary>
        internal sealed class Kind
        {
            public bool Karlan;
            public string HousePrefab;
            public string Worker;
            public Func<string> Cost;
            public Func<int> Capacity;
            public Func<float> Scale;
            public string Display { get { return Karlan ? L.T("Karlan House", "Дом Карланов") : L.T("Moonass House", "Дом Лунопопиков"); } }
            public string Nom { get { return Karlan ? L.T("Karlan", "Карлан") : L.T("Moonass", "Лунопопик"); } }
            public string Gen { get { return Karlan ? L.T("Karlan", "Карлана") : L.T("Moonass", "Лунопопика"); } }
            public string GenPl { get { return Karlan ? L.T("Karlans", "Карланов") : L.T("Zenvidex", "Лунопопиков"); } }
            public string NomPl { get { return Karlan ? L.T("Karlans", "Карланы") : L.T("Zenvidex", "Лунопопики"); } }
        }

        /// <summary>
        /// Capacity is at least 1, and scale is clamped to 0.3–2, so a config scale of 5 yields 2
        /// and a capacity of 0 yields 1.
        /// </summary>
        internal static readonly Kind MoonassKind = new Kind
        {
            Karlan = false,
            HousePrefab = PrefabName,
            Worker = ZenvidexPlugin.PrefabName,
            Cost = () => ZenvidexPlugin.HouseCost.Value,
            Capacity = () => Mathf.Max(1, ZenvidexPlugin.HouseCapacity.Value),
            Scale = () => Mathf.Clamp(ZenvidexPlugin.HouseScale.Value, 0.3f, 2f)
        };
        internal static readonly Kind KarlanKind = new Kind
        {
            Karlan = true,
            HousePrefab = KarlanPrefabName,
            Worker = ZenvidexPlugin.KarlanPrefabName,
            Cost = () => ZenvidexPlugin.KarlanCost.Value,
            Capacity = () => Mathf.Max(1, ZenvidexPlugin.KarlanCapacity.Value),
            Scale = () => Mathf.Clamp(ZenvidexPlugin.KarlanHouseScale.Value, 0.3f, 2f)
        };

        /// <summary>
        /// Maps the variant flag used by Register and callers to the matching settings object.
        /// </summary>
        internal static Kind KindOf(bool karlan) { return karlan ? KarlanKind : MoonassKind; }

        /// <summary>
        /// Instances are named after their prefab, with suffixes such as "(Clone)" or "Ghost", so a
        /// prefix test picks the variant. Any name not starting with the Karlan prefab name counts
        /// as Moonass.
        /// </summary>
        internal Kind HouseKind { get { return gameObject.name.StartsWith(KarlanPrefabName) ? KarlanKind : MoonassKind; } }

        private void OnEnable()
        {
            // The Contains check keeps one entry per house if OnEnable runs more than once.
            if (!Houses.Contains(this)) Houses.Add(this);
        }

        private void OnDisable()
        {
            Houses.Remove(this);
        }

        /// <summary>
        /// Returns the first listed house within 3 m horizontally of pos (squared distance 9), not
        /// the nearest one, or null if none qualifies. A house 2 m away sideways and 10 m higher
        /// still matches, since height is zeroed.
        /// </summary>
        internal static MoonassHouse FindNear(Vector3 pos)
        {
            foreach (MoonassHouse h in Houses)
            {
                if (h == null || h._nview == null || !h._nview.IsValid()) continue;
                Vector3 d = h.transform.position - pos;
                d.y = 0f;
                if (d.sqrMagnitude <= 9f) return h;
            }
            return null;
        }

        private void Awake()
        {
            // Scale is applied at Awake so every new instance, including ghosts, starts at the
            // current config scale.
            _nview = GetComponent<ZNetView>();
            ApplyScale();
        }

        internal void ApplyScale()
        {
            Kind k = HouseKind;
            transform.localScale = (k.Karlan ? _karlanBaseScale : _baseScale) * k.Scale();
        }

        /// <summary>
        /// Reports only the Moonass variant's scale.
        /// </summary>
        internal static float Scale
        {
            get { return MoonassKind.Scale(); }
        }

        /// <summary>
        /// Includes inactive objects, so a config change rescales every loaded house, including
        /// disabled ones.
        /// </summary>
        internal static void ApplyScaleAll()
        {
            foreach (MoonassHouse h in FindObjectsByType<MoonassHouse>(FindObjectsInactive.Include, FindObjectsSortMode.None))
                if (h != null) h.ApplyScale();
        }

        /// <summary>
        /// Builds one house prefab for the given variant. It clones the base, strips components,
        /// records the base scale, adds this script, logs what is left and registers the result.
        /// The clone is named after the variant's prefab name, which HouseKind later relies on.
        /// </summary>
        public static void Register(bool karlan)
        {
            Kind kind = KindOf(karlan);
            string baseName = BasePrefab;
            if (karlan)
            {
                string wanted = (ZenvidexPlugin.KarlanHouseBase.Value ?? "").Trim();
                // An empty setting or an unknown prefab falls back to the default base. The
                // warning lists prefab names containing "dverger" as candidates.
                if (wanted != "" && PrefabManager.Instance.GetPrefab(wanted) != null)
                {
                    baseName = wanted;
                }
                else
                {
                    baseName = KarlanFallbackBase;
                    ZenvidexPlugin.Log.LogWarning(L.F("Karlan House: prefab \"{0}\" not found, using {1}. Prefabs with the word dverger: ", "Дом Карланов: префаб «{0}» не найден, беру {1}. Префабы со словом dverger: ", wanted, baseName)
                        + string.Join(", ", DvergerPrefabNames().ToArray()));
                }
            }

            GameObject house = PrefabManager.Instance.CreateClonedPrefab(kind.HousePrefab, baseName);
            if (house == null)
            {
                ZenvidexPlugin.Log.LogError(L.F("{0}: could not clone {1}", "{0}: не удалось клонировать {1}", kind.Display, baseName));
                return;
            }

            // Copied so the Karlan extras do not change the shared Strip set used by the Moonass
            // variant.
            HashSet<string> strip = new HashSet<string>(Strip);
            if (karlan)
            {
                // мебели от чужого домика не нужно
                foreach (string s in new string[] { "PrivateArea", "Demister", "Container", "Fireplace", "CookingStation" })
                {
                    strip.Add(s);
                }
            }
            // Up to four passes. Unity will not destroy a component that another still requires,
            // so a later pass retries once dependents are gone. A pass that finds nothing to
            // remove ends the loop early.
            for (int pass = 0; pass < 4; pass++)
            {
                bool any = false;
                foreach (MonoBehaviour m in house.GetComponentsInChildren<MonoBehaviour>(true))
                {
                    if (m == null || !strip.Contains(m.GetType().Name)) continue;
                    DestroyImmediate(m);
                    any = true;
                }
                if (!any) break;
            }

            // Read before this script is added and before any scaling, so the stored value is the
            // base prefab's own scale.
            if (karlan) _karlanBaseScale = house.transform.localScale;
            else _baseScale = house.transform.localScale;

            house.AddComponent<MoonassHouse>();

            // Collected only for the log line, which shows which components survived stripping.
            List<string> kept = new List<string>();
            foreach (Component c in house.GetComponentsInChildren<Component>(true))
            {
                if (c is Transform || c == null) continue;
                kept.Add(c.GetType().Name);
            }
            ZenvidexPlugin.Log.LogInfo(L.F("Prefab {0} created (based on {1}). Components: ", "Префаб {0} создан (основа {1}). Компоненты: ", kind.HousePrefab, baseName) + string.Join(", ", kept.ToArray()));

            PrefabManager.Instance.AddPrefab(house);
        }

        // Имена префабов со словом dverger — для отладки.
        private static List<string> DvergerPrefabNames()
        {
            List<string> names = new List<string>();
            ZNetScene zns = ZNetScene.instance;
            // Reads the scene's private prefab list through Traverse. With no scene the result is
            // an empty list.
            List<GameObject> all = zns != null ? Traverse.Create(zns).Field("m_prefabs").GetValue<List<GameObject>>() : null;
            if (all == null) return names;
            foreach (GameObject go in all)
            {
                if (go != null && go.name.ToLowerInvariant().Contains("dverger"))
                {
                    names.Add(go.name);
                }
            }
            return names;
        }

        // "Resin:2,Root:6" -> предмет + число
        internal static List<KeyValuePair<ItemDrop, int>> ParseCost(string s)
        {
            // Example: "Resin:2,Root:6" gives Resin×2 and Root×6. Entries like "Wood", "Wood:x" or
            // "Wood:0" are skipped silently, and unknown item names are logged and skipped. An
            // empty string or no scene gives an empty list, which every caller treats as free.
            // Repeated items stay as separate entries.
            List<KeyValuePair<ItemDrop, int>> list = new List<KeyValuePair<ItemDrop, int>>();
            if (string.IsNullOrEmpty(s) || ZNetScene.instance == null)
            {
                return list;
            }
            foreach (string pair in s.Split(','))
            {
                string[] kv = pair.Split(':');
                int n;
                if (kv.Length != 2 || !int.TryParse(kv[1].Trim(), out n) || n <= 0)
                {
                    continue;
                }
                GameObject prefab = ZNetScene.instance.GetPrefab(kv[0].Trim());
                ItemDrop drop = prefab != null ? prefab.GetComponent<ItemDrop>() : null;
                if (drop == null)
                {
                    ZenvidexPlugin.Log.LogWarning(L.F("House cost: unknown item {0}", "Стоимость дома: неизвестный предмет {0}", kv[0].Trim()));
                    continue;
                }
                list.Add(new KeyValuePair<ItemDrop, int>(drop, n));
            }
            return list;
        }

        internal static string CostText(List<KeyValuePair<ItemDrop, int>> cost)
        {
            // An empty cost list reads as free; otherwise entries are shown as "localized name
            // ×count" joined by commas.
            if (cost.Count == 0)
            {
                return L.T("free", "бесплатно");
            }
            List<string> parts = new List<string>();
            foreach (KeyValuePair<ItemDrop, int> kv in cost)
            {
                parts.Add(Localization.instance.Localize(kv.Key.m_itemData.m_shared.m_name) + " ×" + kv.Value);
            }
            return string.Join(", ", parts.ToArray());
        }

        internal static bool NoCost(Player p)
        {
            object v;
            // True only when the field exists, the player is not null and the field holds true.
            // Any other value type reads as false.
            return NoCostField != null && p != null && (v = NoCostField.GetValue(p)) is bool && (bool)v;
        }

        private static int Count(Inventory inv, ItemDrop drop)
        {
            int n = 0;
            // Items are matched by their shared name, so all stacks of the same item type are
            // summed; equipped items are left out, as Consume never takes them.
            string name = drop.m_itemData.m_shared.m_name;
            foreach (ItemDrop.ItemData it in inv.GetAllItems())
            {
                if (it.m_shared.m_name == name && !it.m_equipped) n += it.m_stack;
            }
            return n;
        }

        // пусто, если ресурсов хватает; иначе строка «дерево 1/2»
        internal static string Missing(Player p, List<KeyValuePair<ItemDrop, int>> cost)
        {
            // Returns "" when the player builds for free or every entry is covered. Example: a
            // cost of Wood:2 with one wood held gives "Wood 1/2". With no inventory each entry
            // counts as 0 held.
            if (NoCost(p)) return "";
            Inventory inv = p.GetInventory();
            List<string> lacks = new List<string>();
            foreach (KeyValuePair<ItemDrop, int> kv in cost)
            {
                int have = inv != null ? Count(inv, kv.Key) : 0;
                if (have < kv.Value)
                {
                    lacks.Add(Localization.instance.Localize(kv.Key.m_itemData.m_shared.m_name) + string.Format(" {0}/{1}", have, kv.Value));
                }
            }
            return string.Join(", ", lacks.ToArray());
        }

        /// <summary>
        /// Takes each entry from matching unequipped stacks in inventory order until covered.
        /// Needing 5 with stacks of 3 and 4 removes 3, then 2. It iterates over a copy because
        /// RemoveItem changes the inventory's list. Callers first confirm enough is held via
        /// Missing.
        /// </summary>
        private static void Consume(Inventory inv, List<KeyValuePair<ItemDrop, int>> cost)
        {
            foreach (KeyValuePair<ItemDrop, int> kv in cost)
            {
                int need = kv.Value;
                string name = kv.Key.m_itemData.m_shared.m_name;
                foreach (ItemDrop.ItemData it in new List<ItemDrop.ItemData>(inv.GetAllItems()))
                {
                    if (need <= 0) break;
                    if (it.m_shared.m_name != name || it.m_equipped) continue;
                    int take = Mathf.Min(need, it.m_stack);
                    inv.RemoveItem(it, take);
                    need -= take;
                }
            }
        }

        // Общая часть построения: проверка зоны и цены, затраты, объект с записью о построившем.
        internal static string Place(Kind kind, Player p, Vector3 pos, Quaternion rot, out bool ok)
        {
            // Checks run in this order: prefab exists, the spot is not in someone else's protected
            // area, the cost is covered. Only then are resources spent and the house spawned. ok
            // is true only when a house was created; the returned string is the message for the
            // player in every case.
            ok = false;
            GameObject prefab = ZNetScene.instance != null ? ZNetScene.instance.GetPrefab(kind.HousePrefab) : null;
            if (prefab == null)
            {
                return L.T("The house prefab was not found (see the log)", "Префаб дома не найден (см. лог)");
            }
            if (!PrivateArea.CheckAccess(pos, 0f, true, false))
            {
                return L.T("Someone else's protected area is here", "Здесь чужая защищённая зона");
            }
            // Цена — из своих конфигов.
            List<KeyValuePair<ItemDrop, int>> cost = ParseCost(kind.Cost());
            string missing = Missing(p, cost);
            if (missing != "")
            {
                return L.T("Missing: ", "Не хватает: ") + missing;
            }
            bool free = NoCost(p);
            if (!free)
            {
                Consume(p.GetInventory(), cost);
            }

            GameObject go = Instantiate(prefab, pos, rot);
            MoonassHouse mh = go.GetComponent<MoonassHouse>();
            if (mh != null)
            {
                // A free build records an empty cost, so dismantling that house refunds nothing.
                mh.Init(p, free ? "" : kind.Cost());
            }
            ok = true;
            ZenvidexPlugin.Log.LogInfo(L.F("{0} placed at {1}", "{0} поставлен в {1}", kind.Display, pos) + (free ? L.T(" (no cost)", " (без затрат)") : ""));
            return kind.Display + L.T(" built", " построен");
        }

        /// <summary>
        /// Stores the creator's id and name and the spent cost string on the house ZDO; nothing is
        /// recorded if the view is not valid.
        /// </summary>
        private void Init(Player p, string cost)
        {
            if (_nview == null || !_nview.IsValid()) return;
            ZDO z = _nview.GetZDO();
            z.Set(CreatorKey, p.GetPlayerID());
            z.Set(CreatorNameKey, p.GetPlayerName());
            // Фиксируем потраченное: ресурсы вернутся и если цену в конфиге поменяют.
            z.Set(CostKey, cost);
        }

        // Разбор = вернуть ресурсы.
        internal string Dismantle(Player p)
        {
            if (_nview == null || !_nview.IsValid())
            {
                return L.T("The house is unavailable", "Дом недоступен");
            }
            if (!PrivateArea.CheckAccess(transform.position, 0f, true, false))
            {
                return L.T("Someone else's protected area is here", "Здесь чужая защищённая зона");
            }
            List<long> alive = AliveMembers(true);
            if (alive.Count > 0)
            {
                return L.F("First return the {0} to the house: RMB on the house ({1} left)", "Сначала верните {0} в дом: ПКМ на доме (осталось {1})", HouseKind.GenPl, alive.Count);
            }
            // Ownership is claimed before the ZDO is read for the refund and the object is
            // destroyed.
            _nview.ClaimOwnership();

            // Потерянные в доме — на землю.
            Inventory lost = LoadLost();
            foreach (ItemDrop.ItemData it in lost.GetAllItems())
            {
                // Each stored stack is dropped whole, 1 m above the house position.
                ItemDrop.DropItem(it, it.m_stack, transform.position + Vector3.up, Quaternion.identity);
            }

            List<KeyValuePair<ItemDrop, int>> cost = ParseCost(_nview.GetZDO().GetString(CostKey, ""));
            Inventory inv = p.GetInventory();
            foreach (KeyValuePair<ItemDrop, int> kv in cost)
            {
                int left = kv.Value;
                // Refunds are split into stacks no larger than the item's max stack. 120 wood with
                // a max of 50 becomes 50, 50 and 20; each goes into the inventory if it fits,
                // otherwise it drops at the player. The cap is at least 1 so the loop always
                // advances.
                int cap = Mathf.Max(1, kv.Key.m_itemData.m_shared.m_maxStackSize);
                while (left > 0)
                {
                    int take = Mathf.Min(left, cap);
                    // A clone of the prefab's item data, so the template is not changed. The drop
                    // prefab is set so the new item knows which object it belongs to.
                    ItemDrop.ItemData data = kv.Key.m_itemData.Clone();
                    data.m_dropPrefab = kv.Key.gameObject;
                    data.m_stack = take;
                    left -= take;
                    if (inv != null && inv.CanAddItem(data))
                    {
                        inv.AddItem(data);
                    }
                    else
                    {
                        ItemDrop.DropItem(data, take, p.transform.position + Vector3.up, Quaternion.identity);
                    }
                }
            }

            string name = HouseKind.Display;
            ZenvidexPlugin.Log.LogInfo(L.F("{0} dismantled at {1}", "{0} разобран в {1}", name, transform.position));
            ZNetScene.instance.Destroy(gameObject);
            return name + L.T(" dismantled", " разобран") + (cost.Count > 0 ? L.T(", resources returned", ", ресурсы возвращены") : "");
        }

        /// <summary>
        /// Parses the members string and skips non-numbers, zero and repeats. "12,abc,12,0,7" gives
        /// [12, 7]. An invalid view or an empty string gives an empty list.
        /// </summary>
        private List<long> LoadMembers()
        {
            List<long> list = new List<long>();
            if (_nview == null || !_nview.IsValid()) return list;
            string s = _nview.GetZDO().GetString(MembersKey, "");
            if (s == "") return list;
            foreach (string part in s.Split(','))
            {
                long id;
                if (long.TryParse(part, out id) && id != 0 && !list.Contains(id)) list.Add(id);
            }
            return list;
        }

        /// <summary>
        /// Claims ownership before writing; an empty list is written as an empty string.
        /// </summary>
        private void SaveMembers(List<long> list)
        {
            if (_nview == null || !_nview.IsValid()) return;
            List<string> parts = new List<string>();
            foreach (long id in list) parts.Add(id.ToString());
            _nview.ClaimOwnership();
            _nview.GetZDO().Set(MembersKey, string.Join(",", parts.ToArray()));
        }

        // Номера всех работников мира; обход не чаще раза в 2 секунды.
        private static HashSet<long> _worldUids;
        /// <summary>
        /// -100 makes the first call always scan, since the 2-second window has already passed.
        /// </summary>
        private static float _worldUidsAt = -100f;
        /// <summary>
        /// Shared buffer reused across scans and cleared before and after each prefab.
        /// </summary>
        private static readonly List<ZDO> ZdoBuffer = new List<ZDO>();

        private static HashSet<long> WorldUids()
        {
            // Only the server answers. Clients get null, which AliveMembers treats as unknown, so
            // it prunes nothing.
            if (ZDOMan.instance == null || ZNet.instance == null || !ZNet.instance.IsServer())
            {
                return null;
            }
            if (_worldUids != null && Time.time - _worldUidsAt < 2f)
            {
                return _worldUids;
            }
            HashSet<long> set = new HashSet<long>();
            try
            {
                // Uids of both variants go into one set. For each worker prefab the iterative ZDO
                // query is called until it reports completion, capped at 100,001 calls, and every
                // non-zero uid is collected.
                foreach (string prefab in new string[] { MoonassKind.Worker, KarlanKind.Worker })
                {
                    ZdoBuffer.Clear();
                    int cursor = 0;
                    for (int guard = 0; guard <= 100000; guard++)
                    {
                        if (ZDOMan.instance.GetAllZDOsWithPrefabIterative(prefab, ZdoBuffer, ref cursor)) break;
                    }
                    foreach (ZDO zdo in ZdoBuffer)
                    {
                        long uid = (zdo != null) ? zdo.GetLong(MoonassWorker.UidKey, 0L) : 0;
                        if (uid != 0) set.Add(uid);
                    }
                }
                ZdoBuffer.Clear();
            }
            catch (Exception ex)
            {
                // Перечислить не вышло — номера мёртвыми не считаем.
                ZenvidexPlugin.Log.LogWarning(L.T("House: could not list the workers of the world: ", "Дом: не удалось перечислить работников мира: ") + ex.Message);
                // On failure nothing is cached and null is returned, so the next call tries again
                // and no member is treated as dead meanwhile.
                return null;
            }
            _worldUids = set;
            _worldUidsAt = Time.time;
            return set;
        }

        /// <summary>
        /// Drops member uids with no worker ZDO anywhere in the world. The list is written back
        /// only when save is true and something was removed. Hover text passes false so hovering
        /// never writes to the ZDO. Without world data the stored list is returned unpruned.
        /// </summary>
        private List<long> AliveMembers(bool save)
        {
            List<long> list = LoadMembers();
            if (list.Count == 0) return list;
            HashSet<long> world = WorldUids();
            if (world == null) return list;
            int before = list.Count;
            list.RemoveAll(delegate(long id) { return !world.Contains(id); });
            if (save && list.Count != before) SaveMembers(list);
            return list;
        }

        private int Capacity { get { return HouseKind.Capacity(); } }

        // Призвать одного, пока снаружи меньше вместимости дома.
        internal string Summon(Player p)
        {
            if (_nview == null || !_nview.IsValid()) return L.T("The house is unavailable", "Дом недоступен");
            Kind kind = HouseKind;
            GameObject prefab = ZNetScene.instance != null ? ZNetScene.instance.GetPrefab(kind.Worker) : null;
            if (prefab == null) return L.F("The {0} prefab was not found (see the log)", "Префаб {0} не найден (см. лог)", kind.Gen);

            List<long> alive = AliveMembers(true);
            int cap = Capacity;
            if (alive.Count >= cap)
            {
                return L.F("All {0} of this house are already outside ({1}/{2}). RMB on the house returns one", "Все {0} этого дома уже снаружи ({1}/{2}). ПКМ на доме — вернуть одного", kind.NomPl, alive.Count, cap);
            }

            // The spawn direction points from the house toward the player, turned by up to ±40°,
            // and the spot lies 3 m out, snapped to ground. If the player stands within 0.1 m
            // horizontally of the house centre (squared 0.01), the house's forward is used
            // instead.
            Vector3 dir = p.transform.position - transform.position;
            dir.y = 0f;
            dir = dir.sqrMagnitude > 0.01f ? dir.normalized : transform.forward;
            Vector3 off = Quaternion.Euler(0f, UnityEngine.Random.Range(-40f, 40f), 0f) * dir;
            Vector3 pos = GroundAt(transform.position + off * 3f);
            GameObject go = Instantiate(prefab, pos, Quaternion.LookRotation(off));
            ZNetView view = go.GetComponent<ZNetView>();
            if (view == null || !view.IsValid())
            {
                ZenvidexPlugin.Log.LogError(L.F("{0}: the summoned worker has no ZNetView", "{0}: у призванного работника нет ZNetView", kind.Display));
                return L.F("Could not summon the {0} (see the log)", "Не удалось призвать {0} (см. лог)", kind.Gen);
            }

            MoonassWorker mw = go.GetComponent<MoonassWorker>();
            long uid = mw != null ? mw.Uid : 0;
            // A worker without a uid cannot be tracked in the members list, so it is destroyed at
            // once.
            if (uid == 0)
            {
                ZenvidexPlugin.Log.LogError(L.F("{0}: the summoned worker got no number", "{0}: призванному работнику не выдан номер", kind.Display));
                ZNetScene.instance.Destroy(go);
                return L.F("Could not summon the {0} (see the log)", "Не удалось призвать {0} (см. лог)", kind.Gen);
            }

            alive.Add(uid);
            SaveMembers(alive);
            _worldUidsAt = -100f; // свежий номер не должен ждать окна кэша до следующей проверки
            mw.SetHome(transform.position);
            mw.Say(MoonassPhrase.Summon);
            string worker = mw != null ? mw.Tag : "";
            ZenvidexPlugin.Log.LogInfo(L.F("{0} at {1}: {2} {3} came out ({4}/{5})", "{0} в {1}: вышел {2} {3} ({4}/{5})", kind.Display, transform.position, kind.Nom, worker, alive.Count, cap));
            return L.F("{0} {1} came out of the house ({2}/{3})", "{0} {1} вышел из дома ({2}/{3})", kind.Nom, worker, alive.Count, cap);
        }

        // ПКМ без взгляда в работника: вернуть ближайшего к дому из своих снаружи.
        internal string RecallNearest()
        {
            if (_nview == null || !_nview.IsValid()) return L.T("The house is unavailable", "Дом недоступен");
            List<long> alive = AliveMembers(true);
            int cap = Capacity;
            if (alive.Count == 0)
            {
                return L.F("All {0} of this house are at home (0/{1}). LMB summons one", "Все {0} этого дома дома (0/{1}). ЛКМ — призвать", HouseKind.NomPl, cap);
            }

            // A set for fast membership tests while scanning every worker in the scene.
            HashSet<long> mine = new HashSet<long>(alive);
            MoonassWorker nearest = null;
            long nearestUid = 0;
            float best = float.MaxValue;
            foreach (MoonassWorker w in FindObjectsByType<MoonassWorker>(FindObjectsSortMode.None))
            {
                ZNetView wv = w.GetComponent<ZNetView>();
                if (wv == null || !wv.IsValid()) continue;
                long uid = wv.GetZDO().GetLong(MoonassWorker.UidKey, 0L);
                if (uid == 0 || !mine.Contains(uid)) continue;
                float d = (w.transform.position - transform.position).sqrMagnitude;
                if (d < best)
                {
                    best = d;
                    nearest = w;
                    nearestUid = uid;
                }
            }

            if (nearest == null)
            {
                return L.F("The {0} of this house are far away ({1}/{2}). Come closer to them", "{0} этого дома далеко ({1}/{2}). Подойдите к ним ближе", HouseKind.NomPl, alive.Count, cap);
            }

            Kind kind = HouseKind;
            string worker = nearest.Tag;
            nearest.Remove(this);
            MoonassSpeech.Show(gameObject, MoonassSpeech.Pick(MoonassPhrase.Recall, kind.Karlan), 2f);
            alive.Remove(nearestUid);
            SaveMembers(alive);
            ZenvidexPlugin.Log.LogInfo(L.F("{0} at {1}: {2} {3} came back ({4}/{5})", "{0} в {1}: вернулся {2} {3} ({4}/{5})", kind.Display, transform.position, kind.Nom, worker, alive.Count, cap));
            return L.F("{0} {1} went back into the house ({2}/{3})", "{0} {1} вернулся в дом ({2}/{3})", kind.Nom, worker, alive.Count, cap);
        }

        /// <summary>
        /// Casts down from 5 m above p over 15 m, so surfaces from 5 m above to 10 m below p are
        /// found. It keeps the closest hit that is not part of this house; with no hit the height
        /// stays as given. The result is lifted 0.3 m.
        /// </summary>
        private Vector3 GroundAt(Vector3 p)
        {
            Vector3 origin = new Vector3(p.x, p.y + 5f, p.z);
            float groundY = float.NaN;
            float dist = float.MaxValue;
            int mask = LayerMask.GetMask("terrain", "static_solid", "piece", "Default");
            foreach (RaycastHit hit in Physics.RaycastAll(origin, Vector3.down, 15f, mask, QueryTriggerInteraction.Ignore))
            {
                if (hit.collider == null || hit.collider.transform.IsChildOf(transform)) continue;
                if (hit.distance < dist) { dist = hit.distance; groundY = hit.point.y; }
            }
            if (!float.IsNaN(groundY)) p.y = groundY;
            return p + Vector3.up * 0.3f;
        }

        // Призрак для превью: тот же префаб минус скрипт, коллайдеры и физика, без сети.
        internal static GameObject CreateGhost(Kind kind)
        {
            GameObject prefab = ZNetScene.instance != null ? ZNetScene.instance.GetPrefab(kind.HousePrefab) : null;
            if (prefab == null) return null;
            ZNetView.m_forceDisableInit = true;
            GameObject go;
            try
            {
                go = Instantiate(prefab);
            }
            finally
            {
                ZNetView.m_forceDisableInit = false;
            }
            go.name = kind.HousePrefab + "Ghost";
            // Colliders are disabled as well as destroyed because Destroy takes effect only at the
            // end of the frame. Until then the ghost would still collide.
            foreach (Collider c in go.GetComponentsInChildren<Collider>(true))
            {
                c.enabled = false;
                Destroy(c);
            }
            foreach (Rigidbody rb in go.GetComponentsInChildren<Rigidbody>(true))
            {
                Destroy(rb);
            }
            MoonassHouse mh = go.GetComponent<MoonassHouse>();
            // Disabling this script triggers OnDisable, which takes the ghost out of Houses. It
            // also makes GetHoverText return empty for the ghost.
            if (mh != null) mh.enabled = false;
            return go;
        }

        /// <summary>
        /// Builds a fresh 8 by 4 inventory on every call and fills it from the base64 ZDO string.
        /// Unreadable data is logged and whatever loaded is returned, possibly nothing.
        /// </summary>
        private Inventory LoadLost()
        {
            Inventory inv = new Inventory("moonass_lost", null, LostWidth, LostHeight);
            if (_nview == null || !_nview.IsValid()) return inv;
            string s = _nview.GetZDO().GetString(LostKey, "");
            if (s == "") return inv;
            try
            {
                inv.Load(new ZPackage(s));
            }
            catch (Exception ex)
            {
                ZenvidexPlugin.Log.LogWarning(L.F("{0}: the lost-and-found store could not be read: ", "{0}: склад потерянного не прочитан: ", HouseKind.Display) + ex.Message);
            }
            return inv;
        }

        private void SaveLost(Inventory inv)
        {
            if (_nview == null || !_nview.IsValid()) return;
            string encoded = "";
            // An empty inventory is saved as an empty string, which LoadLost and LostCount treat
            // as empty without decoding.
            if (inv.GetAllItems().Count > 0)
            {
                ZPackage pkg = new ZPackage();
                inv.Save(pkg);
                encoded = pkg.GetBase64();
            }
            _nview.ClaimOwnership();
            _nview.GetZDO().Set(LostKey, encoded);
        }

        // Положить потерянный предмет на склад дома. false — склад полон или предмет не влез.
        internal bool StoreLost(ItemDrop.ItemData item)
        {
            // Returns false if the item is null, the view is not usable, or the item does not fit.
            // The store is saved only after a successful add.
            if (item == null || _nview == null || !_nview.IsValid()) return false;
            Inventory inv = LoadLost();
            if (!inv.CanAddItem(item) || !inv.AddItem(item)) return false;
            SaveLost(inv);
            ZenvidexPlugin.Log.LogInfo(L.F("{0} at {1}: {2} x{3} put into the lost-and-found store", "{0} в {1}: на склад потерянного положен {2} x{3}", HouseKind.Display, transform.position, item.m_dropPrefab != null ? item.m_dropPrefab.name : null, item.m_stack));
            return true;
        }

        /// <summary>
        /// Counts total items, the sum of all stacks, not the number of stacks; 3 wood and 5 stone
        /// read as 8.
        /// </summary>
        private int LostCount()
        {
            if (_nview == null || !_nview.IsValid()) return 0;
            string s = _nview.GetZDO().GetString(LostKey, "");
            if (s != _lostRaw)
            {
                _lostRaw = s;
                _lostCount = 0;
                if (s != "")
                {
                    foreach (ItemDrop.ItemData it in LoadLost().GetAllItems()) _lostCount += it.m_stack;
                }
            }
            return _lostCount;
        }

        /// <summary>
        /// Moves every lost stack that fits into the user's inventory and leaves the rest in the
        /// store. Holding the key is ignored. In someone else's protected area the use is reported
        /// as handled but nothing moves. It iterates a copy so removal from the store does not
        /// disturb the loop, and saves only when something moved.
        /// </summary>
        public bool Interact(Humanoid user, bool hold, bool alt)
        {
            if (hold || user == null || _nview == null || !_nview.IsValid()) return false;
            if (!PrivateArea.CheckAccess(transform.position, 0f, true, false)) return true;
            Inventory lost = LoadLost();
            List<ItemDrop.ItemData> all = new List<ItemDrop.ItemData>(lost.GetAllItems());
            if (all.Count == 0)
            {
                user.Message(MessageHud.MessageType.Center, L.T("There are no lost items in the house", "В доме нет потерянных предметов"));
                return true;
            }
            Inventory inv = user.GetInventory();
            int moved = 0;
            foreach (ItemDrop.ItemData it in all)
            {
                if (inv == null || !inv.CanAddItem(it)) continue;
                lost.RemoveItem(it);
                inv.AddItem(it);
                moved++;
            }
            if (moved > 0) SaveLost(lost);
            int rest = all.Count - moved;
            user.Message(MessageHud.MessageType.Center, rest == 0
                ? L.T("You took the lost items", "Вы забрали потерянные предметы")
                : moved == 0 ? L.T("Inventory is full", "Инвентарь полон") : L.F("Inventory is full: stacks left in the house: {0}", "Инвентарь полон: в доме осталось стопок: {0}", rest));
            ZenvidexPlugin.Log.LogInfo(L.F("{0} at {1}: stacks taken from the store: {2}, left: {3}", "{0} в {1}: со склада забрано стопок {2}, осталось {3}", HouseKind.Display, transform.position, moved, rest));
            return true;
        }

        public bool UseItem(Humanoid user, ItemDrop.ItemData item)
        {
            // No item can be used on the house; returning false leaves the item unused.
            return false;
        }

        public string GetHoverName()
        {
            return HouseKind.Display;
        }

        public float GetHoverOffset()
        {
            return 0f;
        }

        public string GetHoverText()
        {
            // An invalid view or a disabled script shows no hover text at all; the disabled case
            // covers the placement ghost.
            if (!enabled || _nview == null || !_nview.IsValid()) return "";
            string creator = _nview.GetZDO().GetString(CreatorNameKey, "");
            Kind kind = HouseKind;
            string text = kind.Display
                + (creator != "" ? L.F("\nBuilt by: {0}", "\nПостроил: {0}", creator) : "")
                + L.F("\n{0} outside: {1}/{2}", "\n{0} снаружи: {1}/{2}", kind.GenPl, AliveMembers(false).Count, Capacity)
                + L.F("\nLost items: {0}", "\nПотерянных предметов: {0}", LostCount())
                + (LostCount() > 0 ? L.T("\n[<color=yellow><b>E</b></color>] Take the lost items", "\n[<color=yellow><b>E</b></color>] Забрать потерянное") : "");
            Player lp = Player.m_localPlayer;
            // Summon, recall and dismantle hints appear only while the local player has the wand
            // equipped.
            if (lp != null && MoonassWand.HasWandEquipped(lp))
            {
                text += L.F("\n[<color=yellow><b>LMB</b></color>] Summon a {0}", "\n[<color=yellow><b>ЛКМ</b></color>] Призвать {0}", kind.Gen)
                      + L.T("\n[<color=yellow><b>RMB</b></color>] Send the nearest one back into the house", "\n[<color=yellow><b>ПКМ</b></color>] Вернуть ближайшего в дом")
                      + L.T("\n[<color=yellow><b>Shift + LMB</b></color>] Dismantle (resources are returned)", "\n[<color=yellow><b>Shift + ЛКМ</b></color>] Разобрать (ресурсы вернутся)");
            }
            return text;
        }
    }
}
