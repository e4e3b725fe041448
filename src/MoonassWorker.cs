/*
 * Drives one worker creature that ferries items between chained objects: storage chests, smelting
 * stations, berry bushes and planting fields. The task list is stored as a string in the
 * creature's ZDO. GetChain parses it into tasks and RebuildPairs flattens those into
 * source/destination pairs. The ZDO owner calls Tick each frame, and Tick picks a mode: following
 * a player, returning cargo, delivering the current load, or searching the pairs round-robin for
 * new work (pickup, then delivery). Persistent state such as cargo, destination, source, home and
 * held item lives in ZDO keys so it survives reloads. Static collections share item reservations,
 * plant-spot claims and scan caches among all loaded workers, so two workers do not chase the same
 * item or spot.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Reflection;
using System.Text;
using HarmonyLib;
using UnityEngine;

namespace Zenvidex
{
    /// <summary>
    /// Each creature carries this component. Everything that must outlive a reload or be shown on
    /// other clients is written to ZDO keys, while the private fields hold the owner's per-session
    /// progress. Tick resets that progress whenever the stored chain string changes. Interactable
    /// lets the game route the creature's interact key presses to Interact.
    /// </summary>
    public class MoonassWorker : MonoBehaviour, Interactable
    {
        /// <summary>
        /// ZDO key for the serialized task list. SaveChain writes it and GetChain re-parses it only
        /// when the stored string differs from the last one seen.
        /// </summary>
        private const string ChainKey = "moonass_tasks";

        /// <summary>
        /// ZDO key for the home position. Vector3.zero is read as "no home" by IdleTick, GoHomeTick
        /// and ReturnTick.
        /// </summary>
        private const string HouseKey = "moonass_house_pos";

        // пока цепочке нечего делать, как часто её перепроверять
        private const float IdleCheck = 5f;

        // в простое идёт домой, только если вся цепочка в этом радиусе от дома
        private const float HomeRange = 40f;

        /// <summary>
        /// за кем бегает: пока задано, цепочкой не занимается
        /// </summary>
        private const string FollowKey = "moonass_follow";

        /// <summary>
        /// While following, the creature stops moving once it is within this many metres of the
        /// leader.
        /// </summary>
        private const float FollowNear = 3f;

        /// <summary>
        /// Beyond this distance FollowTick asks the AI to run, and a creature this far away that
        /// has not moved is treated as stuck.
        /// </summary>
        private const float FollowRun = 8f;

        /// <summary>
        /// Beyond this distance the creature is placed next to the leader instead of walking.
        /// </summary>
        private const float FollowTeleport = 30f;

        /// <summary>
        /// что сейчас несёт (префаб)
        /// </summary>
        private const string CarryKey = "moonass_carry";

        /// <summary>
        /// ZDO key for the number of units carried. Readers default it to 1, so a load with no
        /// count stored counts as a single unit.
        /// </summary>
        private const string CarryStackKey = "moonass_carry_n";

        /// <summary>
        /// ZDO key for the status line written by SetState on the owner and read by StatusText on
        /// any client.
        /// </summary>
        private const string StateKey = "moonass_state";

        /// <summary>ячейка приёмника того, что сейчас несёт — чтобы дотащить именно туда</summary>
        private const string CarryDestKey = "moonass_carry_dest";

        /// <summary>ячейка цепочки, откуда взял то, что несёт (для возврата, если идти некуда)</summary>
        private const string CarrySrcKey = "moonass_carry_src";

        /// <summary>если груз не принимают дольше этого — он возвращается туда, откуда взят</summary>
        private const float CargoWaitLimit = 15f;

        /// <summary>что сейчас держит в руке (предмет из инвентаря игрока), сериализован пакетом</summary>
        private const string HeldKey = "moonass_held";

        /// <summary>
        /// Prefab name of the held item. RefreshVisuals uses it to build the right-hand model.
        /// </summary>
        private const string HeldPrefabKey = "moonass_held_prefab";

        /// <summary>
        /// Display name of the held item, shown as the "in hand" line in StatusText.
        /// </summary>
        private const string HeldNameKey = "moonass_held_name";

        /// <summary>
        /// ZDO key for the creature's name. The Name getter fills it once, on the owner.
        /// </summary>
        private const string NameKey = "moonass_name";

        /// <summary>
        /// ZDO key for the random per-creature number. It is internal so other types can read it
        /// straight from a ZDO.
        /// </summary>
        internal const string UidKey = "moonass_uid";

        /// <summary>
        /// A chain object must stay missing for this many seconds, while its area is loaded, before
        /// ChainBroken reports it.
        /// </summary>
        private const float BreakDelay = 5f;

        /// <summary>
        /// ChainBroken does no checks during the first 20 s after Awake.
        /// </summary>
        private const float BreakGrace = 20f;

        /// <summary>
        /// RPC name registered in Awake and broadcast by Say.
        /// </summary>
        private const string SayRpc = "MoonassSay";

        /// <summary>
        /// Upper bound in metres on how far ScanField walks from a field's centre.
        /// </summary>
        private const float FieldMaxRadius = 25f;

        /// <summary>
        /// Upper bound on grid points probed per field scan. Past it ScanField returns early with
        /// Cut set.
        /// </summary>
        private const int FieldMaxSpots = 6000;

        /// <summary>
        /// Terrain at or below this height plus 0.2 m is skipped by ScanField as under water.
        /// </summary>
        private const float WaterLevel = 30f;

        /// <summary>
        /// ZDO key written on chain objects, not on the creature, holding a stable random tag so
        /// the object can be found again by ByTag.
        /// </summary>
        private const string TagKey = "moonass_cell_tag";

        /// <summary>
        /// Prefix that marks a cell Id as a tag. ByCellId uses it to tell tags apart from "user:id"
        /// ZDOID strings.
        /// </summary>
        private const string TagPrefix = "t-";

        /// <summary>
        /// в каком радиусе от клетки искать объект по его метке
        /// </summary>
        private const float TagSearchRadius = 3f;

        /// <summary>
        /// Network view of this creature. Nearly every method returns early when it is missing or
        /// invalid.
        /// </summary>
        private ZNetView _nview;

        /// <summary>
        /// Game AI used for all movement through MoveToDelegate and StopMoving.
        /// </summary>
        private BaseAI _ai;

        /// <summary>
        /// Needed as the interacting character when picking a bush in BushTick. It may be null, in
        /// which case no pick happens.
        /// </summary>
        private Humanoid _humanoid;

        /// <summary>
        /// Last state written. SetState compares against it so the ZDO is written only on change.
        /// </summary>
        private string _state = "";

        /// <summary>
        /// Flat pair list: a source cell at each index listed in _pairs and its destination at the
        /// next index. RebuildPairs replaces the list object instead of clearing it.
        /// </summary>
        private List<ChainCell> _chain = new List<ChainCell>();

        /// <summary>
        /// Chain string last parsed. It starts null, so the first GetChain parses even an empty
        /// string.
        /// </summary>
        private string _chainRaw;

        // сигнатура задач, чтобы сбрасывать состояние один раз при смене цепочки
        private string _taskSig;

        /// <summary>
        /// Index into _chain of each pair's source. The destination is at that index plus one. For
        /// example _pairs = [0, 2] means the pairs are (_chain[0], _chain[1]) and (_chain[2],
        /// _chain[3]).
        /// </summary>
        private readonly List<int> _pairs = new List<int>();

        // задачи целиком: по ним ведётся стирание одной задачи
        private List<ChainTask> _tasks = new List<ChainTask>();

        /// <summary>
        /// The task guard for each pair, kept parallel to _pairs so GuardOk(p) can look it up by
        /// pair number.
        /// </summary>
        private readonly List<ChainCell> _guards = new List<ChainCell>();

        // пары, до которых не дошёл или в источник которых вернул груз: их пропускаем на время
        private readonly Dictionary<int, float> _pairBlock = new Dictionary<int, float>();

        /// <summary>
        /// Pair in progress and the starting point of the next round-robin search in ChainTick.
        /// </summary>
        private int _pairIdx;

        /// <summary>
        /// Chest while walking to a source chest. Ground items and bushes are tracked through
        /// _target and _bush instead.
        /// </summary>
        private PickMode _pick = PickMode.None;

        /// <summary>
        /// Source chest chosen by StartFrom and emptied by ChestPickTick on arrival.
        /// </summary>
        private Container _pickChest;

        /// <summary>
        /// Ground item being fetched. It is also held in the static Reserved set until
        /// ReleasePickup.
        /// </summary>
        private ItemDrop _target;

        /// <summary>
        /// Bush being walked to. It is also held in ReservedBushes until ReleasePickup.
        /// </summary>
        private Pickable _bush;

        /// <summary>
        /// ChainTick does no new search before this time. Setting it to 0 forces a search on the
        /// next tick.
        /// </summary>
        private float _nextCheck;

        /// <summary>
        /// Source cell of the current pickup. For a zone this is the single-object variant, so it
        /// can later be stored as the cargo's origin.
        /// </summary>
        private ChainCell _curSrc;

        /// <summary>
        /// Destination picked by PickDest for a chest pickup. ChestPickTick re-checks its capacity
        /// on arrival.
        /// </summary>
        private ChainCell _curDst;

        /// <summary>
        /// True after a search found nothing. While it is true and the next check is not due,
        /// ChainTick runs IdleTick instead of just stopping.
        /// </summary>
        private bool _idle;

        // время на текущий отрезок действия: не зависает на неудачном подходе
        private float _stateTimer;

        /// <summary>
        /// Destination chest cached during a delivery and cleared whenever the destination may have
        /// changed.
        /// </summary>
        private Container _deliverChest;

        /// <summary>
        /// Destination station cached during a delivery, with the same lifetime as _deliverChest.
        /// </summary>
        private Smelter _deliverSmelter;

        /// <summary>
        /// Set once the destination has shown room for the load. While it is false, DeliverTick
        /// keeps adding to _cargoWait and re-checks capacity every 3 s.
        /// </summary>
        private bool _deliverReady;

        /// <summary>
        /// DeliverTick and DeliverField pause until this time after a failed attempt.
        /// </summary>
        private float _nextDeliverTry;

        /// <summary>
        /// Throttle for "destination not ready" warnings: at most one every 30 s.
        /// </summary>
        private float _fullWarnAt;

        /// <summary>
        /// Whether a field spot has been picked and claimed in PlantClaims.
        /// </summary>
        private bool _hasPlantPoint;

        /// <summary>
        /// Field spot currently being walked to. It is valid only while _hasPlantPoint is true.
        /// </summary>
        private Vector3 _plantPoint;

        /// <summary>
        /// Seeds planted since the last FlushPlanted, so planting is logged in one line per batch.
        /// </summary>
        private int _plantedNow;

        private bool _carryPairOk; // пара для того, что несём, определена и не менялась

        /// <summary>
        /// Whether _carryDest holds a usable destination. It is loaded lazily from CarryDestKey in
        /// ResolveCarryPair.
        /// </summary>
        private bool _hasCarryDest;

        /// <summary>
        /// In-memory copy of the destination stored under CarryDestKey.
        /// </summary>
        private ChainCell _carryDest;

        /// <summary>
        /// Throttle for the "no destination for cargo" warning: at most one every 30 s.
        /// </summary>
        private float _noDestWarnAt;

        /// <summary>
        /// Time of Awake, compared with BreakGrace in ChainBroken.
        /// </summary>
        private float _bornAt;

        /// <summary>
        /// ChainBroken checks chain objects at most once per second.
        /// </summary>
        private float _nextBreakCheck;

        /// <summary>
        /// Set when a broken chain leaves no pairs. Tick then runs GoHomeTick until arrival or a
        /// give-up condition.
        /// </summary>
        private bool _goHome;

        /// <summary>
        /// Non-None while cargo is going back to its source chest or to the house. Tick gives this
        /// priority over delivery.
        /// </summary>
        private ReturnMode _return;

        /// <summary>
        /// Seconds the current load has gone undelivered. Past CargoWaitLimit, StartReturn is
        /// called.
        /// </summary>
        private float _cargoWait;

        /// <summary>
        /// Source chest that ReturnTick is walking back to in Source mode.
        /// </summary>
        private Container _returnChest;

        /// <summary>
        /// Source cell of the returned load. It is used to block every pair drawing from the same
        /// source after the return.
        /// </summary>
        private ChainCell _returnSrc;

        /// <summary>
        /// Raw CarryDestKey string last parsed by CarryDest, so parsing is skipped while it is
        /// unchanged.
        /// </summary>
        private string _destRaw;

        /// <summary>
        /// Parse result matching _destRaw.
        /// </summary>
        private ChainCell _destCell;

        /// <summary>
        /// Position at the last stuck check. Go and FollowTick measure movement against it.
        /// </summary>
        private Vector3 _lastPos;

        /// <summary>
        /// Seconds since the last stuck check. Go checks every 3 s and FollowTick every 4 s.
        /// </summary>
        private float _stuckCheck;

        /// <summary>
        /// Consecutive stuck checks with less than 0.5 m of progress. Several ticks give up at 2, 3
        /// or 4.
        /// </summary>
        private int _stuckCount;

        /// <summary>
        /// Until this time Go walks to _detourPoint instead of the target. 0 means no detour is
        /// active.
        /// </summary>
        private float _detourUntil;

        /// <summary>
        /// Side step chosen by PickDetour.
        /// </summary>
        private Vector3 _detourPoint;

        private int _detourSide = 1; // какую сторону препятствия обходить в следующий раз

        /// <summary>
        /// Tracks whether the previous tick was in follow mode, so entering and leaving follow each
        /// reset state once.
        /// </summary>
        private bool _following;

        /// <summary>
        /// Right-hand bone found in Awake. It shows the held item.
        /// </summary>
        private UnityEngine.Transform _rightHand;

        /// <summary>
        /// Left-hand bone found in Awake. It shows the carried load.
        /// </summary>
        private UnityEngine.Transform _leftHand;

        /// <summary>
        /// Model currently attached to the right hand. It is destroyed before a new one is
        /// attached.
        /// </summary>
        private GameObject _rightVis;

        /// <summary>
        /// Model currently attached to the left hand.
        /// </summary>
        private GameObject _leftVis;

        // как часто обновлять то, что видно в руках
        private float _visTimer;

        /// <summary>
        /// Cell that ChainBroken found missing. The same Tick passes it to EraseBroken.
        /// </summary>
        private ChainCell _brokenCell;

        /// <summary>
        /// Field spots the creature failed to reach, each with an expiry time. PickPlantPoint skips
        /// any within 0.5 m.
        /// </summary>
        private readonly List<KeyValuePair<Vector3, float>> _badSpots = new List<KeyValuePair<Vector3, float>>();

        /// <summary>
        /// When the current missing object was first noticed. -1 means nothing is missing.
        /// </summary>
        private float _missingSince = -1f;

        // не чаще одного раза в минуту жалуется, что работы нет
        private float _idleSaidAt = -100f;

        /// <summary>
        /// Ground items that could not be reached, each with an expiry time. FindGroundItem prunes
        /// expired entries and skips the rest.
        /// </summary>
        private readonly Dictionary<ItemDrop, float> _ignore = new Dictionary<ItemDrop, float>();

        /// <summary>
        /// Bushes to leave alone until the given time: unreachable ones for 60 s, just-picked ones
        /// for 15 s.
        /// </summary>
        private readonly Dictionary<Pickable, float> _ignoreBush = new Dictionary<Pickable, float>();

        /// <summary>
        /// Held prefab currently shown, compared with the ZDO to detect changes.
        /// </summary>
        private string _shownHeld = "";

        /// <summary>
        /// Carried prefab currently shown.
        /// </summary>
        private string _shownCarry = "";

        /// <summary>
        /// Visual version last applied. Starting at -1 forces a rebuild on the first refresh.
        /// </summary>
        private int _shownVersion = -1;

        /// <summary>
        /// Last idle reason logged, so the same reason is not logged again every search.
        /// </summary>
        private string _lastWhy = "";

        /// <summary>
        /// Last chain-load line logged. It suppresses repeats and the initial empty-chain line.
        /// </summary>
        private string _lastChainLog = "";

        /// <summary>
        /// Shared by all workers: once the ore RPC throws, every later ore load in this session is
        /// written directly to the station's ZDO.
        /// </summary>
        private static bool _oreRpcBroken;

        /// <summary>
        /// Same as _oreRpcBroken, for fuel.
        /// </summary>
        private static bool _fuelRpcBroken;

        /// <summary>
        /// Map from seed item to plant prefab built by PlantPrefabFor.
        /// </summary>
        private static Dictionary<string, GameObject> _seedPlants;

        /// <summary>
        /// Scene the seed map was built for. A different ZNetScene instance triggers a rebuild.
        /// </summary>
        private static ZNetScene _seedScene;

        // предметы и кусты, за которыми уже кто-то идёт
        private static readonly HashSet<ItemDrop> Reserved = new HashSet<ItemDrop>();

        /// <summary>
        /// Bushes some worker is walking to. StartFrom skips them, so two workers do not pick the
        /// same bush.
        /// </summary>
        private static readonly HashSet<Pickable> ReservedBushes = new HashSet<Pickable>();

        /// <summary>
        /// Shared empty result for an invalid view. Callers must not add to it.
        /// </summary>
        private static readonly List<ChainCell> NoChain = new List<ChainCell>();

        /// <summary>
        /// Every enabled worker. It is used for unique names and for summing what others already
        /// carry to a destination.
        /// </summary>
        private static readonly List<MoonassWorker> All = new List<MoonassWorker>();

        /// <summary>
        /// Zone scan results keyed by kind, position, radius and filters, valid for 1 s.
        /// </summary>
        private static readonly Dictionary<string, AreaScan> AreaCache = new Dictionary<string, AreaScan>();

        /// <summary>
        /// Resolved once: the name of whichever ore-loading method exists on Smelter in the running
        /// game.
        /// </summary>
        private static readonly string OreRpc = AccessTools.Method(typeof(Smelter), "RPC_AddOre") != null
            ? "RPC_AddOre" : "AddOre";

        /// <summary>
        /// Resolved once: the fuel-loading method name, chosen the same way as OreRpc.
        /// </summary>
        private static readonly string FuelRpc = AccessTools.Method(typeof(Smelter), "RPC_AddFuel") != null
            ? "RPC_AddFuel" : "AddFuel";

        /// <summary>
        /// RPC names whose signature has been logged, so each is logged once.
        /// </summary>
        private static readonly HashSet<string> _rpcLogged = new HashSet<string>();

        /// <summary>
        /// твёрдые слои: статика и постройки
        /// </summary>
        private static readonly int SolidMask = LayerMask.GetMask("Default", "static_solid", "piece");

        /// <summary>
        /// обход поля не чаще чем раз в несколько секунд
        /// </summary>
        private static readonly Dictionary<string, FieldScan> FieldCache = new Dictionary<string, FieldScan>();

        /// <summary>
        /// клетку выбирают заранее, а сажают позже: чтобы двое не шли на одну клетку
        /// </summary>
        private static readonly Dictionary<MoonassWorker, Vector3> PlantClaims =
            new Dictionary<MoonassWorker, Vector3>();

        /// <summary>
        /// где только что посадили: растение появляется не сразу
        /// </summary>
        private static readonly List<KeyValuePair<Vector3, float>> RecentPlants =
            new List<KeyValuePair<Vector3, float>>();

        /// <summary>
        /// Looked up by reflection. If it is null, AreaReady falls back to checking for a nearby
        /// player.
        /// </summary>
        private static readonly MethodInfo AreaReadyMethod =
            AccessTools.Method(typeof(ZNetScene), "IsAreaReady", new Type[] { typeof(Vector3) });

        /// <summary>
        /// Bound delegate to BaseAI.MoveTo. FollowTick passes whether to run as the last argument,
        /// while MoveTo always passes false.
        /// </summary>
        private static readonly Func<BaseAI, float, Vector3, float, bool, bool> MoveToDelegate =
            AccessTools.MethodDelegate<Func<BaseAI, float, Vector3, float, bool, bool>>(
                AccessTools.Method(typeof(BaseAI), "MoveTo", new[] {
                    typeof(float), typeof(Vector3), typeof(float), typeof(bool) }));

        /// <summary>
        /// Pickable's picked flag read by reflection. CanPick skips this check when the field is
        /// not found.
        /// </summary>
        private static readonly FieldInfo PickedField = AccessTools.Field(typeof(Pickable), "m_picked");

        /// <summary>
        /// One cached zone scan. At is the scan time, checked against a 1 s lifetime.
        /// </summary>
        private class AreaScan
        {
            public float At;

            public List<UnityEngine.Component> Objects;
        }

        /// <summary>
        /// One cached field scan: free spots, the grid step and counts of cultivated, blocked and
        /// unloaded probes. Cut means the probe limit was hit.
        /// </summary>
        private class FieldScan
        {
            public float At;

            public float Step;

            public readonly List<Vector3> Free = new List<Vector3>();

            public int Cultivated;

            public int Blocked;

            public int Unloaded;

            public bool Cut;
        }

        /// <summary>
        /// Only chests need a pick mode. Ground items and bushes are tracked by their own fields.
        /// </summary>
        private enum PickMode { None, Chest }

        /// <summary>
        /// Where returning cargo goes: back to the source chest or to the house.
        /// </summary>
        private enum ReturnMode { None, Source, House }

        // клетку приёмника в ZDO читают часто: разбираем её заново только когда строка изменилась
        private bool CarryDest(ZDO z, out ChainCell dest)
        {
            // Called often, including by other workers through Incoming, so each worker caches the
            // parse of its own stored destination. The parse runs only when the raw string
            // changes.
            string raw = z.GetString(CarryDestKey, "");
            if (raw != _destRaw)
            {
                _destRaw = raw;
                List<ChainCell> list = MoonassChain.Parse(raw);
                // An empty parse gives the default cell, so the method returns false and callers
                // treat the load as having no remembered destination.
                _destCell = list.Count > 0 ? list[0] : default(ChainCell);
            }
            dest = _destCell;
            return _destCell.IsSet;
        }

        /// <summary>
        /// Label for messages and logs. Without a name it falls back to a short number, for example
        /// an instance ID of -12345 gives "#345". Reading Name here can assign the name on the
        /// owner.
        /// </summary>
        public string Tag
        {
            get
            {
                string n = Name;
                return n != "" ? n : "#" + (Mathf.Abs(GetInstanceID()) % 1000);
            }
        }

        /// <summary>
        /// имя выдаёт только владелец ZDO, выбирая не занятое другими загруженными экземплярами
        /// </summary>
        public string Name
        {
            // Only the owner fills in a missing name. Other clients get "" until the owner's write
            // reaches them. Names in use are gathered only from workers loaded now, so an unloaded
            // creature's name could be chosen again.
            get
            {
                if (_nview == null || !_nview.IsValid())
                {
                    return "";
                }
                ZDO z = _nview.GetZDO();
                string n = z.GetString(NameKey, "");
                if (n == "" && _nview.IsOwner())
                {
                    HashSet<string> used = new HashSet<string>();
                    foreach (MoonassWorker w in All)
                    {
                        if (w == null || w == this || w._nview == null || !w._nview.IsValid())
                        {
                            continue;
                        }
                        string t = w._nview.GetZDO().GetString(NameKey, "");
                        if (t != "")
                        {
                            used.Add(t);
                        }
                    }
                    n = MoonassNames.PickFree(used);
                    z.Set(NameKey, n);
                    ZenvidexPlugin.Log.LogInfo(
                        L.F("{0} got a name: {1}", "{0} получил имя: {1}", Noun, n));
                }
                return n;
            }
        }

        /// <summary>
        /// личный номер: случайный ненулевой, выдаётся владельцем один раз
        /// </summary>
        public long Uid
        {
            // Returns 0 for an invalid view and for a non-owner that has not yet received the
            // owner's number.
            get
            {
                if (_nview == null || !_nview.IsValid())
                {
                    return 0;
                }
                ZDO z = _nview.GetZDO();
                long uid = z.GetLong(UidKey, 0L);
                if (uid == 0 && _nview.IsOwner())
                {
                    while (uid == 0)
                    {
                        // Two random ints make the 64 bits. The first is shifted into the high
                        // half, and the second is cast to uint so its sign does not spread into
                        // the high half. The loop repeats until the value is nonzero, because 0
                        // means "unset".
                        uid = ((long)UnityEngine.Random.Range(int.MinValue, int.MaxValue) << 32) ^ (uint)UnityEngine.Random.Range(int.MinValue, int.MaxValue);
                    }
                    z.Set(UidKey, uid);
                }
                return uid;
            }
        }

        /// <summary>
        /// Adds the creature to the shared All list. The Contains check keeps a disable/enable
        /// cycle from adding it twice.
        /// </summary>
        private void OnEnable()
        {
            if (!All.Contains(this))
            {
                All.Add(this);
            }
        }

        /// <summary>
        /// Removes the creature, so disabled workers take no part in naming or the Incoming sums.
        /// </summary>
        private void OnDisable()
        {
            All.Remove(this);
        }

        /// <summary>
        /// Caches components and hand bones, then records the spawn time that ChainBroken's grace
        /// period counts from.
        /// </summary>
        private void Awake()
        {
            _nview = GetComponent<ZNetView>();
            _ai = GetComponent<BaseAI>();
            _humanoid = GetComponent<Humanoid>();
            _rightHand = HandVisual.FindHand(transform, true);
            _leftHand = HandVisual.FindHand(transform, false);
            _bornAt = Time.time;
            if (_nview != null && _nview.IsValid())
            {
                // Registered on every client, because Say broadcasts to everybody.
                _nview.Register<string>(SayRpc, RPC_Say);
            }
            ApplyScale();
        }

        public void ApplyScale()
        {
            // Uniform scale from the config value for this creature type.
            transform.localScale = Vector3.one * BodyScale;
        }

        private float BodyScale
        {
            get
            {
                // The configured scale is clamped to 0.3–2, so a config value of 5 gives 2.
                return Mathf.Clamp(
                    IsKarlan ? ZenvidexPlugin.KarlanScale.Value : ZenvidexPlugin.MoonassScale.Value, 0.3f, 2f);
            }
        }

        public bool IsKarlan
        {
            // Decided by the game object's name prefix, which for spawned objects comes from the
            // prefab name.
            get { return gameObject.name.StartsWith("Karlan"); }
        }

        /// <summary>
        /// как существо называют в этой игре
        /// </summary>
        public string Noun
        {
            // Singular noun used in messages for this creature type.
            get { return IsKarlan ? L.T("Karlan", "Карлан") : L.T("Moonass", "Лунопопик"); }
        }

        /// <summary>
        /// Form of the noun used in "The ... has" style messages.
        /// </summary>
        public string NounGen
        {
            get { return IsKarlan ? L.T("Karlan", "Карлана") : L.T("Moonass", "Лунопопика"); }
        }

        /// <summary>
        /// Runs on every client. Every 0.25 s it first reads Name, which makes the owner assign one
        /// if missing, then refreshes the hand models. _visTimer starts at 0, so the first frame
        /// already refreshes.
        /// </summary>
        private void Update()
        {
            _visTimer -= Time.deltaTime;
            if (_visTimer <= 0f)
            {
                _ = Name; // владелец заодно выдаёт имя, если его ещё нет
            }
            if (_visTimer > 0f)
            {
                return;
            }
            _visTimer = 0.25f;
            RefreshVisuals();
        }

        /// <summary>
        /// Rebuilds a hand model only when the prefab stored in the ZDO changes or the plugin's
        /// visual version changes. It reads ZDO fields, so non-owners see the owner's held item and
        /// load too.
        /// </summary>
        private void RefreshVisuals()
        {
            if (_nview == null || !_nview.IsValid())
            {
                return;
            }
            ZDO z = _nview.GetZDO();

            // A version bump, for example after a scale setting changes, forces both hands to be
            // rebuilt even though the prefabs are the same.
            bool reload = _shownVersion != ZenvidexPlugin.VisualVersion;
            _shownVersion = ZenvidexPlugin.VisualVersion;

            string held = z.GetString(HeldPrefabKey, "");
            if (reload || held != _shownHeld)
            {
                if (_rightVis != null)
                {
                    UnityEngine.Object.Destroy(_rightVis);
                }
                // The attachment is scaled with the body, so items stay in proportion on scaled
                // creatures.
                _rightVis = HandVisual.Attach(held, _rightHand, BodyScale);
                _shownHeld = held;
            }

            string carry = z.GetString(CarryKey, "");
            if (reload || carry != _shownCarry)
            {
                if (_leftVis != null)
                {
                    UnityEngine.Object.Destroy(_leftVis);
                }
                _leftVis = HandVisual.Attach(carry, _leftHand, BodyScale);
                _shownCarry = carry;
            }
        }

        /// <summary>
        /// Frees any item or bush reservation and field claim held in the shared static sets, then
        /// clears the wand selection if it points here.
        /// </summary>
        private void OnDestroy()
        {
            // не оставляем выбор висеть на уничтоженном объекте
            ReleasePickup();
            if (WandController.Selected == this)
            {
                WandController.Selected = null;
            }
        }

        /// <summary>
        /// Returns the flattened pair list and re-parses only when the ZDO string changed. The
        /// returned list is replaced, not modified, on a rebuild, so callers should call GetChain
        /// again instead of keeping an old reference.
        /// </summary>
        public List<ChainCell> GetChain()
        {
            if (_nview == null || !_nview.IsValid())
            {
                return NoChain;
            }
            string raw = _nview.GetZDO().GetString(ChainKey, "");
            if (_chainRaw == null || raw != _chainRaw)
            {
                _chainRaw = raw;
                _tasks = MoonassChain.ParseTasks(raw);
                RebuildPairs();
            }
            return _chain;
        }

        /// <summary>
        /// задачи целиком: по ним ведётся стирание одной задачи
        /// </summary>
        public List<ChainTask> GetTasks()
        {
            // Calling GetChain first refreshes _tasks when the stored chain changed.
            GetChain(); // обновит кэш, если цепочку изменили
            return _tasks;
        }

        /// <summary>
        /// Number of pairs after refreshing the chain. StatusText reads 0 as "waits for a task".
        /// </summary>
        public int PairCount
        {
            get
            {
                GetChain();
                return _pairs.Count;
            }
        }

        /// <summary>
        /// Turns each task into one pair per route with a set destination. ChainCell is a value
        /// type, so the per-route edits to src below change a copy and leave the task untouched.
        /// Example: a source chest with routes (Wood → B) and (no item → C) gives pair 1 with Items
        /// = "Wood" to B and pair 2 with Not extended by "Wood" to C. _pairs is then [0, 2].
        /// </summary>
        private void RebuildPairs()
        {
            _pairs.Clear();
            _guards.Clear();
            _chain = new List<ChainCell>();
            foreach (ChainTask task in _tasks)
            {
                if (!task.Src.IsSet)
                {
                    continue;
                }
                // предметы, у которых есть свой маршрут: маршрут без предмета везёт всё, кроме них
                List<string> literals = new List<string>();
                foreach (ChainRoute rt in task.Routes)
                {
                    // Only routes with a destination and an item count here, and each item is
                    // listed once.
                    if (rt.Dst.IsSet && !string.IsNullOrEmpty(rt.Item) && !literals.Contains(rt.Item))
                    {
                        literals.Add(rt.Item);
                    }
                }
                foreach (ChainRoute r in task.Routes)
                {
                    ChainCell dst = r.Dst;
                    if (!dst.IsSet)
                    {
                        continue;
                    }
                    ChainCell src = task.Src;
                    src.Source = true;
                    if (!string.IsNullOrEmpty(r.Item))
                    {
                        // A route for an item the source's own filter forbids produces no pair.
                        if (!src.Allows(r.Item))
                        {
                            continue;
                        }
                        // у сундука с условием на другой предмет этот маршрут не берёт ничего
                        if (src.Kind == CellKind.Chest && src.Cond != CellCond.None && !string.IsNullOrEmpty(src.Item) && src.Item != r.Item)
                        {
                            continue;
                        }
                        // The pair's source is narrowed to this route's item line. ChestTake and
                        // BushWanted read Items as the set of things to take.
                        src.Items = r.Item; // именно эта строка маршрута
                    }
                    else
                    {
                        // «любой другой»: всё, кроме предметов с собственным маршрутом
                        if (literals.Count > 0)
                        {
                            string others = string.Join(",", literals.ToArray());
                            // An existing Not list is extended, not replaced, so the source's own
                            // exclusions still hold.
                            src.Not = string.IsNullOrEmpty(src.Not) ? others : src.Not + "," + others;
                        }
                    }
                    ChainCell d = r.Dst;
                    d.Source = false;
                    // The source's index is recorded before both cells are appended, so it points
                    // at the source and the destination lands at index + 1.
                    _pairs.Add(_chain.Count);
                    _chain.Add(src);
                    _chain.Add(d);
                    // One guard per pair keeps _guards the same length as _pairs.
                    _guards.Add(task.Guard);
                }
            }
        }

        /// <summary>
        /// Claims ownership before writing so the write sticks. Any GetChain that later reads the
        /// new string rebuilds the pairs, and the owner's next Tick resets pair progress.
        /// </summary>
        public void SaveChain(List<ChainTask> tasks)
        {
            if (_nview == null || !_nview.IsValid())
            {
                return;
            }
            _nview.ClaimOwnership();
            _nview.GetZDO().Set(ChainKey, MoonassChain.FormatTasks(tasks));
        }

        /// <summary>
        /// Saving an empty task list gives zero pairs. Tick then handles any cargo through the
        /// no-chain wait and return.
        /// </summary>
        public void ClearChain()
        {
            SaveChain(new List<ChainTask>());
            ZenvidexPlugin.Log.LogInfo(L.F("{0} {1}: chain reset", "{0} {1}: цепочка сброшена", Noun, Tag));
        }

        /// <summary>
        /// «дом» — место, куда компаньон возвращается в бездействии и куда несёт груз, который некуда деть
        /// </summary>
        public void SetHome(Vector3 pos)
        {
            // Stored in the ZDO so it survives reloads. Passing Vector3.zero leaves the creature
            // effectively homeless, because readers treat zero as unset.
            if (_nview == null || !_nview.IsValid())
            {
                return;
            }
            _nview.GetZDO().Set(HouseKey, pos);
        }

        /// <summary>
        /// Summary text built from the current tasks and pair count.
        /// </summary>
        public string ChainSummary()
        {
            return MoonassChain.Describe(GetTasks(), PairCount);
        }

        /// <summary>за каким игроком следует: 0 — ни за каким, работает по цепочке</summary>
        public long FollowId
        {
            // Reads the followed player's ID from the ZDO, so every client sees the same value. 0
            // means the creature works its chain.
            get
            {
                return _nview != null && _nview.IsValid() ? _nview.GetZDO().GetLong(FollowKey, 0L) : 0L;
            }
        }

        /// <summary>
        /// Toggles following for this player: if the creature already follows them it is released,
        /// otherwise it follows them, replacing any previous leader. Ownership is claimed first so
        /// the owner's Tick sees the change.
        /// </summary>
        public string ToggleFollow(Player p)
        {
            if (_nview == null || !_nview.IsValid() || p == null)
            {
                return Noun + L.T(" is unavailable", " недоступен");
            }
            long id = p.GetPlayerID();
            _nview.ClaimOwnership();
            ZDO zdo = _nview.GetZDO();
            if (zdo.GetLong(FollowKey, 0L) == id)
            {
                zdo.Set(FollowKey, 0L);
                ZenvidexPlugin.Log.LogInfo(
                    L.F("{0} {1}: no longer follows {2}", "{0} {1}: больше не следует за {2}", Noun, Tag, p.GetPlayerName()));
                return L.F("{0}: no longer follows you, went back to the chain", "{0}: больше не следует за вами, вернулся к цепочке", Tag);
            }
            zdo.Set(FollowKey, id);
            ZenvidexPlugin.Log.LogInfo(
                L.F("{0} {1}: follows {2}", "{0} {1}: следует за {2}", Noun, Tag, p.GetPlayerName()));
            return L.F("{0}: follows you. MMB on it again to let it go", "{0}: следует за вами. СКМ на нём ещё раз — отпустить", Tag);
        }

        /// <summary>
        /// Linear search of all players by ID. It returns null when the player is not loaded here.
        /// </summary>
        private static Player FindPlayer(long id)
        {
            foreach (Player pl in Player.GetAllPlayers())
            {
                if (pl != null && pl.GetPlayerID() == id)
                {
                    return pl;
                }
            }
            return null;
        }

        /// <summary>
        /// Follow step run by Tick instead of chain work. A missing or dead leader makes the
        /// creature stand and wait.
        /// </summary>
        private void FollowTick(float dt, long playerId)
        {
            Player leader = FindPlayer(playerId);
            if (leader == null || leader.IsDead())
            {
                _ai.StopMoving();
                SetState(L.T("waits for its master", "ждёт хозяина"));
                return;
            }
            SetState(L.T("follows ", "следует за ") + leader.GetPlayerName());
            Vector3 target = leader.transform.position;
            float dist = Vector3.Distance(transform.position, target);
            _stuckCheck += dt;
            bool stuck = false;
            // Every 4 s it compares positions. Example: the leader is 12 m away and the creature
            // moved 0.2 m since the last check, so it counts as stuck and is teleported.
            if (_stuckCheck >= 4f)
            {
                _stuckCheck = 0f;
                stuck = dist > FollowRun && Vector3.Distance(transform.position, _lastPos) < 0.5f;
                _lastPos = transform.position;
            }
            if (dist > FollowTeleport || stuck)
            {
                TeleportNear(leader);
                return;
            }
            // Within FollowNear it stops instead of crowding the leader.
            if (dist <= FollowNear)
            {
                _ai.StopMoving();
                return;
            }
            // Keeps 2.5 m from the target and runs when the leader is beyond FollowRun.
            MoveToDelegate(_ai, dt, target, 2.5f, dist > FollowRun);
        }

        private void TeleportNear(Player leader)
        {
            // Places the creature 1.5 m behind the leader and 0.3 m up, which keeps it off the
            // leader and above the ground.
            Vector3 pos = leader.transform.position - leader.transform.forward * 1.5f + Vector3.up * 0.3f;
            transform.position = pos;
            Rigidbody body = GetComponent<Rigidbody>();
            if (body != null)
            {
                // The rigidbody is moved and stopped too, so leftover physics velocity does not
                // carry it away after the jump.
                body.position = pos;
                body.linearVelocity = Vector3.zero;
            }
            // Resets the stuck baseline so the jump itself is not read as movement or stagnation.
            _lastPos = pos;
            _stuckCheck = 0f;
            if (ZenvidexPlugin.Verbose.Value)
            {
                ZenvidexPlugin.Log.LogInfo(
                    L.F("{0} {1}: fell behind, moved to {2}", "{0} {1}: отстал, перенесён к {2}", Noun, Tag, leader.GetPlayerName()));
            }
        }

        public bool Interact(Humanoid user, bool hold, bool alt)
        {
            // Hold-to-interact is not used.
            if (hold)
            {
                return false;
            }
            if (_nview == null || !_nview.IsValid())
            {
                return false;
            }
            // Shift+E: забрать предмет из руки
            if (alt)
            {
                TakeBack(user);
                return true;
            }
            // A plain interact is not handled, so false is returned.
            return false;
        }

        /// <summary>
        /// дать в руку один предмет из инвентаря игрока
        /// </summary>
        public bool UseItem(Humanoid user, ItemDrop.ItemData item)
        {
            // Gives one unit of the item to the creature. It returns true when the request was
            // handled, including the refusal message when something is already held, and false
            // when the item cannot be taken.
            if (_nview == null || !_nview.IsValid() || user == null || item == null)
            {
                return false;
            }
            ZDO zdo = _nview.GetZDO();
            if (zdo.GetString(HeldKey, "") != "")
            {
                user.Message(MessageHud.MessageType.Center,
                    L.F("The {0} already has an item. Shift+E: take it back.", "У {0} уже есть предмет. Shift+E: забрать.", NounGen));
                return true;
            }
            if (item.m_dropPrefab == null)
            {
                return false;
            }
            Inventory inv = user.GetInventory();
            if (inv == null || !inv.ContainsItem(item))
            {
                return false;
            }
            // The item is unequipped before the copy is made, so the player is not left with a
            // removed item still equipped.
            if (item.m_equipped)
            {
                user.UnequipItem(item, false);
            }
            // A single-unit clone is packed before anything is removed, so a packing failure
            // leaves the player's inventory unchanged.
            ItemDrop.ItemData one = item.Clone();
            one.m_stack = 1;
            string packed = Pack(one);
            if (packed == "")
            {
                ZenvidexPlugin.Log.LogWarning(
                    L.F("{0} {1}: could not save the item {2}", "{0} {1}: не удалось сохранить предмет {2}", Noun, Tag, item.m_dropPrefab.name));
                return false;
            }
            // Ownership is claimed before the three held-item keys are written together, so the
            // owner sees a consistent held item.
            _nview.ClaimOwnership();

            zdo.Set(HeldKey, packed);
            zdo.Set(HeldPrefabKey, item.m_dropPrefab.name);
            zdo.Set(HeldNameKey, item.m_shared.m_name);

            // Exactly one unit is removed from the player's original stack.
            inv.RemoveItem(item, 1);
            user.Message(MessageHud.MessageType.Center,
                Noun + L.T(" took ", " взял ") + Localization.instance.Localize(item.m_shared.m_name));
            ZenvidexPlugin.Log.LogInfo(
                L.F("{0} {1}: took {2} in hand", "{0} {1}: взял в руку {2}", Noun, Tag, item.m_dropPrefab.name));
            return true;
        }

        /// <summary>
        /// True when a packed item is stored, whatever the visuals show.
        /// </summary>
        public bool IsHolding
        {
            get { return _nview != null && _nview.IsValid() && _nview.GetZDO().GetString(HeldKey, "") != ""; }
        }

        /// <summary>
        /// отдать предмет из руки обратно в инвентарь; если нет места, выбросить на землю
        /// </summary>
        private void TakeBack(Humanoid user)
        {
            // Returns the held item to the user. It is added to the inventory when there is room
            // and otherwise dropped at their feet.
            ZDO zdo = _nview.GetZDO();
            string packed = zdo.GetString(HeldKey, "");
            if (packed == "")
            {
                user.Message(MessageHud.MessageType.Center,
                    L.F("The {0} has nothing in hand", "У {0} в руке ничего нет", NounGen));
                return;
            }
            _nview.ClaimOwnership();

            ItemDrop.ItemData item = Unpack(packed);
            // The held slot is cleared before the item is handed over. Even when unpacking fails,
            // the creature ends up holding nothing.
            ClearHeld(zdo);
            if (item == null)
            {
                ZenvidexPlugin.Log.LogWarning(
                    L.F("{0} {1}: could not read the item in hand", "{0} {1}: предмет в руке не удалось прочитать", Noun, Tag));
                return;
            }
            Inventory inv = user.GetInventory();
            if (inv != null && inv.CanAddItem(item))
            {
                inv.AddItem(item);
            }
            else
            {
                ItemDrop.DropItem(item, item.m_stack, user.transform.position + Vector3.up, Quaternion.identity);
            }
            user.Message(MessageHud.MessageType.Center,
                L.T("You took ", "Вы забрали ") + Localization.instance.Localize(item.m_shared.m_name));
            ZenvidexPlugin.Log.LogInfo(
                L.F("{0} {1}: gave back {2}", "{0} {1}: отдал {2}", Noun, Tag, item.m_dropPrefab?.name));
        }

        /// <summary>
        /// Empties all three held-item keys together, so the status line and hand model clear along
        /// with the packed data.
        /// </summary>
        private static void ClearHeld(ZDO zdo)
        {
            zdo.Set(HeldKey, "");
            zdo.Set(HeldPrefabKey, "");
            zdo.Set(HeldNameKey, "");
        }

        /// <summary>
        /// Puts the item into a temporary one-slot inventory and saves it with the inventory format
        /// as base64. Returns "" when the item does not fit. The copy is marked unequipped so that
        /// flag is not stored.
        /// </summary>
        private static string Pack(ItemDrop.ItemData item)
        {
            ItemDrop.ItemData copy = item.Clone();
            copy.m_equipped = false;
            Inventory box = new Inventory("moonass", null, 1, 1);
            if (!box.AddItem(copy))
            {
                return "";
            }
            ZPackage pkg = new ZPackage();
            box.Save(pkg);
            return pkg.GetBase64();
        }

        /// <summary>
        /// Reverses Pack by loading a one-slot inventory from the string. Returns null for an empty
        /// string or when nothing was loaded.
        /// </summary>
        private static ItemDrop.ItemData Unpack(string packed)
        {
            if (string.IsNullOrEmpty(packed))
            {
                return null;
            }
            Inventory box = new Inventory("moonass", null, 1, 1);
            box.Load(new ZPackage(packed));
            List<ItemDrop.ItemData> all = box.GetAllItems();
            return all.Count > 0 ? all[0] : null;
        }

        /// <summary>
        /// Status text shown to players. The order is: following (owner state or "follows"), then
        /// no pairs ("waits for a task"), then the owner's state or "works". The chain summary and
        /// held item are added in every case.
        /// </summary>
        public string StatusText()
        {
            if (_nview == null || !_nview.IsValid())
            {
                return "";
            }
            ZDO zdo = _nview.GetZDO();
            string held = zdo.GetString(HeldNameKey, "");
            string heldLine = held != "" ? L.T("\nIn hand: ", "\nВ руке: ") + held : "";
            string chain = L.T("\nChain: ", "\nЦепочка: ") + ChainSummary();
            string state = zdo.GetString(StateKey, "");
            if (zdo.GetLong(FollowKey, 0L) != 0L)
            {
                return Tag + ": " + (state != "" ? state : L.T("follows", "следует")) + chain + heldLine;
            }
            if (PairCount == 0)
            {
                return Tag + L.T(": waits for a task", ": ждёт задание") + chain + heldLine;
            }
            return Tag + ": " + (state != "" ? state : L.T("works", "работает")) + chain + heldLine;
        }

        /// <summary>
        /// Dismisses the creature. The load and the held item go to the given house when it accepts
        /// them and are dropped at the creature's position otherwise. Reservations are freed and
        /// the object is destroyed through the network scene.
        /// </summary>
        public void Remove(MoonassHouse storeIn = null)
        {
            if (_nview == null || !_nview.IsValid())
            {
                return;
            }
            _nview.ClaimOwnership();

            ZDO zdo = _nview.GetZDO();
            // груз и предмет в руке отдаются в дом, а если его нет или там нет места — выбрасываются
            string carry = zdo.GetString(CarryKey, "");
            if (carry != "")
            {
                // The load is rebuilt from its prefab name and stored count. An unknown prefab
                // gives null, and then nothing is dropped.
                ItemDrop.ItemData cargo = MakeCarryData(carry, zdo.GetInt(CarryStackKey, 1));
                if (cargo != null && (storeIn == null || !storeIn.StoreLost(cargo)))
                {
                    ItemDrop.DropItem(cargo, cargo.m_stack, transform.position + Vector3.up, Quaternion.identity);
                }
            }
            string held = zdo.GetString(HeldKey, "");
            string heldPrefab = zdo.GetString(HeldPrefabKey, "");
            if (held != "")
            {
                ItemDrop.ItemData item = Unpack(held);
                if (item != null && (storeIn == null || !storeIn.StoreLost(item)))
                {
                    ItemDrop.DropItem(item, item.m_stack, transform.position + Vector3.up, Quaternion.identity);
                }
                ClearHeld(zdo);
            }
            ReleasePickup();

            ZenvidexPlugin.Log.LogInfo(L.F("{0} {1} removed", "{0} {1} убран", Noun, Tag)
                + (carry != ""
                    ? L.F(", cargo {0} {1}", ", груз {0} {1}", carry, storeIn != null ? L.T("handed to the house (or dropped if there is no room)", "отдан в дом (или выброшен, если нет места)") : L.T("dropped", "выброшен"))
                    : "")
                + (held != "" ? L.F(", item {0} dropped", ", предмет {0} выброшен", heldPrefab) : ""));
            ZNetScene.instance.Destroy(gameObject);
        }

        /// <summary>
        /// может ли игрок назначать этот объект в цепочку: чужой личный сундук и чужая защищённая зона — нет
        /// </summary>
        internal static bool PlayerHasAccess(Component obj, out string why)
        {
            // Two checks: a private chest must have been built by this player, and the object's
            // position must pass the game's protected-area access check. why is left empty on
            // success.
            why = "";
            if (obj == null)
            {
                return false;
            }
            // The chest is treated as private only when it has a Piece with another creator. A
            // private chest with no Piece passes this check.
            if (obj is Container c && c.m_privacy == Container.PrivacySetting.Private)
            {
                Piece piece = c.GetComponentInParent<Piece>();
                if (piece != null && !piece.IsCreator())
                {
                    why = L.T("No access: this is someone else's private chest", "Нет доступа: это чужой личный сундук");
                    return false;
                }
            }

            if (!PrivateArea.CheckAccess(obj.transform.position, 0f, true, false))
            {
                why = L.T("No access: someone else's protected area is here", "Нет доступа: здесь чужая защищённая зона");
                return false;
            }
            return true;
        }

        /// <summary>
        /// Rejects tombstones and containers on carts or ships, because those are not fixed
        /// storage. Private chests count only when picked explicitly, never when gathered by a zone
        /// scan. A valid network view is required so the inventory can be claimed and changed.
        /// </summary>
        internal static bool IsUsableChest(Container c, bool explicitTarget)
        {
            if (c == null || c.GetInventory() == null)
            {
                return false;
            }
            if (c.GetComponentInParent<TombStone>() != null)
            {
                return false;
            }
            if (c.GetComponentInParent<Vagon>() != null || c.GetComponentInParent<Ship>() != null)
            {
                return false;
            }
            // в зону личные сундуки не попадают, выбрать их можно только явно
            if (!explicitTarget && c.m_privacy == Container.PrivacySetting.Private)
            {
                return false;
            }
            ZNetView zn = c.GetComponent<ZNetView>();
            if (zn == null || !zn.IsValid())
            {
                return false;
            }
            return true;
        }

        /// <summary>
        /// Per-frame driver, doing work only on the ZDO owner. Order: refresh the chain, detect and
        /// erase a removed object, reset progress if the chain string changed, then run exactly one
        /// of follow, return, no-chain handling, delivery, or search/pickup.
        /// </summary>
        public void Tick(float dt)
        {
            if (_nview == null || !_nview.IsValid() || !_nview.IsOwner() || _ai == null)
            {
                return;
            }
            ZDO zdo = _nview.GetZDO();

            GetChain();
            // объект цепочки убрали: стираются только задачи, в которых он участвует
            bool broken = zdo.GetLong(FollowKey, 0L) == 0L && ChainBroken();
            if (broken)
            {
                EraseBroken(_brokenCell, out int tasksErased, out int routesErased);
                // Erasing saved a new chain string. Re-reading it here lets the signature check
                // below reset progress in the same tick.
                GetChain(); // сигнатура задач уже другая: дальше переберём пары
                ZenvidexPlugin.Log.LogInfo(
                    L.F("[chain] {0}: erased {1} task(s), {2} destination(s); tasks left: {3}", "[цепочка] {0}: стёрто задач {1}, приёмников {2}; осталось задач: {3}", Tag, tasksErased, routesErased, _tasks.Count));
            }
            // Pair indices shift whenever the chain changes, so every field that refers to a pair,
            // a destination or a pickup is reset once per new string.
            if (_chainRaw != _taskSig)
            {
                _taskSig = _chainRaw;
                _carryPairOk = false;
                _return = ReturnMode.None;
                _returnChest = null;
                _cargoWait = 0f;
                string sig = L.F("tasks {0}, pairs {1}", "задач {0}, пар {1}", _tasks.Count, _pairs.Count);
                // Logs only when the counts change, and skips the very first line when the chain
                // is empty, so creatures with no tasks make no noise at load.
                if (sig != _lastChainLog && !(_lastChainLog == "" && _tasks.Count == 0))
                {
                    _lastChainLog = sig;
                    ZenvidexPlugin.Log.LogInfo(L.F("[chain] {0}: chain loaded, {1}", "[цепочка] {0}: цепочка загружена, {1}", Tag, sig));
                }
                ReleasePickup();
                _pairIdx = 0;
                _pairBlock.Clear();
                _deliverChest = null;
                _deliverSmelter = null;
                _deliverReady = false;
                _nextDeliverTry = 0f;
                _nextCheck = 0f;
                _idle = false;
                _goHome = false;
                _missingSince = -1f;
            }

            if (broken)
            {
                Say(MoonassPhrase.Broken);
                // задач не осталось: идёт домой, груз возвращает
                if (_pairs.Count == 0)
                {
                    _goHome = true;
                    ResetStuck();
                    string carryB = zdo.GetString(CarryKey, "");
                    if (carryB != "")
                    {
                        StartReturn(zdo, carryB, L.T("chain broken", "цепочка разорвана"), false);
                    }
                }
            }

            long followId = zdo.GetLong(FollowKey, 0L);
            if (followId != 0)
            {
                // First tick of following: drops the pickup and the cached destinations once. A
                // carried load stays in the ZDO.
                if (!_following)
                {
                    _following = true;
                    _goHome = false;
                    ReleasePickup();
                    _deliverChest = null;
                    _deliverSmelter = null;
                    _deliverReady = false;
                    ResetStuck();
                }
                FollowTick(dt, followId);
                return;
            }
            // First tick after following stops: clears stuck data and forces an immediate search.
            if (_following)
            {
                _following = false;
                ResetStuck();
                _nextCheck = 0f;
            }

            string carry = zdo.GetString(CarryKey, "");
            if (carry == "")
            {
                // With nothing carried a leftover return mode is meaningless, so it is cleared.
                _return = ReturnMode.None;
            }
            else if (_return != ReturnMode.None)
            {
                // A return in progress has priority over everything except following.
                ReturnTick(dt, zdo, carry);
                return;
            }

            if (_pairs.Count == 0)
            {
                // The load has no pair to go to. After CargoWaitLimit seconds (15 s) of waiting it
                // is returned.
                if (carry != "")
                {
                    _ai.StopMoving();
                    SetState(L.T("waits: no chain for the cargo", "ждёт: для груза нет цепочки"));
                    _cargoWait += dt;
                    if (_cargoWait > CargoWaitLimit)
                    {
                        StartReturn(zdo, carry, L.T("no chain", "цепочки нет"));
                    }
                    return;
                }
                if (_goHome)
                {
                    GoHomeTick(dt, zdo);
                    return;
                }
                _ai.StopMoving();
                SetState("");
                return;
            }

            // The pair count may have shrunk since _pairIdx was set. Wrapping to 0 keeps later
            // indexing in range.
            if (_pairIdx >= _pairs.Count)
            {
                _pairIdx = 0;
            }

            // груз в руках сначала сдаём
            if (carry != "")
            {
                // A carried load is delivered before any new pickup.
                DeliverTick(dt, zdo, carry);
                return;
            }
            ChainTick(dt, zdo);
        }

        /// <summary>
        /// Search and pickup step. It continues an ongoing pickup, waits until _nextCheck, and
        /// otherwise tries pairs round-robin from _pairIdx. If nothing starts it logs why, goes
        /// idle and sets the next check IdleCheck seconds ahead.
        /// </summary>
        private void ChainTick(float dt, ZDO zdo)
        {
            if (_pick != PickMode.None || _target != null || _bush != null)
            {
                PickupTick(dt, zdo);
                return;
            }
            if (Time.time < _nextCheck)
            {
                if (_idle)
                {
                    IdleTick(dt);
                    return;
                }
                _ai.StopMoving();
                return;
            }
            List<ChainCell> chain = GetChain();
            int n = _pairs.Count;
            for (int k = 0; k < n; k++)
            {
                // Round-robin from the last pair. With 3 pairs and _pairIdx = 2 the order is 2, 0,
                // 1, so every pair gets a turn.
                int p = (_pairIdx + k) % n;
                // Pairs blocked by BlockPair or by a return are skipped until their time has
                // passed.
                if (_pairBlock.TryGetValue(p, out float ignoreTill) && Time.time < ignoreTill)
                {
                    continue;
                }
                if (StartPair(p, chain))
                {
                    _pairIdx = p;
                    _idle = false;
                    ResetStuck();
                    return;
                }
            }
            string why = WhyIdle(chain);
            if (why != _lastWhy)
            {
                _lastWhy = why;
                ZenvidexPlugin.Log.LogInfo(L.F("[chain] {0}: no work. {1}", "[цепочка] {0}: работы нет. {1}", Tag, why));
            }
            // The idle phrase is spoken only on the switch into idle, and at most once a minute.
            if (!_idle && Time.time - _idleSaidAt > 60f)
            {
                _idleSaidAt = Time.time;
                Say(MoonassPhrase.Idle);
            }
            _idle = true;
            _nextCheck = Time.time + IdleCheck;
            SetState(L.F("waits for work (checks every {0} s)", "ждёт работу (проверка раз в {0} с)", IdleCheck));
            IdleTick(dt);
        }

        /// <summary>
        /// почему по каждой паре сейчас нет работы: для лога
        /// </summary>
        private string WhyIdle(List<ChainCell> chain)
        {
            // Builds a log line per pair by repeating the checks StartPair makes, in the same
            // order: block, guard, zone, chest, ground source. It calls the same capacity and scan
            // code, so it reflects the state at this moment.
            StringBuilder sb = new StringBuilder();
            for (int p = 0; p < _pairs.Count; p++)
            {
                ChainCell src = chain[_pairs[p]];
                ChainCell dst = chain[_pairs[p] + 1];
                sb.Append(L.F("Pair {0}: ", "Пара {0}: ", p + 1));
                // A blocked pair is reported first, because StartPair would not even look at it.
                if (_pairBlock.TryGetValue(p, out float till) && Time.time < till)
                {
                    sb.Append(L.T("skipped for 30 s (could not reach it or returned the cargo). ", "пропускается 30 с (не дошёл или вернул груз). "));
                }
                else if (!GuardOk(p))
                {
                    sb.Append(L.T("the \"while\" check is not met (or its object was not found). ", "проверка «пока» не выполнена (или её объект не найден). "));
                }
                else if (src.IsArea || dst.IsArea)
                {
                    sb.Append(L.F("by radius: sources {0} {1}", "по радиусу: источников {0} {1}", src.Kind, Variants(src, src.Pos).Count)
                        + (src.IsArea ? ZoneSizeText(src) : "")
                        + L.F(", destinations {0} {1}", ", приёмников {0} {1}", dst.Kind, Variants(dst, dst.Pos).Count)
                        + (dst.IsArea ? ZoneSizeText(dst) : "")
                        + L.T("; right now there is nothing to carry or nowhere to put it. ", "; сейчас нечего нести или некуда класть. "));
                    if (dst.Kind == CellKind.Field)
                    {
                        sb.Append(FieldWhyAny(dst));
                    }
                }
                else if (src.Kind == CellKind.Chest)
                {
                    Container ch = FindChest(src);
                    if (ch == null)
                    {
                        sb.Append(L.T("source chest not found (id ", "сундук-источник не найден (id ") + src.Id + "). ");
                    }
                    else if (!IsUsableChest(ch, true))
                    {
                        sb.Append(L.T("source chest is unusable. ", "сундук-источник непригоден. "));
                    }
                    else if (!ChestTake(src, ch, dst, out string prefab, out int amount))
                    {
                        sb.Append(dst.Kind == CellKind.Field ? FieldWhyNoTake(src, ch, dst) : WhyNoTake(src, ch));
                    }
                    else
                    {
                        // The chest has something to give, so the failure is on the destination
                        // side: a condition, no room or not found.
                        sb.Append(DestCapacity(dst, prefab, amount) <= 0
                            ? L.F("the destination is not ready to accept {0} (condition {1} {2}, no room or not found). ", "приёмник не готов принять {0} (условие {1} {2}, нет места или не найден). ", prefab, dst.Cond, dst.Item)
                            : L.T("ready. ", "готова. "));
                    }
                }
                else if (!GroundSource(src, out HashSet<string> names, out _, out _, out _))
                {
                    sb.Append(L.F("source {0} not found or not loaded. ", "источник-{0} не найден или не загружен. ", src.Kind));
                }
                else
                {
                    sb.Append(L.T("no items ", "на земле у источника нет предметов ") + string.Join("/", names) + L.T(" on the ground at the source. ", ". "));
                }
            }
            return sb.ToString();
        }

        /// <summary>
        /// стоит без дела; если вся цепочка рядом с домом, возвращается к дому
        /// </summary>
        private void IdleTick(float dt)
        {
            // When idle it walks home only if a home is set, it has not been stuck three times,
            // and every chain cell lies within HomeRange of home. Otherwise it stands still.
            Vector3 home = _nview.GetZDO().GetVec3(HouseKey, Vector3.zero);
            if (home == Vector3.zero || _stuckCount >= 3 || !ChainNear(home))
            {
                _ai.StopMoving();
                return;
            }

            Vector3 diff = transform.position - home;
            diff.y = 0f;
            // Distance to home is measured on the horizontal plane, and within 3.5 m it stops,
            // slightly beyond the 3 m that Go aims for.
            if (diff.magnitude <= 3.5f)
            {
                _ai.StopMoving();
                return;
            }
            Go(dt, home, 3f);
        }

        /// <summary>
        /// все объекты цепочки рядом с домом
        /// </summary>
        private bool ChainNear(Vector3 home)
        {
            // Compares horizontal distance from each set cell's position to home. For a zone that
            // position is the zone's centre. An empty chain gives true.
            foreach (ChainCell c in _chain)
            {
                if (!c.IsSet)
                {
                    continue;
                }
                Vector3 d = c.Pos - home;
                d.y = 0f;
                if (d.magnitude > HomeRange)
                {
                    return false;
                }
            }
            return true;
        }

        private bool StartPair(int p, List<ChainCell> chain)
        {
            // Tries each object of the source nearest to the creature first, and takes the first
            // that yields a pickup. A bush zone then falls back to berries already on the ground
            // inside the zone.
            int i = _pairs[p];
            ChainCell src = chain[i];
            ChainCell dst = chain[i + 1];
            // пока проверка «пока» не выполнена, пару не трогаем
            if (!GuardOk(p))
            {
                // A pair whose guard fails is skipped without looking at its objects.
                return false;
            }
            // для зоны перебираем объекты в ней, ближние первыми
            foreach (ChainCell variant in Variants(src, transform.position))
            {
                if (StartFrom(variant, dst))
                {
                    return true;
                }
            }
            // BushWanted is non-empty only when the zone names its berries, so an unnamed bush
            // zone does not pick up arbitrary ground items here.
            if (src.IsArea && src.Kind == CellKind.Bush && BushWanted(src).Count > 0)
            {
                // ягоды, уже лежащие на земле в зоне кустов
                ItemDrop grabbed = FindGroundItem(BushWanted(src), src.Pos, src.Reach, src);
                // The item is searched within the zone's reach and then filtered to the zone
                // shape. It is taken only if some destination in the pair has room for its whole
                // stack count or part of it.
                if (grabbed != null && DestCapacity(dst, PrefabName(grabbed.gameObject), grabbed.m_itemData.m_stack) > 0)
                {
                    _curSrc = src;
                    _target = grabbed;
                    Reserved.Add(grabbed);
                    SetState(L.T("goes for ", "идёт за ") + PrefabName(grabbed.gameObject));
                    return true;
                }
            }
            return false;
        }

        private bool StartFrom(ChainCell s, ChainCell d)
        {
            // Chest source: choose what to take, then a destination with room, nearest to the
            // chest and never the chest itself.
            if (s.Kind == CellKind.Chest)
            {
                Container ch = FindChest(s);
                if (ch == null || !IsUsableChest(ch, true))
                {
                    return false;
                }
                // ChestTake already checked the destination's capacity for the chosen item, so the
                // PickDest call below picks among the destinations that will fit it.
                if (!ChestTake(s, ch, d, out string prefab, out int amount))
                {
                    return false;
                }
                // приёмник выбирается ближайший к сундуку из тех, где есть место, и не сам этот сундук
                if (!PickDest(d, ch.transform.position, prefab, amount, true, s, out ChainCell dest, out _))
                {
                    return false;
                }
                // The chosen destination is stored so ChestPickTick can re-check it, because
                // contents may change during the walk.
                _curSrc = s;
                _curDst = dest;
                _pick = PickMode.Chest;
                _pickChest = ch;
                SetState(L.T("goes to a chest for ", "идёт к сундуку за ") + MoonassChain.ItemLabel(prefab));
                return true;
            }
            // станок и куст: берём с земли то, что они выдали
            if (!GroundSource(s, out HashSet<string> names, out Vector3 center, out float radius, out Pickable bush))
            {
                return false;
            }
            // Station and bush sources: an item already on the ground near the output is fetched
            // before a bush is picked.
            ItemDrop item = FindGroundItem(names, center, radius);
            if (item != null)
            {
                // An item is not fetched when the destination could not take any of it.
                if (DestCapacity(d, PrefabName(item.gameObject), item.m_itemData.m_stack) <= 0)
                {
                    return false;
                }
                _curSrc = s;
                _target = item;
                Reserved.Add(item);
                SetState(L.T("goes for ", "идёт за ") + PrefabName(item.gameObject));
                return true;
            }
            // The bush is used only when it is ready, not on the creature's own ignore list, and
            // not reserved by another worker.
            if (bush != null && CanPick(bush) && !_ignoreBush.ContainsKey(bush) && !ReservedBushes.Contains(bush))
            {
                // What the bush will yield is unknown here, so any room for one unit of any item
                // counts.
                if (DestCapacity(d, "", 1) <= 0)
                {
                    return false;
                }
                _curSrc = s;
                _bush = bush;
                ReservedBushes.Add(bush);
                SetState(L.T("goes to a bush: ", "идёт к кусту: ") + PrefabName(bush.gameObject));
                return true;
            }
            return false;
        }

        /// <summary>
        /// где на земле лежит то, что выдаёт станок или куст
        /// </summary>
        private static bool GroundSource(ChainCell s, out HashSet<string> names, out Vector3 center,
            out float radius, out Pickable bush)
        {
            // Gives the names, centre and radius where a station's or bush's output lies. Station:
            // the conversion outputs allowed by the cell, around its output point, within the
            // configured radius. Bush: its one item within 3.5 m.
            names = null;
            center = s.Pos;
            radius = 0f;
            bush = null;
            if (s.Kind == CellKind.Station)
            {
                Smelter sm = FindSmelter(s);
                if (sm == null)
                {
                    return false;
                }
                names = SmelterOutputs(sm);
                names.RemoveWhere(n => !s.Allows(n));
                center = sm.m_outputPoint != null ? sm.m_outputPoint.position : sm.transform.position;
                radius = ZenvidexPlugin.StationRadius.Value;
                return names.Count > 0;
            }
            if (s.Kind == CellKind.Bush)
            {
                bush = FindBush(s);
                if (bush == null || bush.m_itemPrefab == null)
                {
                    return false;
                }
                if (!s.Allows(bush.m_itemPrefab.name))
                {
                    return false;
                }
                names = new HashSet<string> { bush.m_itemPrefab.name };
                center = bush.transform.position;
                radius = 3.5f;
                return true;
            }
            return false;
        }

        /// <summary>
        /// ближайший к точке куст
        /// </summary>
        internal static Pickable FindBushAt(Vector3 pos)
        {
            // Nearest Pickable with an item prefab within 1.5 m. All layers and trigger colliders
            // are included, because bush colliders may be triggers.
            Pickable best = null;
            float bestDist = float.MaxValue;
            foreach (Collider col in Physics.OverlapSphere(pos, 1.5f, -1, QueryTriggerInteraction.Collide))
            {
                Pickable cand = col.GetComponentInParent<Pickable>();
                if (cand == null || cand.m_itemPrefab == null)
                {
                    continue;
                }
                float d = (cand.transform.position - pos).sqrMagnitude;
                if (d < bestDist)
                {
                    bestDist = d;
                    best = cand;
                }
            }
            return best;
        }

        /// <summary>
        /// проверка «пока» для пары: считается предмет в указанном объекте, и если условие не выполнено, пара ждёт
        /// </summary>
        private bool GuardOk(int p)
        {
            // Checks the task's "while" condition. Missing guard data, no condition, Space or no
            // item pass. A missing guard object fails, so the pair waits. Example: More 10 with
            // exactly 10 in the chest gives 10 > 10, which is false, so the pair is held back.
            if (p < 0 || p >= _guards.Count)
            {
                return true;
            }
            ChainCell g = _guards[p];
            if (!g.IsSet || g.Cond == CellCond.None || g.Cond == CellCond.Space || string.IsNullOrEmpty(g.Item))
            {
                return true;
            }
            int have;
            if (g.Kind == CellKind.Chest)
            {
                Container c = FindChest(g);
                Inventory inv = c != null ? c.GetInventory() : null;
                if (inv == null)
                {
                    return false;
                }
                // Chest guards count every stack of the prefab in the chest.
                have = TotalOf(inv.GetAllItems(), g.Item);
            }
            else if (g.Kind == CellKind.Station)
            {
                Smelter sm = FindSmelter(g);
                if (sm == null)
                {
                    return false;
                }
                // Station guards count queued ore or whole units of fuel.
                have = StationCount(sm, g.Item);
            }
            else
            {
                return true; // у кустов и поля проверки нет
            }
            switch (g.Cond)
            {
                case CellCond.Has: return have >= 1;
                case CellCond.More: return have > g.Count;
                case CellCond.Less: return have < g.Count;
                default: return true;
            }
        }

        /// <summary>
        /// какие ягоды берёт ячейка куста: список маршрута или один предмет
        /// </summary>
        private static HashSet<string> BushWanted(ChainCell c)
        {
            // Items takes precedence over Item, and every name is still checked against the cell's
            // filter. An empty result means the bush zone names no berries.
            HashSet<string> wanted = new HashSet<string>();
            if (!string.IsNullOrEmpty(c.Items))
            {
                foreach (string part in c.Items.Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries))
                {
                    if (c.Allows(part))
                    {
                        wanted.Add(part);
                    }
                }
            }
            else if (!string.IsNullOrEmpty(c.Item) && c.Allows(c.Item))
            {
                wanted.Add(c.Item);
            }
            return wanted;
        }

        /// <summary>
        /// Explains a failed chest take in the same order as ChestTake's checks: no condition,
        /// non-stacking item, none present, condition not met.
        /// </summary>
        private static string WhyNoTake(ChainCell s, Container ch)
        {
            if (s.Cond == CellCond.None || s.Item == "")
            {
                return L.T("no condition: the chest has no stackable item that the destination would accept now. ", "без условия: в сундуке нет стопкуемого предмета, который приёмник сейчас примет. ");
            }
            if (MaxStackOf(s.Item) <= 1)
            {
                return L.F("{0} does not stack, such items are not carried. ", "{0} нестопкуемый, такие предметы не переносятся. ", s.Item);
            }
            Inventory inv = ch.GetInventory();
            int have = inv != null ? TotalOf(inv.GetAllItems(), s.Item) : 0;
            if (have == 0)
            {
                return L.F("the source chest has no {0}. ", "в сундуке-источнике нет {0}. ", s.Item);
            }
            return L.F("condition not met ({0} {1} {2}, the chest has {3}). ", "условие не выполнено ({0} {1} {2}, в сундуке {3}). ", s.Cond, s.Item, s.Count, have);
        }

        /// <summary>
        /// Sums stack sizes over all slots holding the prefab. For example 50 + 30 wood gives 80.
        /// </summary>
        private static int TotalOf(List<ItemDrop.ItemData> items, string prefab)
        {
            int n = 0;
            foreach (ItemDrop.ItemData it in items)
            {
                if (it.m_dropPrefab != null && it.m_dropPrefab.name == prefab)
                {
                    n += it.m_stack;
                }
            }
            return n;
        }

        /// <summary>
        /// Returns 0 for an unknown prefab or when no scene is loaded, so callers treat the item as
        /// non-stacking and skip it.
        /// </summary>
        internal static int MaxStackOf(string prefab)
        {
            GameObject p = ZNetScene.instance != null ? ZNetScene.instance.GetPrefab(prefab) : null;
            ItemDrop drop = p != null ? p.GetComponent<ItemDrop>() : null;
            return drop != null ? drop.m_itemData.m_shared.m_maxStackSize : 0;
        }

        /// <summary>
        /// что и сколько взять из сундука-источника по условию ячейки
        /// </summary>
        private static bool ChestTake(ChainCell c, Container ch, ChainCell d, out string prefab, out int amount)
        {
            // Decides what to take and how much, without changing the chest. Non-stacking items
            // are never carried.
            prefab = "";
            amount = 0;
            Inventory inv = ch.GetInventory();
            if (inv == null)
            {
                return false;
            }
            List<ItemDrop.ItemData> items = inv.GetAllItems();
            // Without a condition it takes the first allowed stackable item that the destination
            // will currently accept, up to one full stack. Example: 130 wood with a stack size of
            // 50 gives 50.
            if (c.Cond == CellCond.None || c.Item == "")
            {
                // без условия: первый разрешённый стопкуемый предмет, который приёмник сейчас примет
                foreach (ItemDrop.ItemData it in items)
                {
                    if (it.m_dropPrefab == null || it.m_shared.m_maxStackSize <= 1)
                    {
                        continue;
                    }
                    prefab = it.m_dropPrefab.name;
                    if (!c.Allows(prefab))
                    {
                        continue;
                    }
                    // The prefab is stored in the out value before the filter check, so a failed
                    // search can leave prefab set while returning false.
                    amount = Mathf.Min(TotalOf(items, prefab), it.m_shared.m_maxStackSize);
                    if (amount > 0 && DestCapacity(d, prefab, amount) > 0)
                    {
                        return true;
                    }
                }
                return false;
            }
            int max = MaxStackOf(c.Item);
            if (max <= 1 || !c.Allows(c.Item))
            {
                return false; // нестопкуемое не переносится
            }
            int have = TotalOf(items, c.Item);
            bool ok;
            // Has takes any amount present. More takes only the excess above Count. Less takes
            // only while the chest holds fewer than Count and at least one.
            switch (c.Cond)
            {
                case CellCond.Has: ok = have >= 1; break;
                case CellCond.More: ok = have > c.Count; break;
                case CellCond.Less: ok = have < c.Count && have >= 1; break;
                default: ok = false; break;
            }
            if (!ok)
            {
                return false;
            }
            prefab = c.Item;
            // The amount is clamped to 1..stack size. Example: More 20 with 35 present gives 15.
            // Less 10 with 4 present gives all 4.
            amount = Mathf.Clamp(c.Cond == CellCond.More ? have - c.Count : have, 1, max);
            return true;
        }

        /// <summary>
        /// сколько приёмнику можно ещё привезти; для зоны — лучший из её объектов
        /// </summary>
        private static int DestCapacity(ChainCell d, string prefab, int want, bool countIncoming = true)
        {
            // A single cell is checked directly. A zone reports its best object and stops early
            // once one can take the whole amount.
            if (!d.IsArea)
            {
                return DestCapacityOne(d, prefab, want, countIncoming);
            }
            int best = 0;
            foreach (ChainCell v in Variants(d, d.Pos))
            {
                best = Mathf.Max(best, DestCapacityOne(v, prefab, want, countIncoming));
                if (best >= want)
                {
                    break;
                }
            }
            return best;
        }

        /// <summary>
        /// выбрать из зоны приёмник ближе к точке, откуда несут, где есть место
        /// </summary>
        private static bool PickDest(ChainCell d, Vector3 from, string prefab, int want, bool countIncoming,
            ChainCell avoid, out ChainCell dest, out int cap)
        {
            // Walks the zone's objects nearest to `from` first. The first that can take everything
            // wins, otherwise the one with the most room. dest stays the zone cell when nothing
            // has room, and false is returned.
            dest = d;
            cap = 0;
            foreach (ChainCell v in Variants(d, from))
            {
                // Skips the source object itself, so a chest-to-chest zone cannot move items into
                // the chest they came from.
                if (avoid.IsSet && SameObject(v, avoid))
                {
                    continue; // не класть туда же, откуда взял
                }
                int room = DestCapacityOne(v, prefab, want, countIncoming);
                if (room > cap)
                {
                    cap = room;
                    dest = v;
                    if (cap >= want)
                    {
                        break;
                    }
                }
            }
            return cap > 0;
        }

        /// <summary>
        /// размер зоны для сообщений
        /// </summary>
        internal static string ZoneSizeText(ChainCell c)
        {
            // A square zone stores half its side as Radius, so Radius 5 is reported as 10x10.
            if (!c.Square)
            {
                return L.F(" (within {0:0} m)", " (в {0:0} м)", c.Radius);
            }
            return L.F(" (square {0:0}x{0:0} m)", " (квадрат {0:0}x{0:0} м)", c.Radius * 2f);
        }

        /// <summary>
        /// объекты нужного вида внутри зоны; результат кэшируется на секунду
        /// </summary>
        internal static List<UnityEngine.Component> AreaObjects(ChainCell c)
        {
            // A bush zone with a single Item and no Items list keeps only bushes of that item.
            string only = c.Kind == CellKind.Bush && c.Item != null && string.IsNullOrEmpty(c.Items) ? c.Item : "";
            // Positions and radius are rounded to 0.1 in the key, so tiny float changes reuse the
            // same entry. The shape flag and filters are part of the key.
            string key = string.Format(CultureInfo.InvariantCulture, "{0}:{1:0.#}:{2:0.#}:{3:0.#}:{4:0.#}:{5}:{6}:{7}:{8}",
                (int)c.Kind, c.Pos.x, c.Pos.y, c.Pos.z, c.Radius, only, c.Items, c.Not, c.Square ? "q" : "c");
            if (AreaCache.TryGetValue(key, out AreaScan cached) && Time.time - cached.At < 1f)
            {
                return cached.Objects;
            }
            // The cache is emptied outright past 64 entries, which bounds memory without tracking
            // ages.
            if (AreaCache.Count > 64)
            {
                AreaCache.Clear();
            }
            List<UnityEngine.Component> objects = new List<UnityEngine.Component>();
            HashSet<UnityEngine.Component> seen = new HashSet<UnityEngine.Component>();
            // A sphere of Reach is queried, then Contains trims the result to the real zone shape,
            // for example the corners of a square.
            foreach (Collider col in Physics.OverlapSphere(c.Pos, c.Reach, -1, QueryTriggerInteraction.Collide))
            {
                UnityEngine.Component o = null;
                if (c.Kind == CellKind.Chest)
                {
                    Container ch = col.GetComponentInParent<Container>();
                    if (ch != null && IsUsableChest(ch, false))
                    {
                        o = ch;
                    }
                }
                else if (c.Kind == CellKind.Station)
                {
                    Smelter sm = col.GetComponentInParent<Smelter>();
                    ZNetView zn = sm != null ? sm.GetComponent<ZNetView>() : null;
                    if (zn != null && zn.IsValid())
                    {
                        o = sm;
                    }
                }
                else if (c.Kind == CellKind.Bush)
                {
                    Pickable p = col.GetComponentInParent<Pickable>();
                    if (p != null && p.m_itemPrefab != null && (only == "" || p.m_itemPrefab.name == only)
                        && c.Allows(p.m_itemPrefab.name))
                    {
                        o = p;
                    }
                }
                // One object can own several colliders. The seen set keeps it from being listed
                // twice.
                if (o != null && seen.Add(o) && c.Contains(o.transform.position, 0f))
                {
                    objects.Add(o);
                }
            }
            AreaCache[key] = new AreaScan { At = Time.time, Objects = objects };
            return objects;
        }

        /// <summary>
        /// для зоны — по ячейке на каждый её объект, ближние к точке первыми; для одиночной ячейки и поля — она сама
        /// </summary>
        private static List<ChainCell> Variants(ChainCell c, Vector3 from)
        {
            // Fields stay whole cells because ScanField handles their spots. Other zones become
            // one copy per object, nearest to `from` first.
            List<ChainCell> list = new List<ChainCell>();
            if (!c.IsArea || c.Kind == CellKind.Field)
            {
                list.Add(c);
                return list;
            }
            foreach (UnityEngine.Component o in AreaObjects(c)
                         .Where(x => x != null)
                         .OrderBy(x => (x.transform.position - from).sqrMagnitude))
            {
                // Each copy keeps the zone's kind, condition and filters, but takes the object's
                // position and Id. Zeroing the radius and square flag narrows it to that one
                // object.
                ChainCell one = c;
                one.Pos = o.transform.position;
                one.Id = IdOf(o);
                one.Radius = 0f;
                one.Square = false;
                list.Add(one);
            }
            return list;
        }

        /// <summary>
        /// относится ли объект к ячейке: тот же объект или лежит в её зоне
        /// </summary>
        private static bool Covers(ChainCell cell, ChainCell obj)
        {
            // A single cell matches only the same object. A zone matches any object of the same
            // kind inside it, with 0.1 m of slack.
            if (!cell.IsArea)
            {
                return SameObject(cell, obj);
            }
            return cell.Kind == obj.Kind && cell.Contains(obj.Pos, 0.1f);
        }

        /// <summary>
        /// сколько может принять один приёмник с учётом условия и того, что к нему уже несут
        /// </summary>
        private static int DestCapacityOne(ChainCell d, string prefab, int want, bool countIncoming)
        {
            // Room in one object for `want` units of prefab, at most `want`. With countIncoming,
            // loads other workers are already bringing to the same object are subtracted.
            if (d.Kind == CellKind.Field)
            {
                // Fields accept only seeds that map to a plant. Room is the number of free scanned
                // spots minus seeds already on their way.
                GameObject plantGo = PlantPrefabFor(prefab);
                if (plantGo == null)
                {
                    return 0;
                }
                FieldScan scan = ScanField(d, prefab, plantGo);
                int free = scan.Free.Count;
                if (countIncoming)
                {
                    free -= Incoming(d, null, prefab);
                }
                return Mathf.Clamp(free, 0, want);
            }
            if (d.Kind == CellKind.Chest)
            {
                Container ch = FindChest(d);
                if (ch == null || !IsUsableChest(ch, true))
                {
                    return 0;
                }
                Inventory inv = ch.GetInventory();
                if (inv == null)
                {
                    return 0;
                }
                int limit = int.MaxValue;
                // A chest condition limits it to that one item. Has and More only allow deliveries
                // while the chest's stock satisfies them. Less caps the total.
                if (d.Cond != CellCond.None && d.Item != "")
                {
                    if (prefab != "" && prefab != d.Item)
                    {
                        return 0;
                    }
                    int have = TotalOf(inv.GetAllItems(), d.Item);
                    if (d.Cond == CellCond.Has && have < 1)
                    {
                        return 0;
                    }
                    if (d.Cond == CellCond.More && have <= d.Count)
                    {
                        return 0;
                    }
                    if (d.Cond == CellCond.Less)
                    {
                        if (countIncoming)
                        {
                            have += Incoming(d, null, d.Item);
                        }
                        if (have >= d.Count)
                        {
                            return 0;
                        }
                        // Example: Less 100, 70 present and 20 already on the way gives room for
                        // 10.
                        limit = d.Count - have;
                    }
                }
                if (prefab == "")
                {
                    // With the item not known yet, any empty slot means the chest can take
                    // something.
                    return inv.GetEmptySlots() > 0 ? limit : 0;
                }
                want = Mathf.Min(want, limit);
                ItemDrop.ItemData data = MakeCarryData(prefab, want);
                if (data == null)
                {
                    return 0;
                }
                if (inv.CanAddItem(data))
                {
                    return want;
                }
                data.m_stack = 1;
                // When the full amount does not fit, a single unit is tried so partial room still
                // counts as room.
                return inv.CanAddItem(data) ? 1 : 0;
            }
            if (d.Kind == CellKind.Station)
            {
                Smelter sm = FindSmelter(d);
                if (sm == null)
                {
                    return 0;
                }
                if (prefab == "")
                {
                    // With the item not known yet, a station with room for any ore or fuel reports
                    // unlimited room.
                    return OreSpace(sm) > 0 || FuelSpace(sm) > 0 ? int.MaxValue : 0;
                }
                int space = SmelterSpace(sm, prefab);
                if (d.Cond != CellCond.None && d.Cond != CellCond.Space && !string.IsNullOrEmpty(d.Item) && prefab == d.Item)
                {
                    int have = StationCount(sm, prefab);
                    if (d.Cond == CellCond.Has && have < 1)
                    {
                        return 0;
                    }
                    if (d.Cond == CellCond.More && have <= d.Count)
                    {
                        return 0;
                    }
                    if (d.Cond == CellCond.Less)
                    {
                        if (have >= d.Count)
                        {
                            return 0;
                        }
                        space = Mathf.Min(space, d.Count - have);
                    }
                }
                // The room threshold applies only when planning with countIncoming. Example:
                // minimum 5 and ore capacity 10 mean 3 free slots count as 0, so no trip is made
                // for 3 units.
                if (countIncoming)
                {
                    space -= Incoming(d, sm, prefab);
                    // не идти ради пары штук: ждём, пока освободится хотя бы заданный минимум
                    int capacity = IsFuel(sm, prefab) ? Mathf.FloorToInt(sm.m_maxFuel) : sm.m_maxOre;
                    if (space < Mathf.Min(ZenvidexPlugin.MinStationSpace.Value, capacity))
                    {
                        return 0;
                    }
                }
                return Mathf.Clamp(space, 0, want);
            }
            return 0;
        }

        /// <summary>
        /// сколько уже несут в тот же приёмник, чтобы не слать больше, чем там поместится
        /// </summary>
        private static int Incoming(ChainCell d, Smelter sm, string prefab)
        {
            // Sums what loaded workers carry toward the same object. Stations group all their ores
            // together, because they share one queue, and count fuel separately. Chests and fields
            // match the exact prefab.
            int n = 0;
            foreach (MoonassWorker w in All)
            {
                if (w == null || w._nview == null || !w._nview.IsValid())
                {
                    continue;
                }
                ZDO z = w._nview.GetZDO();
                string carry = z.GetString(CarryKey, "");
                if (carry == "")
                {
                    continue;
                }
                if (sm != null)
                {
                    bool isFuel = IsFuel(sm, prefab);
                    if (isFuel != IsFuel(sm, carry))
                    {
                        continue; // топливо и руда в станке считаются отдельно
                    }
                    if (!isFuel && !IsOre(sm, carry))
                    {
                        continue;
                    }
                }
                else if (carry != prefab)
                {
                    continue;
                }
                // The comparison is against each worker's stored destination, so loads returning
                // home without one are not counted.
                if (w.CarryDest(z, out ChainCell dest) && SameObject(dest, d))
                {
                    n += z.GetInt(CarryStackKey, 1);
                }
            }
            return n;
        }

        private static bool IsFuel(Smelter sm, string prefab)
        {
            // The station's fuel prefab name compared with the given name.
            return sm.m_fuelItem != null && sm.m_fuelItem.gameObject.name == prefab;
        }

        private static bool IsOre(Smelter sm, string prefab)
        {
            // A prefab counts as ore when it is the input of one of the station's conversions.
            if (sm.m_conversion == null)
            {
                return false;
            }
            foreach (Smelter.ItemConversion c in sm.m_conversion)
            {
                if (c != null && c.m_from != null && c.m_from.gameObject.name == prefab)
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// ZDO of a station, or null when its network view is missing or invalid.
        /// </summary>
        private static ZDO SmelterZdo(Smelter sm)
        {
            ZNetView zn = sm.GetComponent<ZNetView>();
            return zn != null && zn.IsValid() ? zn.GetZDO() : null;
        }

        /// <summary>
        /// сколько этого предмета уже лежит в станке
        /// </summary>
        internal static int StationCount(Smelter sm, string prefab)
        {
            // Reads the station's ZDO directly: "fuel" as a float rounded down, and for ore the
            // entries "item0".."item{queued-1}" that match the prefab.
            ZDO z = SmelterZdo(sm);
            if (z == null)
            {
                return 0;
            }
            if (IsFuel(sm, prefab))
            {
                return Mathf.FloorToInt(z.GetFloat("fuel", 0f));
            }
            if (!IsOre(sm, prefab))
            {
                return 0;
            }
            int queued = z.GetInt("queued", 0);
            int n = 0;
            for (int i = 0; i < queued; i++)
            {
                if (z.GetString("item" + i, "") == prefab)
                {
                    n++;
                }
            }
            return n;
        }

        /// <summary>
        /// Free ore slots: the station's maximum minus the queued count, never below 0.
        /// </summary>
        private static int OreSpace(Smelter sm)
        {
            ZDO z = SmelterZdo(sm);
            return z != null ? Mathf.Max(0, sm.m_maxOre - z.GetInt("queued", 0)) : 0;
        }

        /// <summary>
        /// Whole free fuel units. Example: maximum 20 with 17.5 loaded gives 2.
        /// </summary>
        private static int FuelSpace(Smelter sm)
        {
            if (sm.m_fuelItem == null)
            {
                return 0;
            }
            ZDO z = SmelterZdo(sm);
            return z != null ? Mathf.Max(0, Mathf.FloorToInt(sm.m_maxFuel - z.GetFloat("fuel", 0f))) : 0;
        }

        /// <summary>
        /// Room for the prefab as fuel or ore. Anything else gives 0.
        /// </summary>
        private static int SmelterSpace(Smelter sm, string prefab)
        {
            if (IsFuel(sm, prefab))
            {
                return FuelSpace(sm);
            }
            if (IsOre(sm, prefab))
            {
                return OreSpace(sm);
            }
            return 0;
        }

        /// <summary>
        /// положить в станок через его RPC; если вызов не работает — напрямую в ZDO
        /// </summary>
        private int SmelterAdd(Smelter sm, string prefab, int count)
        {
            // Loads at most `count` items, one call per item. The amount actually loaded is
            // measured as room before minus room after, so the caller's load shrinks by what the
            // station really took.
            ZNetView zn = sm.GetComponent<ZNetView>();
            if (zn == null || !zn.IsValid())
            {
                return 0;
            }
            // Ownership is claimed so the ZDO writes of the direct path are accepted.
            zn.ClaimOwnership();

            bool fuel = IsFuel(sm, prefab);
            int space = fuel ? FuelSpace(sm) : OreSpace(sm);
            int want = Mathf.Min(count, space);
            string rpc = fuel ? FuelRpc : OreRpc;

            for (int i = 0; i < want; i++)
            {
                bool broken = fuel ? _fuelRpcBroken : _oreRpcBroken;
                if (!broken)
                {
                    try
                    {
                        // If the RPC throws, the static flag switches every later load of this
                        // kind to direct ZDO writes, and this item is written directly at once.
                        zn.InvokeRPC(rpc, SmelterRpcArgs(rpc, prefab, fuel));
                    }
                    catch (Exception e)
                    {
                        if (fuel)
                        {
                            _fuelRpcBroken = true;
                        }
                        else
                        {
                            _oreRpcBroken = true;
                        }
                        broken = true;
                        ZenvidexPlugin.Log.LogWarning(
                            L.F("[chain] station call {0} failed ({1}: {2}), putting items in directly from now on", "[цепочка] вызов станка {0} не сработал ({1}: {2}), дальше кладём напрямую", rpc, e.GetType().Name, e.Message));
                    }
                }
                if (broken)
                {
                    SmelterDirectAdd(sm, prefab, fuel);
                }
            }

            int left = fuel ? FuelSpace(sm) : OreSpace(sm);
            return Mathf.Max(0, space - left);
        }

        /// <summary>
        /// аргументы RPC загрузки станка по его фактической сигнатуре в этой версии игры
        /// </summary>
        private static object[] SmelterRpcArgs(string rpc, string prefab, bool fuel)
        {
            // Builds the argument array from the method's real parameters. A leading long (the
            // sender ID) is dropped because the RPC supplies it. Strings get the prefab, and other
            // types get simple defaults.
            MethodInfo m = AccessTools.Method(typeof(Smelter), rpc);
            if (m == null)
            {
                // When the method cannot be found: no arguments for fuel, the prefab for ore.
                return fuel ? new object[0] : new object[] { prefab };
            }
            ParameterInfo[] ps = m.GetParameters();
            int start = ps.Length > 0 && ps[0].ParameterType == typeof(long) ? 1 : 0;
            object[] args = new object[ps.Length - start];
            string sig = "";
            for (int i = start; i < ps.Length; i++)
            {
                Type t = ps[i].ParameterType;
                object a;
                if (t == typeof(string)) a = prefab;
                else if (t == typeof(bool)) a = false;
                else if (t == typeof(int)) a = 1;
                else if (t == typeof(float)) a = 1f;
                else a = t.IsValueType ? Activator.CreateInstance(t) : null;
                args[i - start] = a;
                sig += (sig.Length > 0 ? ", " : "") + t.Name + " " + ps[i].Name;
            }
            if (_rpcLogged.Add(rpc))
            {
                ZenvidexPlugin.Log.LogInfo(
                    L.F("[chain] station call {0}({1})", "[цепочка] вызов станка {0}({1})", rpc, sig));
            }
            return args;
        }

        /// <summary>
        /// загрузка станка напрямую через его ZDO
        /// </summary>
        private static void SmelterDirectAdd(Smelter sm, string prefab, bool fuel)
        {
            // Direct load: fuel goes up by 1, and ore is appended as the next "item{queued}" entry
            // with the queued count then increased.
            ZDO z = SmelterZdo(sm);
            if (z == null)
            {
                return;
            }
            if (fuel)
            {
                z.Set("fuel", z.GetFloat("fuel", 0f) + 1f);
                return;
            }
            int queued = z.GetInt("queued", 0);
            z.Set("item" + queued, prefab);
            z.Set("queued", queued + 1);
        }

        /// <summary>
        /// идёт к источнику: куст, предмет на земле или сундук
        /// </summary>
        private void PickupTick(float dt, ZDO zdo)
        {
            // One kind of pickup is active at a time: a bush, else a ground item, else a chest.
            if (_bush != null)
            {
                BushTick(dt);
                return;
            }
            if (_target != null)
            {
                TargetTick(dt, zdo);
                return;
            }
            ChestPickTick(dt, zdo);
        }

        /// <summary>
        /// пропускать текущую пару 30 секунд
        /// </summary>
        private void BlockPair()
        {
            // The current pair is skipped for 30 s, and ChainTick's search moves on to the others.
            _pairBlock[_pairIdx] = Time.time + 30f;
        }

        /// <summary>
        /// Walks to the source chest, waits while a player has it open, then re-checks what to take
        /// and takes it. Giving up blocks the pair for 30 s.
        /// </summary>
        private void ChestPickTick(float dt, ZDO zdo)
        {
            Container ch = _pickChest;
            ZNetView zn = ch != null ? ch.GetComponent<ZNetView>() : null;
            if (ch == null || zn == null || !zn.IsValid())
            {
                ReleasePickup();
                return;
            }

            _stateTimer += dt;
            float dist = Vector3.Distance(transform.position, ch.transform.position);
            // The approach timer resets with ResetStuck. Once it passes the limit the pair is
            // blocked.
            if (_stateTimer > 25f)
            {
                ZenvidexPlugin.Log.LogWarning(
                    L.F("{0} {1}: cannot reach the source chest, skips the pair for 30 s", "{0} {1}: не может дойти до сундука-источника, пропускает пару на 30 с", Noun, Tag));
                BlockPair();
                ReleasePickup();
                return;
            }
            if (!Go(dt, ch.transform.position, 2f))
            {
                // If it stalls at least twice within 4.5 m of the chest it counts as arrived,
                // which covers chests that sit against walls.
                if (_stuckCount < 2 || dist >= 4.5f)
                {
                    return;
                }
            }
            _ai.StopMoving();

            if (ch.IsInUse())
            {
                SetState(L.T("waits: the chest is open", "ждёт: сундук открыт"));
                return; // ждём, пока его закроют
            }

            ChainCell src = _curSrc;
            ChainCell dst = _curDst;
            // The take is re-checked on arrival because the chest or the destination may have
            // changed during the walk.
            if (!ChestTake(src, ch, dst, out string prefab, out int amount))
            {
                ReleasePickup();
                return;
            }
            amount = Mathf.Min(amount, DestCapacity(dst, prefab, amount));
            if (amount <= 0)
            {
                ReleasePickup();
                return;
            }
            zn.ClaimOwnership();

            Inventory inv = ch.GetInventory();
            string name = null;
            // The display name is found because removal and counting go by that name, not by
            // prefab.
            foreach (ItemDrop.ItemData it in inv.GetAllItems())
            {
                if (it.m_dropPrefab != null && it.m_dropPrefab.name == prefab)
                {
                    name = it.m_shared.m_name;
                    break;
                }
            }
            if (name == null)
            {
                ReleasePickup();
                return;
            }

            // сколько взято на самом деле — по разнице до и после
            int had = inv.CountItems(name, -1, true);
            inv.RemoveItem(name, amount);
            amount = had - inv.CountItems(name, -1, true);
            if (amount <= 0)
            {
                ReleasePickup();
                return;
            }
            zdo.Set(CarryKey, prefab);
            zdo.Set(CarryStackKey, amount);
            // The destination and source are stored in the ZDO, so delivery and any return survive
            // a reload.
            RememberCarryDest(dst);
            RememberCarrySource(src);
            ReleasePickup();
            ResetStuck();
            _deliverReady = false;
            _nextDeliverTry = 0f;
            SetState(L.F("carries {0} x{1}", "несёт {0} x{1}", prefab, amount));
            ZenvidexPlugin.Log.LogInfo(
                L.F("[chain] {0}: pair {1}: took {2} x{3} from the chest", "[цепочка] {0}: пара {1}: взял из сундука {2} x{3}", Tag, _pairIdx + 1, prefab, amount));
        }

        /// <summary>
        /// дошёл до предмета на земле: забирает его и такие же рядом
        /// </summary>
        private void TargetTick(float dt, ZDO zdo)
        {
            // Walks to the reserved ground item. After 20 s, or 3 stuck checks, it ignores the
            // item for 60 s and searches again after 0.5 s.
            _stateTimer += dt;
            ZNetView zn = _target.GetComponent<ZNetView>();
            if (zn == null || !zn.IsValid())
            {
                ReleasePickup();
                return;
            }

            if (_stateTimer > 20f || _stuckCount >= 3)
            {
                ZenvidexPlugin.Log.LogWarning(
                    L.F("{0} {1}: cannot reach {2}, skips it for 60 s", "{0} {1}: не может дойти до {2}, пропускает его на 60 с", Noun, Tag, PrefabName(_target.gameObject)));
                _ignore[_target] = Time.time + 60f;
                ReleasePickup();
                _nextCheck = Time.time + 0.5f;
                return;
            }
            if (!Go(dt, _target.transform.position, 1.5f))
            {
                return;
            }

            string prefab = PrefabName(_target.gameObject);
            int stack = _target.m_itemData.m_stack;
            // Same-type items nearby are merged into the load, up to one stack.
            stack += AbsorbNearby(_target, prefab, stack);

            // Ownership of the item is claimed so the destroy below takes effect.
            zn.ClaimOwnership();
            zdo.Set(CarryKey, prefab);
            zdo.Set(CarryStackKey, stack);
            // The destination comes from the current pair. For a zone, the nearest object with
            // room is chosen now, without counting loads already on the way.
            ChainCell dst = GetChain()[_pairs[_pairIdx] + 1];
            if (dst.IsArea)
            {
                // в зоне выбираем ближайший приёмник, где есть место
                if (PickDest(dst, transform.position, prefab, stack, false, default(ChainCell), out ChainCell best, out _))
                {
                    dst = best;
                }
            }
            RememberCarryDest(dst);
            RememberCarrySource(_curSrc);
            ZNetScene.instance.Destroy(_target.gameObject);
            ReleasePickup();
            ResetStuck();
            _deliverReady = false;
            _nextDeliverTry = 0f;
            SetState(L.F("carries {0} x{1}", "несёт {0} x{1}", prefab, stack));
            ZenvidexPlugin.Log.LogInfo(
                L.F("[chain] {0}: pair {1}: picked up {2} x{3} from the ground", "[цепочка] {0}: пара {1}: подобрал с земли {2} x{3}", Tag, _pairIdx + 1, prefab, stack));
        }

        /// <summary>
        /// Walks to the reserved bush and picks it with this creature as the interacting character.
        /// The yield falls to the ground, and the next search collects it. The bush is ignored for
        /// 15 s so it is not walked to again before it updates.
        /// </summary>
        private void BushTick(float dt)
        {
            if (_bush == null || !CanPick(_bush))
            {
                ReleasePickup();
                _nextCheck = Time.time + 0.5f;
                return;
            }
            _stateTimer += dt;
            if (_stateTimer > 20f || _stuckCount >= 3)
            {
                ZenvidexPlugin.Log.LogWarning(
                    L.F("{0} {1}: cannot reach the bush {2}, skips it for 60 s", "{0} {1}: не может дойти до куста {2}, пропускает его на 60 с", Noun, Tag, PrefabName(_bush.gameObject)));
                _ignoreBush[_bush] = Time.time + 60f;
                ReleasePickup();
                _nextCheck = Time.time + 0.5f;
                return;
            }
            if (!Go(dt, _bush.transform.position, 1.8f))
            {
                return;
            }

            _ai.StopMoving();
            string prefab = PrefabName(_bush.gameObject);
            // этот куст какое-то время не трогаем, пока он не обновился
            _ignoreBush[_bush] = Time.time + 15f;
            try
            {
                if (_humanoid != null)
                {
                    _bush.Interact(_humanoid, false, false);
                }
                if (ZenvidexPlugin.Verbose.Value)
                {
                    ZenvidexPlugin.Log.LogInfo(
                        L.F("{0} {1}: picks the bush {2}", "{0} {1}: собирает куст {2}", Noun, Tag, prefab));
                }
            }
            catch (Exception e)
            {
                ZenvidexPlugin.Log.LogWarning(
                    L.F("{0} {1}: could not pick {2}: {3}", "{0} {1}: не удалось собрать {2}: {3}", Noun, Tag, prefab, e.Message));
                // A failed pick ignores the bush for a full minute instead of the usual 15 s.
                _ignoreBush[_bush] = Time.time + 60f;
            }
            ReleasePickup();
            ResetStuck();
            // The search resumes 1 s later, which leaves time for the picked items to appear.
            _nextCheck = Time.time + 1f;
            SetState(L.T("looks for items", "ищет предметы"));
        }

        /// <summary>
        /// Same kind and same non-empty Id, or positions within 0.1 m (squared distance under
        /// 0.01), so cells without an Id still match by place.
        /// </summary>
        private static bool SameObject(ChainCell a, ChainCell b)
        {
            if (a.Kind != b.Kind)
            {
                return false;
            }
            if (!string.IsNullOrEmpty(a.Id) && a.Id == b.Id)
            {
                return true;
            }
            return (a.Pos - b.Pos).sqrMagnitude < 0.01f;
        }

        /// <summary>
        /// запомнить приёмник груза (и в ZDO)
        /// </summary>
        private void RememberCarryDest(ChainCell d)
        {
            // Also sets _carryPairOk, so DeliverTick stops searching for a pair for this load
            // until the chain changes or a return starts.
            _carryDest = d;
            _hasCarryDest = true;
            _carryPairOk = true;
            if (_nview != null && _nview.IsValid())
            {
                _nview.GetZDO().Set(CarryDestKey, MoonassChain.Format(new List<ChainCell> { d }));
            }
        }

        /// <summary>
        /// найти пару, в приёмник которой нести то, что уже в руках
        /// </summary>
        private bool ResolveCarryPair(List<ChainCell> chain, string carry, int stack)
        {
            // Chooses the pair that the carried load goes to. First, a pair whose destination
            // covers the remembered destination. Otherwise the first pair whose destination can
            // take the load now. Returns false when none fits.
            int best = -1;
            // приёмник, сохранённый в ZDO
            if (!_hasCarryDest && CarryDest(_nview.GetZDO(), out ChainCell saved))
            {
                _carryDest = saved;
                _hasCarryDest = true;
            }
            // сначала пара с запомненным приёмником
            if (_hasCarryDest)
            {
                for (int p = 0; p < _pairs.Count && best < 0; p++)
                {
                    if (Covers(chain[_pairs[p] + 1], _carryDest))
                    {
                        best = p;
                    }
                }
            }
            // иначе любая, чей приёмник примет груз
            for (int p = 0; p < _pairs.Count && best < 0; p++)
            {
                if (DestCapacity(chain[_pairs[p] + 1], carry, stack, false) > 0)
                {
                    best = p;
                }
            }
            if (best < 0)
            {
                return false;
            }
            _pairIdx = best;
            ChainCell dest = chain[_pairs[best] + 1];
            // A remembered single object inside a zone destination is kept, so the load goes to
            // the object chosen earlier, not the zone as a whole.
            if (dest.IsArea && _hasCarryDest && !_carryDest.IsArea && Covers(dest, _carryDest))
            {
                RememberCarryDest(_carryDest);
            }
            else
            {
                RememberCarryDest(dest);
            }
            _deliverChest = null;
            _deliverSmelter = null;
            _deliverReady = false;
            ZenvidexPlugin.Log.LogInfo(
                L.F("[chain] {0}: will take the cargo {1} x{2} to the destination of pair {3}", "[цепочка] {0}: груз {1} x{2} отнесёт в приёмник пары {3}", Tag, carry, stack, best + 1));
            return true;
        }

        /// <summary>
        /// несёт груз в приёмник и сдаёт его; если приёмник долго не принимает — возвращает груз
        /// </summary>
        private void DeliverTick(float dt, ZDO zdo, string carry)
        {
            // Delivery step for chests and stations, with fields handed to DeliverField. It finds
            // the pair, picks a destination in a zone, waits for room (returning the load after 15
            // s), walks there and puts in what fits. It finishes the load or keeps the rest.
            int stack = zdo.GetInt(CarryStackKey, 1);
            // A prefab the scene no longer knows cannot be turned into items, so the load is
            // discarded by clearing its prefab.
            if (MakeCarryData(carry, 1) == null)
            {
                zdo.Set(CarryKey, "");
                return;
            }
            List<ChainCell> chain = GetChain();

            if (!_deliverReady)
            {
                // The wait timer runs only until the destination has shown room, so a long walk
                // does not count as waiting.
                _cargoWait += dt;
                if (_cargoWait > CargoWaitLimit)
                {
                    StartReturn(zdo, carry, L.T("the destination does not accept the cargo", "приёмник не принимает груз"));
                    return;
                }
            }

            // Pair resolution is retried at most every 3 s while nothing fits.
            if (!_carryPairOk && Time.time >= _nextDeliverTry && !ResolveCarryPair(chain, carry, stack))
            {
                _nextDeliverTry = Time.time + 3f;
                _ai.StopMoving();
                SetState(L.T("waits: no destination in the chain for ", "ждёт: в цепочке нет приёмника для ") + carry);
                if (Time.time > _noDestWarnAt)
                {
                    _noDestWarnAt = Time.time + 30f;
                    ZenvidexPlugin.Log.LogWarning(
                        L.F("[chain] {0}: holding {1} x{2}, but no destination of the chain accepts it right now", "[цепочка] {0}: в руках {1} x{2}, но ни один приёмник цепочки его сейчас не принимает", Tag, carry, stack));
                }
                return;
            }
            ChainCell c = chain[_pairs[_pairIdx] + 1];

            if (c.Kind == CellKind.Field)
            {
                DeliverField(dt, zdo, carry, stack, c);
                return;
            }

            if (c.IsArea)
            {
                ChainCell zone = c;
                // A zone destination first tries the remembered single object. If that cannot take
                // the load, the nearest object in the zone that can is remembered instead and the
                // cached containers are dropped.
                if (_hasCarryDest && !_carryDest.IsArea && Covers(zone, _carryDest))
                {
                    c = _carryDest;
                }
                // запомненный приёмник зоны не примет: выбираем в зоне другой
                if (!_deliverReady && Time.time >= _nextDeliverTry
                    && (c.IsArea || DestCapacityOne(c, carry, stack, false) <= 0)
                    && PickDest(zone, transform.position, carry, stack, false, default(ChainCell),
                        out ChainCell best, out _))
                {
                    c = best;
                    RememberCarryDest(best);
                    _deliverChest = null;
                    _deliverSmelter = null;
                }
            }

            if (Time.time < _nextDeliverTry)
            {
                _ai.StopMoving();
                return;
            }

            if (!_deliverReady)
            {
                // Capacity is checked without loads already on the way. This creature's own load
                // is one of them, and counting it would hide room reserved for it.
                if (DestCapacity(c, carry, stack, false) <= 0)
                {
                    _nextDeliverTry = Time.time + 3f;
                    _ai.StopMoving();
                    SetState(L.T("waits: the destination is not ready (condition or no room)", "ждёт: приёмник не готов (условие или нет места)"));
                    if (Time.time > _fullWarnAt)
                    {
                        _fullWarnAt = Time.time + 30f;
                        ZenvidexPlugin.Log.LogWarning(
                            L.F("{0} {1}: the destination is not ready to accept {2} x{3}", "{0} {1}: приёмник не готов принять {2} x{3}", Noun, Tag, carry, stack));
                    }
                    return;
                }
                _deliverReady = true;
                _cargoWait = 0f;
                ResetStuck();
            }

            Vector3 target;
            if (c.Kind == CellKind.Chest)
            {
                if (_deliverChest == null)
                {
                    _deliverChest = FindChest(c);
                }
                if (_deliverChest == null)
                {
                    _nextDeliverTry = Time.time + 3f;
                    _ai.StopMoving();
                    SetState(L.T("waits: the destination chest was not found", "ждёт: сундук-приёмник не найден"));
                    return;
                }
                target = _deliverChest.transform.position;
            }
            else
            {
                if (_deliverSmelter == null)
                {
                    _deliverSmelter = FindSmelter(c);
                }
                if (_deliverSmelter == null)
                {
                    _nextDeliverTry = Time.time + 3f;
                    _ai.StopMoving();
                    SetState(L.T("waits: the destination station was not found", "ждёт: станок-приёмник не найден"));
                    return;
                }
                target = _deliverSmelter.transform.position;
            }

            float dist = Vector3.Distance(transform.position, target);
            // Arrival radius is 2 m for chests and 2.5 m for stations. Stalling at least twice
            // within 4.5 m counts as arrival. Four stalls farther out send the load back.
            if (!Go(dt, target, c.Kind == CellKind.Chest ? 2f : 2.5f))
            {
                if (_stuckCount < 2 || dist >= 4.5f)
                {
                    if (_stuckCount >= 4)
                    {
                        StartReturn(zdo, carry, L.T("cannot reach the destination", "не может дойти до приёмника"));
                        return;
                    }
                    SetState(_stuckCount > 0
                        ? L.T("goes around an obstacle", "обходит препятствие")
                        : L.F("carries {0} x{1}", "несёт {0} x{1}", carry, stack));
                    return;
                }
            }
            _ai.StopMoving();

            int amount;
            int left;
            if (c.Kind == CellKind.Chest)
            {
                if (_deliverChest.IsInUse())
                {
                    SetState(L.T("waits: the chest is open", "ждёт: сундук открыт"));
                    return;
                }
                // Puts in only what fits now. The rest stays in hand with the destination marked
                // not ready.
                amount = Mathf.Min(stack, DestCapacity(c, carry, stack, false));
                ItemDrop.ItemData data = amount > 0 ? MakeCarryData(carry, amount) : null;
                Inventory inv = _deliverChest.GetInventory();
                if (data == null || inv == null || !inv.CanAddItem(data))
                {
                    _deliverReady = false;
                    _nextDeliverTry = Time.time + 3f;
                    SetState(L.T("waits: no room in the chest", "ждёт: в сундуке нет места"));
                    return;
                }
                ZNetView dzn = _deliverChest.GetComponent<ZNetView>();
                if (dzn != null)
                {
                    // The chest's ownership is claimed so the added items persist.
                    dzn.ClaimOwnership();
                }
                inv.AddItem(data);
            }
            else
            {
                // Stations report how much they really took. 0 means wait 5 s and try again.
                amount = SmelterAdd(_deliverSmelter, carry, stack);
                if (amount <= 0)
                {
                    _deliverReady = false;
                    _nextDeliverTry = Time.time + 5f;
                    SetState(L.T("waits: the station does not accept the item", "ждёт: станок не принимает предмет"));
                    ZenvidexPlugin.Log.LogWarning(
                        L.F("{0} {1}: the station did not accept {2} (no room, the item does not fit, or the RPC name {3}/{4} did not work)", "{0} {1}: станок не принял {2} (нет места, предмет не подходит или имя RPC {3}/{4} не сработало)", Noun, Tag, carry, OreRpc, FuelRpc));
                    return;
                }
            }
            left = stack - amount;
            ZenvidexPlugin.Log.LogInfo(
                L.F("[chain] {0}: pair {1}: put {2} x{3} into the {4} ({5} left in hand)", "[цепочка] {0}: пара {1}: положил {2} x{3} в {4} (осталось в руках {5})", Tag, _pairIdx + 1, carry, amount, c.Kind == CellKind.Chest ? L.T("chest", "сундук") : L.T("station", "станок"), left));

            if (left <= 0)
            {
                zdo.Set(CarryKey, "");
                zdo.Set(CarryStackKey, 0);
                // ClearCarry also empties the stored destination and source, so a finished load
                // leaves no return target behind.
                ClearCarry(zdo);
                _deliverChest = null;
                _deliverSmelter = null;
                _deliverReady = false;
                ResetStuck();
                // The next pair in round-robin order gets the next search, and the search is set
                // 0.3 s ahead.
                _pairIdx = (_pairIdx + 1) % Mathf.Max(1, _pairs.Count);
                _nextCheck = Time.time + 0.3f;
                _idle = false;
                SetState(L.T("looks for items", "ищет предметы"));
            }
            else
            {
                // A partial delivery keeps the rest in hand and tries again in 3 s, still counting
                // toward the 15 s wait limit.
                zdo.Set(CarryStackKey, left);
                _deliverReady = false;
                _nextDeliverTry = Time.time + 3f;
                SetState(L.F("carries {0} x{1}, waits for room", "несёт {0} x{1}, ждёт место", carry, left));
            }
        }

        /// <summary>
        /// какой префаб сажать: растение, у которого Piece требует ровно одну штуку этого предмета
        /// </summary>
        internal static GameObject PlantPrefabFor(string item)
        {
            // Builds a map once per scene: each plant prefab whose Piece costs exactly one unit of
            // exactly one item, keyed by that item. The first plant found wins for a given seed.
            if (string.IsNullOrEmpty(item) || ZNetScene.instance == null)
            {
                return null;
            }
            if (_seedPlants == null || _seedScene != ZNetScene.instance)
            {
                _seedScene = ZNetScene.instance;
                _seedPlants = new Dictionary<string, GameObject>();
                foreach (GameObject go in ZNetScene.instance.m_prefabs)
                {
                    if (go == null || go.GetComponent<Plant>() == null)
                    {
                        continue;
                    }
                    Piece pc = go.GetComponent<Piece>();
                    if (pc == null || pc.m_resources == null || pc.m_resources.Length != 1
                        || pc.m_resources[0] == null || pc.m_resources[0].m_resItem == null
                        || pc.m_resources[0].m_amount != 1)
                    {
                        continue;
                    }
                    string seedItem = pc.m_resources[0].m_resItem.gameObject.name;
                    if (!_seedPlants.ContainsKey(seedItem))
                    {
                        _seedPlants[seedItem] = go;
                    }
                }
                ZenvidexPlugin.Log.LogInfo(
                    L.F("[chain] seeds with a sapling (can be planted in a field): {0}: {1}", "[цепочка] семена с саженцем (можно сажать в поле): {0}: {1}", _seedPlants.Count,
                        string.Join(", ", _seedPlants.Select(kv => kv.Key + ">" + kv.Value.name).ToArray())));
            }
            return _seedPlants.TryGetValue(item, out GameObject plant) ? plant : null;
        }

        /// <summary>
        /// какие семена вообще можно сажать
        /// </summary>
        internal static List<string> AllSeeds()
        {
            // Calling with a dummy name builds the seed map. The key list is then read directly.
            PlantPrefabFor("-");
            return _seedPlants != null ? _seedPlants.Keys.ToList() : new List<string>();
        }

        /// <summary>
        /// сколько места вокруг нужно растению
        /// </summary>
        private static float GrowRadius(GameObject plantGo)
        {
            // The plant's grow radius, or 0.5 without a Plant component, never below 0.3.
            Plant plant = plantGo.GetComponent<Plant>();
            return Mathf.Max(0.3f, plant != null ? plant.m_growRadius : 0.5f);
        }

        /// <summary>
        /// рядом нет других растений и кустов, а над точкой нет твёрдых препятствий
        /// </summary>
        private static bool SpotClear(Vector3 p, float growRadius)
        {
            // The first check, just above the ground, looks for existing plants or pickables
            // within the grow radius. The second looks for solid geometry 0.6 m above the spot.
            foreach (Collider c in Physics.OverlapSphere(p + Vector3.up * 0.15f, growRadius, -1,
                         QueryTriggerInteraction.Collide))
            {
                if (c.GetComponentInParent<Plant>() != null || c.GetComponentInParent<Pickable>() != null)
                {
                    return false;
                }
            }
            return !Physics.CheckSphere(p + Vector3.up * 0.6f, 0.3f, SolidMask, QueryTriggerInteraction.Ignore);
        }

        /// <summary>
        /// обход поля сеткой с шагом по размеру растения: свободные, занятые и незагруженные клетки
        /// </summary>
        private static FieldScan ScanField(ChainCell d, string seed, GameObject plantGo)
        {
            // Walks a grid of spots over the field and sorts them into free, blocked and unloaded.
            // Results are cached per field and seed for 3 s, so several workers share one scan.
            string key = string.Format(CultureInfo.InvariantCulture, "{0:0.#}:{1:0.#}:{2:0.#}:{3:0.#}:{4}:{5}", d.Pos.x,
                d.Pos.y, d.Pos.z, d.Radius, seed, d.Square ? "q" : "c");
            if (FieldCache.TryGetValue(key, out FieldScan cached) && Time.time - cached.At < 3f)
            {
                return cached;
            }
            if (FieldCache.Count > 32)
            {
                FieldCache.Clear();
            }
            FieldScan scan = new FieldScan { At = Time.time };
            // The entry is stored before the walk finishes, so a scan cut short by the probe limit
            // is cached as well.
            FieldCache[key] = scan;

            Piece pc = plantGo.GetComponent<Piece>();
            float growR = GrowRadius(plantGo);
            // Grid spacing is the plant's diameter, at least 0.6 m. Example: grow radius 0.5,
            // field radius 10 gives a step of 1 m and a 21×21 grid trimmed to the circle.
            scan.Step = Mathf.Max(0.6f, growR * 2f);
            // Without a Piece, or when the piece demands it, only cultivated ground is planted.
            bool needsCulti = pc == null || pc.m_cultivatedGroundOnly;

            float limit = Mathf.Min(d.Radius, FieldMaxRadius);
            int steps = Mathf.CeilToInt(limit / scan.Step);
            int probes = 0;
            for (int ix = -steps; ix <= steps; ix++)
            {
                for (int iz = -steps; iz <= steps; iz++)
                {
                    float dx = ix * scan.Step;
                    float dz = iz * scan.Step;
                    if (d.Square ? Mathf.Abs(dx) > limit || Mathf.Abs(dz) > limit : dx * dx + dz * dz > limit * limit)
                    {
                        continue;
                    }
                    if (++probes > FieldMaxSpots)
                    {
                        scan.Cut = true;
                        return scan;
                    }
                    Vector3 pos = new Vector3(d.Pos.x + dx, d.Pos.y, d.Pos.z + dz);
                    Heightmap hm = Heightmap.FindHeightmap(pos);
                    float h = 0f;
                    // Unloaded terrain is counted separately, so messages can tell "not loaded"
                    // apart from "not cultivated".
                    if (hm == null || !Heightmap.GetHeight(pos, out h))
                    {
                        scan.Unloaded++;
                        continue;
                    }
                    if (h < WaterLevel + 0.2f)
                    {
                        continue; // под водой не сажаем
                    }
                    // Spots are placed on the terrain surface so the clearance tests measure from
                    // the ground.
                    pos.y = h;
                    if (needsCulti && !hm.IsCultivated(pos))
                    {
                        continue;
                    }
                    scan.Cultivated++;
                    if (!SpotClear(pos, growR))
                    {
                        scan.Blocked++;
                    }
                    else
                    {
                        scan.Free.Add(pos);
                    }
                }
            }
            return scan;
        }

        /// <summary>
        /// почему в поле нельзя посадить: для сообщений
        /// </summary>
        private static string FieldReason(ChainCell d, string seed)
        {
            // Explains why a seed cannot be planted in this field, based on the same cached scan
            // DestCapacityOne uses.
            GameObject plantGo = PlantPrefabFor(seed);
            if (plantGo == null)
            {
                return L.F("{0} has no sapling, it cannot be planted", "у {0} нет саженца, его нельзя посадить", seed);
            }
            FieldScan scan = ScanField(d, seed, plantGo);
            string cut = scan.Cut ? L.T(" (the zone is large: only part of it is used)", " (зона большая: используется только её часть)") : "";
            if (scan.Free.Count > 0)
            {
                return L.F("free spots: {0}", "свободных мест: {0}", scan.Free.Count) + cut;
            }
            if (scan.Cultivated == 0)
            {
                return L.T("no cultivated ground in the zone (cultivate it with a cultivator or a hoe, or move the zone)", "в зоне нет окультуренной земли (обработайте её культиватором или мотыгой либо сдвиньте зону)")
                       + (scan.Unloaded > 0 ? L.F("; ground not loaded at {0} spots", "; земля не загружена в {0} местах", scan.Unloaded) : "") + cut;
            }
            return L.F("all {0} cultivated spots are taken (planted, or a building is in the way)", "все окультуренные места заняты ({0}): посажено или мешают постройки", scan.Cultivated) + cut;
        }

        private static string FieldWhyAny(ChainCell d)
        {
            // Generic field hint for zone pairs, where no single seed is known.
            return L.T(" Field: it needs cultivated ground inside the zone and seeds that have a sapling. ", " Поле: нужна окультуренная земля в зоне и семена, у которых есть саженец. ");
        }

        private static string FieldWhyNoTake(ChainCell s, Container ch, ChainCell d)
        {
            // A source with a condition is explained the same way as any chest take.
            if (s.Cond != CellCond.None && !string.IsNullOrEmpty(s.Item))
            {
                return WhyNoTake(s, ch);
            }
            Inventory inv = ch.GetInventory();
            string example = null;
            if (inv != null)
            {
                // Finds the first stackable, allowed item in the chest that has a plant, to
                // explain the field's state for a real seed.
                foreach (ItemDrop.ItemData it in inv.GetAllItems())
                {
                    if (it.m_dropPrefab == null || it.m_shared.m_maxStackSize <= 1)
                    {
                        continue;
                    }
                    string name = it.m_dropPrefab.name;
                    if (!s.Allows(name) || PlantPrefabFor(name) == null)
                    {
                        continue;
                    }
                    example = name;
                    break;
                }
            }
            if (example == null)
            {
                return L.T("the chest has no seeds with a sapling that the field could take. ", "в сундуке нет семян с саженцем, которые поле могло бы принять. ");
            }
            return L.F("seed {0}: {1}. ", "семена {0}: {1}. ", example, FieldReason(d, example));
        }

        private static bool NearAny(Vector3 p, IEnumerable<Vector3> others, float dist)
        {
            // Compares squared distances, avoiding square roots.
            float d2 = dist * dist;
            foreach (Vector3 o in others)
            {
                if ((o - p).sqrMagnitude < d2)
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// ближайшая свободная клетка поля, не занятая другими и не отмеченная как недоступная
        /// </summary>
        private bool PickPlantPoint(ChainCell d, string seed, GameObject plantGo, out Vector3 point)
        {
            // Picks the free spot nearest the creature that is not near another worker's claim
            // (0.9 step), a fresh planting (0.45 step) or a recently failed spot (0.5 m). It is
            // re-checked for clearance because the cached scan may be up to 3 s old.
            point = Vector3.zero;
            FieldScan scan = ScanField(d, seed, plantGo);
            if (scan.Free.Count == 0)
            {
                return false;
            }
            float growR = GrowRadius(plantGo);
            float near = scan.Step * 0.9f;
            // Expired entries are pruned from both lists before they are used.
            RecentPlants.RemoveAll(x => Time.time > x.Value);
            _badSpots.RemoveAll(x => Time.time > x.Value);
            List<Vector3> taken = PlantClaims.Where(kv => kv.Key != this && kv.Key != null).Select(kv => kv.Value).ToList();
            List<Vector3> fresh = RecentPlants.Select(x => x.Key).ToList();
            List<Vector3> bad = _badSpots.Select(x => x.Key).ToList();
            Vector3 from = transform.position;
            foreach (Vector3 cand in scan.Free.OrderBy(x => (x - from).sqrMagnitude))
            {
                if (NearAny(cand, taken, near) || NearAny(cand, fresh, near * 0.5f))
                {
                    continue;
                }
                if (NearAny(cand, bad, 0.5f))
                {
                    continue; // до этой клетки недавно не смог дойти
                }
                if (!SpotClear(cand, growR))
                {
                    continue;
                }
                point = cand;
                return true;
            }
            return false;
        }

        private void ReleasePlantPoint()
        {
            // Dropping the claim lets other workers choose this spot again.
            _hasPlantPoint = false;
            PlantClaims.Remove(this);
        }

        private static void PlantAt(GameObject plantGo, Vector3 pos)
        {
            // Random yaw so the plants do not all face one way.
            Quaternion rot = Quaternion.Euler(0f, UnityEngine.Random.Range(0f, 360f), 0f);
            // The plant prefab is instantiated directly, without a build action or a seed from any
            // inventory.
            GameObject made = UnityEngine.Object.Instantiate(plantGo, pos, rot);
            Piece pc = made.GetComponent<Piece>();
            if (pc != null && pc.m_placeEffect != null)
            {
                pc.m_placeEffect.Create(pos, rot, made.transform);
            }
            // The spot is remembered for 10 s because the new plant may not show up in overlap
            // queries straight away.
            RecentPlants.Add(new KeyValuePair<Vector3, float>(pos, Time.time + 10f));
        }

        private void FlushPlanted(string seed, int left)
        {
            // Writes one log line for the batch of seeds planted since the last flush, then resets
            // the count.
            if (_plantedNow <= 0)
            {
                return;
            }
            ZenvidexPlugin.Log.LogInfo(
                L.F("[chain] {0}: pair {1}: planted {2} x{3} ({4} left in hand)", "[цепочка] {0}: пара {1}: посадил {2} x{3} (осталось в руках {4})", Tag, _pairIdx + 1, seed, _plantedNow, left));
            _plantedNow = 0;
        }

        /// <summary>
        /// доставка в поле: выбрать клетку, дойти и посадить по одному семени
        /// </summary>
        private void DeliverField(float dt, ZDO zdo, string carry, int stack, ChainCell d)
        {
            // Plants one seed per visit. Each time it claims a spot, walks to it, re-checks it is
            // clear, plants, and keeps the rest of the stack for the next spot. A seed with no
            // plant goes back through StartReturn.
            GameObject plantGo = PlantPrefabFor(carry);
            if (plantGo == null)
            {
                StartReturn(zdo, carry, L.T("this item cannot be planted", "это нельзя посадить"));
                return;
            }
            if (Time.time < _nextDeliverTry)
            {
                _ai.StopMoving();
                return;
            }
            if (!_hasPlantPoint)
            {
                if (!PickPlantPoint(d, carry, plantGo, out Vector3 point))
                {
                    // With no spot left the batch is logged, and the load waits 3 s. The 15 s wait
                    // limit runs, because _deliverReady is false.
                    FlushPlanted(carry, stack); // в поле больше нет места
                    _deliverReady = false;
                    _nextDeliverTry = Time.time + 3f;
                    _ai.StopMoving();
                    SetState(L.T("waits: no free spot in the field", "ждёт: в поле нет свободного места"));
                    if (Time.time > _fullWarnAt)
                    {
                        _fullWarnAt = Time.time + 30f;
                        ZenvidexPlugin.Log.LogWarning(
                            L.F("{0} {1}: cannot plant {2} x{3}: {4}", "{0} {1}: не может посадить {2} x{3}: {4}", Noun, Tag, carry, stack, FieldReason(d, carry)));
                    }
                    return;
                }
                _plantPoint = point;
                _hasPlantPoint = true;
                PlantClaims[this] = point;
                // A claimed spot counts as a ready destination, so the wait timer stops while
                // walking.
                _deliverReady = true;
                _cargoWait = 0f;
                ResetStuck();
            }
            _stateTimer += dt;
            SetState(L.F("carries {0} x{1} to plant", "несёт {0} x{1} сажать", carry, stack));

            float dist = Vector3.Distance(transform.position, _plantPoint);
            // It must get within 1 m. After 4 stalls or 30 s the spot is marked bad for 60 s and a
            // new one is chosen next tick.
            if (!Go(dt, _plantPoint, 1f))
            {
                if (_stuckCount < 2 || dist >= 3f)
                {
                    if (_stuckCount >= 4 || _stateTimer > 30f)
                    {
                        _badSpots.Add(new KeyValuePair<Vector3, float>(_plantPoint, Time.time + 60f));
                        ZenvidexPlugin.Log.LogWarning(
                            L.F("{0} {1}: cannot reach the spot for {2}, skips it for 60 s", "{0} {1}: не может дойти до места для {2}, пропускает его на 60 с", Noun, Tag, carry));
                        ReleasePlantPoint();
                        ResetStuck();
                    }
                    return;
                }
            }
            _ai.StopMoving();

            // пока шёл, клетку могли занять
            if (!SpotClear(_plantPoint, GrowRadius(plantGo)))
            {
                ReleasePlantPoint();
                // The spot was taken during the walk, so another is tried after 0.2 s.
                _nextDeliverTry = Time.time + 0.2f;
                return;
            }
            PlantAt(plantGo, _plantPoint);
            _plantedNow++;
            ReleasePlantPoint();
            ResetStuck();

            int left = stack - 1;
            if (ZenvidexPlugin.Verbose.Value)
            {
                ZenvidexPlugin.Log.LogInfo(L.F("{0} {1}: planted {2}", "{0} {1}: посадил {2}", Noun, Tag, carry));
            }
            if (left > 0)
            {
                zdo.Set(CarryStackKey, left);
                // There is a short pause of 0.4 s between seeds.
                _nextDeliverTry = Time.time + 0.4f;
                return;
            }
            FlushPlanted(carry, 0);
            ClearCarry(zdo);
            _deliverChest = null;
            _deliverSmelter = null;
            _deliverReady = false;
            _pairIdx = (_pairIdx + 1) % Mathf.Max(1, _pairs.Count);
            _nextCheck = Time.time + 0.3f;
            _idle = false;
            SetState(L.T("looks for items", "ищет предметы"));
        }

        private void RememberCarrySource(ChainCell s)
        {
            // Taking a new load restarts the undelivered-load timer.
            _cargoWait = 0f;
            if (_nview != null && _nview.IsValid())
            {
                // The source cell is stored in the ZDO so StartReturn can find the origin chest
                // after a reload.
                _nview.GetZDO().Set(CarrySrcKey, MoonassChain.Format(new List<ChainCell> { s }));
            }
        }

        private void ClearCarry(ZDO zdo)
        {
            // Clears every carry key and the local destination flag together. Callers use this
            // when the load is gone for good.
            zdo.Set(CarryKey, "");
            zdo.Set(CarryStackKey, 0);
            zdo.Set(CarryDestKey, "");
            zdo.Set(CarrySrcKey, "");
            _hasCarryDest = false;
            _cargoWait = 0f;
        }

        /// <summary>
        /// есть ли этот источник ещё в цепочке
        /// </summary>
        private bool SourceInChain(ChainCell s)
        {
            // Checks whether any pair's source is or contains the cell. A source removed from the
            // chain is not returned to.
            foreach (int i in _pairs)
            {
                if (i < _chain.Count && Covers(_chain[i], s))
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// груз некуда деть: вернуть в сундук-источник, а если нельзя — отнести в дом
        /// </summary>
        private void StartReturn(ZDO zdo, string carry, string why, bool say = true)
        {
            // Chooses where an undeliverable load goes. It goes back to the source chest when the
            // source was a chest still in the chain and that chest can take the whole load now,
            // and to the house otherwise. All delivery state is dropped first.
            if (say)
            {
                Say(MoonassPhrase.NoPlace);
            }
            int stack = zdo.GetInt(CarryStackKey, 1);
            _cargoWait = 0f;
            _deliverChest = null;
            _deliverSmelter = null;
            _deliverReady = false;
            _returnChest = null;
            _hasCarryDest = false;
            _carryPairOk = false;
            ReleasePlantPoint();
            // The stored destination is cleared so Incoming stops counting this load toward its
            // old destination.
            zdo.Set(CarryDestKey, "");
            ResetStuck();

            List<ChainCell> src = MoonassChain.Parse(zdo.GetString(CarrySrcKey, ""));
            if (src.Count > 0 && src[0].Kind == CellKind.Chest && SourceInChain(src[0]))
            {
                Container ch = FindChest(src[0]);
                ItemDrop.ItemData cargo = MakeCarryData(carry, stack);
                Inventory inv = ch != null && IsUsableChest(ch, true) ? ch.GetInventory() : null;
                if (inv != null && cargo != null && inv.CanAddItem(cargo))
                {
                    _returnChest = ch;
                    _returnSrc = src[0];
                    _return = ReturnMode.Source;
                    ZenvidexPlugin.Log.LogInfo(
                        L.F("[chain] {0}: {1}, returns {2} x{3} to the source chest", "[цепочка] {0}: {1}, возвращает {2} x{3} в сундук-источник", Tag, why, carry, stack));
                    return;
                }
            }
            _return = ReturnMode.House;
            ZenvidexPlugin.Log.LogInfo(
                L.F("[chain] {0}: {1}, carries {2} x{3} to the house (lost-and-found store)", "[цепочка] {0}: {1}, несёт {2} x{3} в дом (склад потерянного)", Tag, why, carry, stack));
        }

        /// <summary>
        /// возврат груза: в сундук-источник или в дом; если ничего не вышло — на землю
        /// </summary>
        private void ReturnTick(float dt, ZDO zdo, string carry)
        {
            // Walks the load to its target. If the source chest cannot be reached within 30 s or 4
            // stalls, or has no room, the load goes to the house. If the house cannot be reached
            // within 60 s or 4 stalls, is missing, or is full, the load is dropped on the ground.
            int stack = zdo.GetInt(CarryStackKey, 1);
            ItemDrop.ItemData cargo = MakeCarryData(carry, stack);
            // An unknown prefab cannot be rebuilt, so the load is discarded.
            if (cargo == null)
            {
                ClearCarry(zdo);
                _return = ReturnMode.None;
                return;
            }
            _stateTimer += dt;

            if (_return == ReturnMode.Source)
            {
                Container ch = _returnChest;
                ZNetView zn = ch != null ? ch.GetComponent<ZNetView>() : null;
                if (ch == null || zn == null || !zn.IsValid() || _stateTimer > 30f || _stuckCount >= 4)
                {
                    ToHouse(carry, stack, L.T("cannot reach the source chest", "до сундука-источника не дойти"));
                    return;
                }
                SetState(L.F("returns {0} x{1} to the source", "возвращает {0} x{1} в источник", carry, stack));
                float dist = Vector3.Distance(transform.position, ch.transform.position);
                if (!Go(dt, ch.transform.position, 2f))
                {
                    if (_stuckCount < 2 || dist >= 4.5f)
                    {
                        return;
                    }
                }
                _ai.StopMoving();
                if (ch.IsInUse())
                {
                    SetState(L.T("waits: the chest is open", "ждёт: сундук открыт"));
                    // A chest open by a player pauses the timer, so waiting for it does not count
                    // as failing to reach it.
                    _stateTimer = 0f;
                    return;
                }
                Inventory inv = ch.GetInventory();
                if (inv == null || !inv.CanAddItem(cargo))
                {
                    ToHouse(carry, stack, L.T("no room in the source chest", "в сундуке-источнике нет места"));
                    return;
                }
                zn.ClaimOwnership();
                inv.AddItem(cargo);
                ZenvidexPlugin.Log.LogInfo(
                    L.F("[chain] {0}: returned {1} x{2} to the source chest", "[цепочка] {0}: вернул {1} x{2} в сундук-источник", Tag, carry, stack));
                // пары с этим источником пропускаем, чтобы не взять то же самое снова
                for (int k = 0; k < _pairs.Count; k++)
                {
                    if (_pairs[k] < _chain.Count && Covers(_chain[_pairs[k]], _returnSrc))
                    {
                        _pairBlock[k] = Time.time + 30f;
                    }
                }
                FinishReturn(zdo);
                return;
            }

            // дом
            Vector3 home = zdo.GetVec3(HouseKey, Vector3.zero);
            if (home == Vector3.zero)
            {
                DropCargo(zdo, cargo, L.T("it has no house", "у него нет дома"));
                return;
            }
            if (_stateTimer > 60f || _stuckCount >= 4)
            {
                DropCargo(zdo, cargo, L.T("cannot reach the house", "до дома не дойти"));
                return;
            }
            SetState(L.F("carries {0} x{1} to the house", "несёт {0} x{1} в дом", carry, stack));
            Vector3 diff = transform.position - home;
            diff.y = 0f;
            if (!Go(dt, home, 3f))
            {
                // At the house, stalling at least twice within 6 m counts as arrival.
                if (_stuckCount < 2 || diff.magnitude >= 6f)
                {
                    return;
                }
            }
            _ai.StopMoving();
            MoonassHouse hs = MoonassHouse.FindNear(home);
            if (hs != null && hs.StoreLost(cargo))
            {
                ZenvidexPlugin.Log.LogInfo(
                    L.F("[chain] {0}: took {1} x{2} to the house (lost-and-found store)", "[цепочка] {0}: отнёс {1} x{2} в дом (склад потерянного)", Tag, carry, stack));
                Say(MoonassPhrase.Stored);
                FinishReturn(zdo);
                return;
            }
            DropCargo(zdo, cargo,
                hs == null ? L.T("the house was not found", "дом не найден") : L.T("no room in the house", "в доме нет места"));
        }

        /// <summary>
        /// Switches the return to the house and restarts the timers through ResetStuck.
        /// </summary>
        private void ToHouse(string carry, int stack, string why)
        {
            _return = ReturnMode.House;
            _returnChest = null;
            ResetStuck();
            ZenvidexPlugin.Log.LogInfo(
                L.F("[chain] {0}: {1}, carries {2} x{3} to the house (lost-and-found store)", "[цепочка] {0}: {1}, несёт {2} x{3} в дом (склад потерянного)", Tag, why, carry, stack));
        }

        private void DropCargo(ZDO zdo, ItemDrop.ItemData cargo, string why)
        {
            // The drop point is 1 m above the creature so the items do not spawn inside the
            // ground.
            ItemDrop.DropItem(cargo, cargo.m_stack, transform.position + Vector3.up, Quaternion.identity);
            ZenvidexPlugin.Log.LogWarning(
                L.F("[chain] {0}: {1}, put {2} x{3} on the ground", "[цепочка] {0}: {1}, положил {2} x{3} на землю", Tag, why, cargo.m_dropPrefab?.name, cargo.m_stack));
            FinishReturn(zdo);
        }

        /// <summary>
        /// Ends any return: clears the load, resets movement data, and schedules a search 0.5 s
        /// later.
        /// </summary>
        private void FinishReturn(ZDO zdo)
        {
            ClearCarry(zdo);
            _return = ReturnMode.None;
            _returnChest = null;
            ResetStuck();
            _nextCheck = Time.time + 0.5f;
            _idle = false;
            SetState("");
        }

        /// <summary>
        /// стереть из цепочки пропавший объект: источник — вместе с задачей, приёмник — только его маршруты
        /// (задача без приёмников тоже стирается)
        /// </summary>
        private void EraseBroken(ChainCell gone, out int tasksRemoved, out int routesRemoved)
        {
            // Works on a copy of the tasks and saves the result. A removed source deletes its
            // whole task. A removed destination deletes only the routes to it, plus the task if no
            // route with a destination remains. The save changes the chain string, so pairs are
            // rebuilt.
            tasksRemoved = 0;
            routesRemoved = 0;
            List<ChainTask> all = MoonassChain.CloneTasks(_tasks);
            List<ChainTask> keep = new List<ChainTask>();
            foreach (ChainTask t in all)
            {
                if (gone.Source)
                {
                    // без источника задача не существует
                    if (t.Src.IsSet && SameObject(t.Src, gone))
                    {
                        tasksRemoved++;
                        continue;
                    }
                }
                else
                {
                    int before = t.Routes.Count;
                    t.Routes.RemoveAll(r => r.Dst.IsSet && SameObject(r.Dst, gone));
                    int removed = before - t.Routes.Count;
                    routesRemoved += removed;
                    if (removed > 0)
                    {
                        bool hasDest = false;
                        foreach (ChainRoute r in t.Routes)
                        {
                            if (r.Dst.IsSet)
                            {
                                hasDest = true;
                            }
                        }
                        if (!hasDest)
                        {
                            tasksRemoved++;
                            continue;
                        }
                    }
                }
                keep.Add(t);
            }
            SaveChain(keep);
        }

        /// <summary>
        /// пропал ли объект цепочки: участок загружен, а объекта нет дольше BreakDelay
        /// </summary>
        private bool ChainBroken()
        {
            // Reports a non-zone chain object that has been missing for BreakDelay seconds while
            // its area is loaded. Example: first noticed at t = 100, it returns true on the first
            // check at or after t = 105.
            if (_pairs.Count == 0 || Time.time - _bornAt < BreakGrace)
            {
                // сразу после появления мир вокруг может быть ещё не загружен
                _missingSince = -1f;
                return false;
            }
            if (Time.time < _nextBreakCheck)
            {
                return false;
            }
            _nextBreakCheck = Time.time + 1f;
            foreach (int i in _pairs)
            {
                // Both the source and the destination of each pair are checked. The bound check
                // guards against a short _chain.
                for (int side = 0; side < 2 && i + side < _chain.Count; side++)
                {
                    ChainCell c = _chain[i + side];
                    if (c.IsArea)
                    {
                        continue; // зоны не рвутся: объекты в них ищутся заново
                    }
                    // An object counts as missing only when its area is loaded, so distant
                    // unloaded objects are not erased.
                    if (!Exists(c) && AreaReady(c.Pos))
                    {
                        if (_missingSince < 0f)
                        {
                            _missingSince = Time.time;
                            return false;
                        }
                        if (Time.time - _missingSince < BreakDelay)
                        {
                            return false;
                        }
                        _missingSince = -1f;
                        _brokenCell = c;
                        ZenvidexPlugin.Log.LogInfo(L.F("[chain] {0}: chain broken: the {1} {2} (cell {3}, id {4}) was removed. Only the tasks that use it are erased", "[цепочка] {0}: цепочка разорвана: {1} {2} (ячейка {3}, id {4}) убран. Стираются только задачи с ним", Tag, c.Source ? L.T("source", "источник") : L.T("destination", "приёмник"), c.Kind, i + side + 1, c.Id));
                        return true;
                    }
                }
            }
            // The missing timer restarts when every object is found again.
            _missingSince = -1f;
            return false;
        }

        // загружен ли участок вокруг точки
        private static bool AreaReady(Vector3 pos)
        {
            // Asks the scene whether the area is ready. Without that method it treats the area as
            // loaded when a player is within 30 m. A failed reflective call gives false.
            if (ZNetScene.instance == null)
            {
                return false;
            }
            if (AreaReadyMethod != null)
            {
                try
                {
                    return (bool)AreaReadyMethod.Invoke(ZNetScene.instance, new object[] { pos });
                }
                catch
                {
                    return false;
                }
            }
            foreach (Player pl in Player.GetAllPlayers())
            {
                if (pl != null && Vector3.Distance(pl.transform.position, pos) < 30f)
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// идёт домой после того, как цепочка опустела
        /// </summary>
        private void GoHomeTick(float dt, ZDO zdo)
        {
            // Walks home after the chain emptied. It stops on arrival (3.5 m horizontally), when
            // no home is set, after 3 stalls or after 90 s.
            Vector3 home = zdo.GetVec3(HouseKey, Vector3.zero);
            _stateTimer += dt;
            Vector3 diff = transform.position - home;
            diff.y = 0f;
            if (home == Vector3.zero || _stuckCount >= 3 || _stateTimer > 90f || diff.magnitude <= 3.5f)
            {
                _goHome = false;
                _ai.StopMoving();
                SetState("");
                return;
            }
            SetState(L.T("goes home", "идёт домой"));
            Go(dt, home, 3f);
        }

        internal void Say(MoonassPhrase phrase)
        {
            if (_nview == null || !_nview.IsValid())
            {
                return;
            }
            // An empty phrase means nothing is said.
            string text = MoonassSpeech.Pick(phrase, IsKarlan);
            if (text == "")
            {
                return;
            }
            // реплику показывают все подключённые
            _nview.InvokeRPC(ZNetView.Everybody, SayRpc, text);
        }

        private void RPC_Say(long sender, string text)
        {
            // The bubble height scales with the body, and Karlans get a higher base offset.
            MoonassSpeech.Show(gameObject, text, (IsKarlan ? 2.3f : 1.6f) * BodyScale);
        }

        /// <summary>
        /// идти к цели; если долго стоит на месте — обходит препятствие
        /// </summary>
        private bool Go(float dt, Vector3 target, float distance)
        {
            // Walks toward the target and returns true only when MoveTo reports arrival. Every 3 s
            // it checks progress. Under 0.5 m counts as a stall, which raises _stuckCount and
            // starts a 2.5 s detour, so callers can read _stuckCount to decide when to give up.
            if (_detourUntil > 0f)
            {
                // During a detour the target is ignored until the detour point is reached or 2.5 s
                // pass. Either way the stuck baseline restarts afterwards.
                if (Time.time < _detourUntil && !MoveTo(dt, _detourPoint, 0.5f))
                {
                    return false;
                }
                _detourUntil = 0f;
                _lastPos = transform.position;
                _stuckCheck = 0f;
            }
            if (MoveTo(dt, target, distance))
            {
                _stuckCount = 0;
                _stuckCheck = 0f;
                _lastPos = transform.position;
                return true;
            }
            // раз в 3 секунды проверяем, сдвинулся ли хоть на полметра
            _stuckCheck += dt;
            if (_stuckCheck >= 3f)
            {
                _stuckCheck = 0f;
                float moved = Vector3.Distance(transform.position, _lastPos);
                _lastPos = transform.position;
                if (moved < 0.5f)
                {
                    _stuckCount++;
                    _detourPoint = PickDetour(target);
                    _detourUntil = Time.time + 2.5f;
                    if (ZenvidexPlugin.Verbose.Value)
                    {
                        ZenvidexPlugin.Log.LogInfo(
                            L.F("{0} {1}: stuck ({2}), going around", "{0} {1}: застрял ({2}), обходит", Noun, Tag, _stuckCount));
                    }
                }
                else
                {
                    _stuckCount = 0;
                }
            }
            return false;
        }

        /// <summary>
        /// точка обхода вбок и вперёд, стороны чередуются; чем дольше застрял, тем дальше
        /// </summary>
        private Vector3 PickDetour(Vector3 target)
        {
            // Steps forward and to one side. The distance grows with stalls: 3 + 1.5 × min(stalls,
            // 4), so 1 stall gives 4.5 m and 4 or more give 9 m. The preferred side is tried first
            // and the other side when it is blocked.
            Vector3 pos = transform.position;
            Vector3 dir = target - pos;
            dir.y = 0;
            dir = dir.sqrMagnitude > 0.01f ? dir.normalized : transform.forward;
            Vector3 right = Vector3.Cross(Vector3.up, dir);
            float dist = 3f + 1.5f * Mathf.Min(_stuckCount, 4);
            Vector3 a = pos + right * (_detourSide * dist) + dir * dist;
            Vector3 b = pos - right * (_detourSide * dist) + dir * dist;
            Vector3 chosen = a;
            if (!DetourFree(a))
            {
                chosen = DetourFree(b) ? b : a;
                if (chosen == b)
                {
                    // When the other side is used, this flip and the one below cancel, so the next
                    // detour prefers the same side again. When the preferred side is used, the
                    // next detour prefers the opposite one.
                    _detourSide = -_detourSide;
                }
            }
            _detourSide = -_detourSide;
            return chosen;
        }

        private static bool DetourFree(Vector3 p)
        {
            // A point counts as free when nothing solid is 0.8 m up and it is not inside a fire
            // area.
            if (Physics.CheckSphere(p + Vector3.up * 0.8f, 0.4f, SolidMask))
            {
                return false;
            }
            return !EffectArea.IsPointInsideArea(p, EffectArea.Type.Fire, 1.5f);
        }

        private void ResetStuck()
        {
            // Also resets _stateTimer, so every caller that resets stuck data also restarts its
            // phase timeout.
            _stuckCount = 0;
            _stuckCheck = 0f;
            _detourUntil = 0f;
            _lastPos = transform.position;
            _stateTimer = 0f;
        }

        private void SetState(string s)
        {
            // Writes the ZDO only on change and only on the owner, which avoids network traffic
            // every tick.
            if (s == _state)
            {
                return;
            }
            _state = s;
            if (_nview != null && _nview.IsValid() && _nview.IsOwner())
            {
                _nview.GetZDO().Set(StateKey, s);
            }
        }

        /// <summary>
        /// данные предмета по имени префаба и количеству
        /// </summary>
        private static ItemDrop.ItemData MakeCarryData(string carry, int stack)
        {
            // Clones the prefab's item data with the given count and the drop prefab set. Returns
            // null for an unknown prefab, which callers treat as a load that cannot be rebuilt.
            GameObject p = ZNetScene.instance != null ? ZNetScene.instance.GetPrefab(carry) : null;
            ItemDrop drop = p != null ? p.GetComponent<ItemDrop>() : null;
            if (drop == null)
            {
                return null;
            }
            ItemDrop.ItemData data = drop.m_itemData.Clone();
            data.m_dropPrefab = p;
            data.m_stack = stack;
            return data;
        }

        /// <summary>
        /// шаг к цели через ИИ игры
        /// </summary>
        private bool MoveTo(float dt, Vector3 target, float distance)
        {
            // Walking step with the run flag off. It returns true when the AI reports being within
            // `distance`.
            return MoveToDelegate(_ai, dt, target, distance, false);
        }

        // имя префаба без «(Clone)» и прочего в скобках
        private static string PrefabName(GameObject go)
        {
            // Cuts the name at the first "(", so "Wood(Clone)" becomes "Wood".
            string n = go.name;
            int open = n.IndexOf('(');
            return open >= 0 ? n.Substring(0, open).Trim() : n;
        }

        private void ReleasePickup()
        {
            // Frees the shared item and bush reservations and the field claim, so other workers
            // can take them.
            if (_target != null)
            {
                Reserved.Remove(_target);
            }
            _target = null;
            if (_bush != null)
            {
                ReservedBushes.Remove(_bush);
            }
            _bush = null;
            _pick = PickMode.None;
            _pickChest = null;
            _stateTimer = 0f;
            ReleasePlantPoint();
        }

        // можно ли сейчас собрать куст
        internal static bool CanPick(Pickable p)
        {
            // Not ready when the bush's ZDO says it is picked, or when its local picked flag is
            // set. The local flag may be updated before the ZDO change arrives.
            if (p == null)
            {
                return false;
            }
            ZNetView zn = p.GetComponent<ZNetView>();
            if (zn == null || !zn.IsValid())
            {
                return false;
            }
            if (zn.GetZDO().GetBool("picked", false))
            {
                return false;
            }
            if (PickedField != null)
            {
                if (PickedField.GetValue(p) is bool picked && picked)
                {
                    return false;
                }
            }
            return true;
        }

        /// <summary>
        /// забрать вместе с предметом такие же, лежащие рядом, пока влезает в стопку
        /// </summary>
        private int AbsorbNearby(ItemDrop main, string prefab, int have)
        {
            // Merges same-prefab, same-quality items within 3 m, whole stacks only and up to one
            // full stack, and destroys them. Example: main stack 30, stack size 50, neighbours of
            // 15 and 10 give 45. The 10 is skipped because 55 is over the limit.
            int max = Mathf.Max(1, main.m_itemData.m_shared.m_maxStackSize);
            if (have >= max)
            {
                return 0;
            }
            int taken = 0;
            HashSet<ItemDrop> seen = new HashSet<ItemDrop> { main };
            foreach (Collider col in Physics.OverlapSphere(main.transform.position, 3f, LayerMask.GetMask("item")))
            {
                if (have + taken >= max)
                {
                    break;
                }
                ItemDrop it = col.GetComponentInParent<ItemDrop>();
                // Reserved items belong to other workers and are left alone.
                if (it == null || !seen.Add(it) || Reserved.Contains(it))
                {
                    continue;
                }
                if (PrefabName(it.gameObject) != prefab || it.m_itemData.m_quality != main.m_itemData.m_quality)
                {
                    continue;
                }
                int add = it.m_itemData.m_stack;
                if (have + taken + add > max)
                {
                    continue;
                }
                ZNetView zn = it.GetComponent<ZNetView>();
                if (zn == null || !zn.IsValid())
                {
                    continue;
                }
                zn.ClaimOwnership();
                taken += add;
                ZNetScene.instance.Destroy(it.gameObject);
            }
            return taken;
        }

        /// <summary>
        /// ближайший к компаньону предмет с земли из нужных, не занятый другими
        /// </summary>
        private ItemDrop FindGroundItem(HashSet<string> names, Vector3 center, float radius,
            ChainCell? zone = null)
        {
            // Expired ignore entries and destroyed reservations are pruned first. Then the item
            // nearest the creature, not the search centre, is chosen among unreserved, non-ignored
            // items with a wanted name, optionally inside a zone.
            Reserved.RemoveWhere(d => d == null);
            foreach (ItemDrop d in _ignore.Keys.ToList())
            {
                if (d == null || Time.time > _ignore[d])
                {
                    _ignore.Remove(d);
                }
            }
            foreach (Pickable d in _ignoreBush.Keys.ToList())
            {
                if (d == null || Time.time > _ignoreBush[d])
                {
                    _ignoreBush.Remove(d);
                }
            }
            ReservedBushes.RemoveWhere(b => b == null);

            ItemDrop best = null;
            float bestDist = float.MaxValue;
            foreach (Collider col in Physics.OverlapSphere(center, radius, LayerMask.GetMask("item")))
            {
                ItemDrop it = col.GetComponentInParent<ItemDrop>();
                if (it == null || Reserved.Contains(it) || _ignore.ContainsKey(it))
                {
                    continue;
                }
                if (!names.Contains(PrefabName(it.gameObject)))
                {
                    continue;
                }
                if (zone.HasValue && !zone.Value.Contains(it.transform.position, 0f))
                {
                    continue; // вне зоны
                }
                float dist = (it.transform.position - transform.position).sqrMagnitude;
                if (dist < bestDist)
                {
                    bestDist = dist;
                    best = it;
                }
            }
            return best;
        }

        private static HashSet<string> SmelterOutputs(Smelter sm)
        {
            // Names of every conversion output of the station. These are the items a station
            // source hands out.
            HashSet<string> outputs = new HashSet<string>();
            if (sm.m_conversion == null)
            {
                return outputs;
            }
            foreach (Smelter.ItemConversion conv in sm.m_conversion)
            {
                if (conv != null && conv.m_to != null)
                {
                    outputs.Add(conv.m_to.gameObject.name);
                }
            }
            return outputs;
        }

        /// <summary>
        /// ближайший к точке станок
        /// </summary>
        internal static Smelter FindSmelter(Vector3 pos)
        {
            // Nearest station with a collider within 2 m of the point.
            Smelter best = null;
            float bestDist = float.MaxValue;
            foreach (Collider col in Physics.OverlapSphere(pos, 2f))
            {
                Smelter cand = col.GetComponentInParent<Smelter>();
                if (cand == null)
                {
                    continue;
                }
                float dist = (cand.transform.position - pos).sqrMagnitude;
                if (dist < bestDist)
                {
                    bestDist = dist;
                    best = cand;
                }
            }
            return best;
        }

        // постоянная метка объекта в его ZDO: по ней объект находится и после перезагрузки мира
        internal static string TagOf(UnityEngine.Component c)
        {
            // Stable tag for a chain object. It gives the stored random nonzero number or writes a
            // new one, claiming ownership to do so. An object without a valid ZDO falls back to
            // IdOf.
            ZNetView zn = c != null ? c.GetComponentInParent<ZNetView>() : null;
            ZDO z = zn != null && zn.IsValid() ? zn.GetZDO() : null;
            if (z == null)
            {
                return IdOf(c);
            }
            long tag = z.GetLong(TagKey, 0L);
            if (tag == 0)
            {
                if (!zn.IsOwner())
                {
                    zn.ClaimOwnership();
                }
                while (tag == 0)
                {
                    tag = ((long)UnityEngine.Random.Range(int.MinValue, int.MaxValue) << 32)
                        ^ (uint)UnityEngine.Random.Range(int.MinValue, int.MaxValue);
                }
                z.Set(TagKey, tag);
            }
            return TagPrefix + tag;
        }

        /// <summary>
        /// найти рядом с клеткой объект с её меткой
        /// </summary>
        private static T ByTag<T>(ChainCell c) where T : UnityEngine.Component
        {
            // Finds the object within 3 m of the cell whose ZDO holds the cell's tag. A tag that
            // does not parse, or parses to 0, finds nothing.
            if (!long.TryParse(c.Id.Substring(TagPrefix.Length), out long wanted) || wanted == 0)
            {
                return null;
            }
            foreach (Collider col in Physics.OverlapSphere(c.Pos, TagSearchRadius))
            {
                T o = col.GetComponentInParent<T>();
                if (o == null)
                {
                    continue;
                }
                ZNetView zn = o.GetComponentInParent<ZNetView>();
                ZDO z = zn != null && zn.IsValid() ? zn.GetZDO() : null;
                if (z != null && z.GetLong(TagKey, 0L) == wanted)
                {
                    return o;
                }
            }
            return null;
        }

        internal static string IdOf(UnityEngine.Component c)
        {
            // The ZDO id as "user:id". This changes when the object's ZDO is recreated, which is
            // why tags are preferred.
            ZNetView zn = c != null ? c.GetComponentInParent<ZNetView>() : null;
            ZDO z = zn != null ? zn.GetZDO() : null;
            if (z == null)
            {
                return "";
            }
            return z.m_uid.UserID + ":" + z.m_uid.ID;
        }

        /// <summary>
        /// объект по id клетки: по метке или по ZDOID
        /// </summary>
        private static T ByCellId<T>(ChainCell c) where T : UnityEngine.Component
        {
            // Looks a cell's object up by tag, or by ZDOID through the ZDO manager and the loaded
            // instance. Returns null when the object is not loaded.
            if (string.IsNullOrEmpty(c.Id) || ZDOMan.instance == null || ZNetScene.instance == null)
            {
                return null;
            }
            if (c.Id.StartsWith(TagPrefix))
            {
                return ByTag<T>(c);
            }
            string[] parts = c.Id.Split(':');
            if (parts.Length != 2 || !long.TryParse(parts[0], out long user) || !uint.TryParse(parts[1], out uint id))
            {
                return null;
            }
            ZDO z = ZDOMan.instance.GetZDO(new ZDOID(user, id));
            if (z == null)
            {
                return null;
            }
            ZNetView zn = ZNetScene.instance.FindInstance(z);
            return zn != null ? zn.GetComponentInChildren<T>() : null;
        }

        private static T Exact<T>(T o, Vector3 pos) where T : UnityEngine.Component
        {
            // Keeps the found object only when it lies within 0.5 m (squared 0.25) of the stored
            // position. A nearby different object is then not mistaken for the cell's object.
            return o != null && (o.transform.position - pos).sqrMagnitude <= 0.25f ? o : null;
        }

        /// <summary>
        /// есть ли ещё объект ячейки
        /// </summary>
        internal static bool Exists(ChainCell c)
        {
            // A field has no object, so it always exists. An unknown kind counts as missing.
            switch (c.Kind)
            {
                case CellKind.Chest:
                    return FindChest(c) != null;
                case CellKind.Station:
                    return FindSmelter(c) != null;
                case CellKind.Bush:
                    return FindBush(c) != null;
                case CellKind.Field:
                    return true; // поле — это клетка сама по себе
            }
            return false;
        }

        /// <summary>
        /// Looks up by Id first, then falls back to the nearest chest at the stored position, kept
        /// only when it sits within 0.5 m of it.
        /// </summary>
        internal static Container FindChest(ChainCell c)
        {
            return ByCellId<Container>(c) ?? Exact(FindChest(c.Pos), c.Pos);
        }

        /// <summary>
        /// Same lookup as FindChest, for stations.
        /// </summary>
        internal static Smelter FindSmelter(ChainCell c)
        {
            return ByCellId<Smelter>(c) ?? Exact(FindSmelter(c.Pos), c.Pos);
        }

        /// <summary>
        /// Same lookup as FindChest, for bushes.
        /// </summary>
        internal static Pickable FindBush(ChainCell c)
        {
            return ByCellId<Pickable>(c) ?? Exact(FindBushAt(c.Pos), c.Pos);
        }

        /// <summary>
        /// ближайший к точке сундук
        /// </summary>
        internal static Container FindChest(Vector3 pos)
        {
            // Nearest container with a collider within 2 m of the point. It does not check whether
            // the chest is usable; callers do that.
            Container best = null;
            float bestDist = float.MaxValue;
            foreach (Collider col in Physics.OverlapSphere(pos, 2f))
            {
                Container cand = col.GetComponentInParent<Container>();
                if (cand == null)
                {
                    continue;
                }
                float dist = (cand.transform.position - pos).sqrMagnitude;
                if (dist < bestDist)
                {
                    bestDist = dist;
                    best = cand;
                }
            }
            return best;
        }
    }

    // The game runs its creature AI's update each frame on the owner: a worker runs its Tick instead.
    [HarmonyLib.HarmonyPatch(typeof(MonsterAI), "UpdateAI")]
    internal static class WorkerTickPatch
    {
        static bool Prefix(MonsterAI __instance, float dt)
        {
            MoonassWorker w = __instance.GetComponent<MoonassWorker>();
            if (w == null) { return true; }
            w.Tick(dt);
            return false;
        }
    }

    // The hover text of a worker is its status line.
    [HarmonyLib.HarmonyPatch(typeof(Character), "GetHoverText")]
    internal static class WorkerHoverPatch
    {
        static void Postfix(Character __instance, ref string __result)
        {
            MoonassWorker w = __instance.GetComponent<MoonassWorker>();
            if (w != null) { __result = w.StatusText(); }
        }
    }
}
