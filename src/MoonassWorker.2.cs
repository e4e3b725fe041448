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
    /// Moon mass (лунопопик). Moves along the chain. Cargo and its destination
    /// are saved into ZDO so that picking up or returning to where he was
    /// goes on without repeating the round trip.
    /// </summary>
    public class MoonassWorker : MonoBehaviour, Interactable
    {
        /// <summary>
        /// All keys below live in the worker's ZDO, so every peer reads the same chain, cargo and
        /// state, and a reload picks them up again.
        /// </summary>
        private const string ChainKey = "moonass_tasks";
        private const string HouseKey = "moonass_house_pos";
        /// <summary>
        /// Seconds between searches for work after no pair could start.
        /// </summary>
        private const float IdleCheck = 5f;
        /// <summary>
        /// Horizontal metres. Idle walking home happens only when every chain cell lies within this
        /// distance of the house.
        /// </summary>
        private const float HomeRange = 40f;
        private const string FollowKey = "moonass_follow";
        /// <summary>
        /// Follow distances in metres: he stops within FollowNear, runs beyond FollowRun and
        /// teleports beyond FollowTeleport. FollowTeleport's value of 30 is also used as a 30 s
        /// pair block, a 30 s limit on returning to the source and the 30 m player radius in
        /// AreaReady.
        /// </summary>
        private const float FollowNear = 3f;
        private const float FollowRun = 8f;
        private const float FollowTeleport = 30f;
        private const string CarryKey = "moonass_carry";
        /// <summary>
        /// Piece count of the cargo. It is read with a default of 1 when missing.
        /// </summary>
        private const string CarryStackKey = "moonass_carry_n";
        private const string StateKey = "moonass_state";
        private const string CarryDestKey = "moonass_carry_dest";
        private const string CarrySrcKey = "moonass_carry_src";
        private const string HeldKey = "moonass_held";
        private const string HeldPrefabKey = "moonass_held_prefab";
        private const string HeldNameKey = "moonass_held_name";
        private const string NameKey = "moonass_name";
        internal const string UidKey = "moonass_uid";

        private ZNetView _nview;
        private BaseAI _ai;
        private Humanoid _humanoid;
        private string _state = "";

        // chain, parsed into pairs source→destination
        private List<ChainCell> _chain = new List<ChainCell>();
        /// <summary>
        /// _pairs[k] is the index of pair k's source in _chain. Its destination is always the next
        /// cell, and _guards[k] belongs to the same pair.
        /// </summary>
        private readonly List<int> _pairs = new List<int>();
        private string _chainRaw;
        /// <summary>
        /// The chain text the runtime state was last reset for. Tick compares it with _chainRaw.
        /// </summary>
        private string _taskSig;
        // tasks in their own shape, with "while" conditions — for display and editing
        private List<ChainTask> _tasks = new List<ChainTask>();
        // parallel to _pairs: the "while" of each pair
        private readonly List<ChainCell> _guards = new List<ChainCell>();
        // pairs whose source was unreachable: skipped until this time
        private readonly Dictionary<int, float> _pairBlock = new Dictionary<int, float>();
        /// <summary>
        /// -1 means no cell is being timed as missing.
        /// </summary>
        private float _missingSince = -1f;
        // mouth: when he last reported being out of work (to chat once in a while, not every 5 s)
        private float _idleSaidAt = -100f;
        // ground items and bushes he could not reach: skipped until this time
        private readonly Dictionary<ItemDrop, float> _ignore = new Dictionary<ItemDrop, float>();
        private readonly Dictionary<Pickable, float> _ignoreBush = new Dictionary<Pickable, float>();
        private string _lastWhy = "";
        private string _lastChainLog = "";
        /// <summary>
        /// Static, so all workers in this process share them. An item or bush reserved by one
        /// worker is skipped by the others until it is released.
        /// </summary>
        private static readonly HashSet<ItemDrop> Reserved = new HashSet<ItemDrop>();
        private static readonly HashSet<Pickable> ReservedBushes = new HashSet<Pickable>();
        private static readonly List<ChainCell> NoChain = new List<ChainCell>();
        /// <summary>
        /// Every enabled worker. Used for name uniqueness and for counting cargo already on its way
        /// (Incoming).
        /// </summary>
        private static readonly List<MoonassWorker> All = new List<MoonassWorker>();

        // what he shows in his hands
        private Transform _rightHand;
        private Transform _leftHand;
        private GameObject _rightVis;
        private GameObject _leftVis;
        private float _visTimer;
        private string _shownHeld = "";
        private string _shownCarry = "";
        private int _shownVersion = -1;

        /// <summary>Unique id kept in the ZDO, generated once by the owner.</summary>
        public long Uid
        {
            get
            {
                // 0 means "no id". It is returned when the network view is missing and is never
                // stored.
                if (_nview == null || !_nview.IsValid()) return 0L;
                ZDO zdo = _nview.GetZDO();
                long uid = zdo.GetLong(UidKey, 0L);
                // Only the owner writes the id, so peers don't each store a different one.
                if (uid == 0L && _nview.IsOwner())
                {
                    // Repeats until the value is nonzero, because 0 is the "unset" value. The low
                    // half is cast to uint so a negative int does not sign-extend over the high
                    // half: -1 becomes 0x00000000FFFFFFFF, not all ones.
                    for (; uid == 0L;)
                        uid = ((long)UnityEngine.Random.Range(int.MinValue, int.MaxValue) << 32)
                              ^ (uint)UnityEngine.Random.Range(int.MinValue, int.MaxValue);
                    zdo.Set(UidKey, uid);
                }
                return uid;
            }
        }
        // The short name: his own name, or #number while he has none
        public string Tag
        {
            get
            {
                string n = Name;
                // GetInstanceID may be negative. Abs then % 1000 keeps the result in 0..999, so
                // -123456 shows as #456. Such tags can repeat between workers.
                return n != "" ? n : "#" + Mathf.Abs(GetInstanceID()) % 1000;
            }
        }

        // the name they answer to — stored in ZDO, so it survives reloading;
        // the owner picks one not used by the others
        public string Name
        {
            get
            {
                if (_nview == null || !_nview.IsValid()) return "";
                ZDO zdo = _nview.GetZDO();
                string n = zdo.GetString(NameKey, "");
                // Only the owner assigns a name, and it avoids only the names of workers currently
                // enabled on this peer.
                if (n == "" && _nview.IsOwner())
                {
                    HashSet<string> used = new HashSet<string>();
                    foreach (MoonassWorker w in All)
                        if (w != null && w != this && w._nview != null && w._nview.IsValid())
                        {
                            string nm = w._nview.GetZDO().GetString(NameKey, "");
                            if (nm != "") used.Add(nm);
                        }
                    n = MoonassNames.PickFree(used);
                    zdo.Set(NameKey, n);
                    ZenvidexPlugin.Log.LogInfo(L.F("{0} got a name: {1}", "{0} получил имя: {1}", Noun, n));
                }
                return n;
            }
        }
        /// <summary>
        /// All holds only enabled workers. A disabled one drops out of naming and Incoming.
        /// </summary>
        private void OnEnable() { if (!All.Contains(this)) All.Add(this); }
        private void OnDisable() { All.Remove(this); }

        private void Awake()
        {
            _nview = GetComponent<ZNetView>();
            _ai = GetComponent<BaseAI>();
            _humanoid = GetComponent<Humanoid>();
            _rightHand = HandVisual.FindHand(transform, true);
            _leftHand = HandVisual.FindHand(transform, false);
            // Start of the BreakGrace wait in ChainBroken.
            _bornAt = Time.time;
            if (_nview != null && _nview.IsValid())
                _nview.Register<string>(SayRpc, RPC_Say);
            ApplyScale();
        }

        public void ApplyScale()
        {
            transform.localScale = Vector3.one * BodyScale;
        }

        private void Update()
        {
            _visTimer -= Time.deltaTime;
            if (_visTimer <= 0f) _ = Name;               // the owner gives him a name as soon as possible
            if (_visTimer > 0f) return;
            // Naming and hand visuals are checked four times a second, not every frame.
            _visTimer = 0.25f;
            RefreshVisuals();
        }

        // The held item in the right hand, the cargo in the left — rebuilt when they or the visual settings change.
        private void RefreshVisuals()
        {
            if (_nview == null || !_nview.IsValid()) return;
            ZDO zdo = _nview.GetZDO();
            string held = zdo.GetString(HeldPrefabKey, "");
            string carry = zdo.GetString(CarryKey, "");
            // A changed visual version rebuilds both hands even when the items stayed the same.
            bool changed = _shownVersion != ZenvidexPlugin.VisualVersion;
            _shownVersion = ZenvidexPlugin.VisualVersion;
            if (changed || held != _shownHeld)
            {
                if (_rightVis != null) Destroy(_rightVis);
                _rightVis = HandVisual.Attach(held, _rightHand, BodyScale);
                _shownHeld = held;
            }
            if (changed || carry != _shownCarry)
            {
                if (_leftVis != null) Destroy(_leftVis);
                _leftVis = HandVisual.Attach(carry, _leftHand, BodyScale);
                _shownCarry = carry;
            }
        }

        private void OnDestroy()
        {
            // Releases this worker's reservations in the shared static sets; otherwise they would
            // stay reserved for other workers until the object itself is destroyed.
            ReleasePickup();
            if (WandController.Selected == this) WandController.Selected = null;
        }

        /// <summary>The chain from the ZDO; parsed again only when its text changes.</summary>
        public List<ChainCell> GetChain()
        {
            if (_nview == null || !_nview.IsValid()) return NoChain;
            string raw = _nview.GetZDO().GetString(ChainKey, "");
            // _chainRaw is null only before the first parse, so an empty chain is also parsed
            // once.
            if (_chainRaw == null || raw != _chainRaw)
            {
                _chainRaw = raw;
                _tasks = MoonassChain.ParseTasks(raw);
                RebuildPairs();
            }
            return _chain;
        }

        public List<ChainTask> GetTasks()
        {
            // Called for its side effect: it reparses when the ZDO text has changed.
            GetChain();
            return _tasks;
        }

        public int PairCount
        {
            get { GetChain(); return _pairs.Count; }
        }

        // Each route of a task becomes a source→destination pair. A route with its own item takes only that item;
        // a route without one takes everything except the items the other routes of the task name.
        private void RebuildPairs()
        {
            // Example: one task with one route and one with two routes give six cells and _pairs =
            // {0, 2, 4}.
            _pairs.Clear();
            _guards.Clear();
            _chain = new List<ChainCell>();
            foreach (ChainTask task in _tasks)
            {
                // A task without a source yields no pairs at all.
                if (!task.Src.IsSet) continue;
                List<string> named = new List<string>();
                foreach (ChainRoute r in task.Routes)
                    if (r.Dst.IsSet && !string.IsNullOrEmpty(r.Item) && !named.Contains(r.Item)) named.Add(r.Item);
                foreach (ChainRoute r in task.Routes)
                {
                    if (!r.Dst.IsSet) continue;
                    // ChainCell is a struct, so these edits change only this pair's copy, not the
                    // task.
                    ChainCell src = task.Src;
                    src.Source = true;
                    if (!string.IsNullOrEmpty(r.Item))
                    {
                        // A route that names an item is dropped when the source forbids that item,
                        // or when the source chest has a condition on a different item.
                        if (!src.Allows(r.Item)
                            || (src.Kind == CellKind.Chest && src.Cond != CellCond.None && !string.IsNullOrEmpty(src.Item) && src.Item != r.Item))
                            continue;
                        src.Items = r.Item;
                    }
                    else if (named.Count > 0)
                    {
                        string others = string.Join(",", named.ToArray());
                        // Example: with routes Wood→A, Stone→B and an item-less route →C, the
                        // third pair's source gets "Wood,Stone" appended to its Not list.
                        src.Not = string.IsNullOrEmpty(src.Not) ? others : src.Not + "," + others;
                    }
                    ChainCell dst = r.Dst;
                    dst.Source = false;
                    _pairs.Add(_chain.Count);
                    _chain.Add(src);
                    _chain.Add(dst);
                    _guards.Add(task.Guard);
                }
            }
        }

        public void SaveChain(List<ChainTask> tasks)
        {
            if (_nview == null || !_nview.IsValid()) return;
            // Ownership comes first, so the write lands on the ZDO and the owner-only Tick runs on
            // this peer.
            _nview.ClaimOwnership();
            _nview.GetZDO().Set(ChainKey, MoonassChain.FormatTasks(tasks));
        }

        public void ClearChain()
        {
            SaveChain(new List<ChainTask>());
            ZenvidexPlugin.Log.LogInfo(L.F("{0} {1}: chain reset", "{0} {1}: цепочка сброшена", Noun, Tag));
        }

        public void SetHome(Vector3 pos)
        {
            if (_nview == null || !_nview.IsValid()) return;
            _nview.GetZDO().Set(HouseKey, pos);
        }

        public string ChainSummary()
        {
            return MoonassChain.Describe(GetTasks(), PairCount);
        }

        /// <summary>Who he serves ("moonass_follow"): 0 — works by the chain, otherwise the player id.
        /// Server and non-owning clients read it — from ZDO.</summary>
        public long FollowId
        {
            get { return _nview != null && _nview.IsValid() ? _nview.GetZDO().GetLong(FollowKey, 0L) : 0L; }
        }

        /// <summary>
        /// MMB on your own moon mass: it follows you (and does nothing by the chain),
        /// another MMB — it goes back to the chain, or waits for a task if there is none.
        /// Returns a message for chat.
        /// </summary>
        public string ToggleFollow(Player p)
        {
            if (_nview == null || !_nview.IsValid() || p == null) return Noun + L.T(" is unavailable", " недоступен");
            long id = p.GetPlayerID();
            _nview.ClaimOwnership();
            ZDO zdo = _nview.GetZDO();
            // The same player again releases him; any other player takes him over.
            if (zdo.GetLong(FollowKey, 0L) == id)
            {
                zdo.Set(FollowKey, 0L);
                ZenvidexPlugin.Log.LogInfo(L.F("{0} {1}: no longer follows {2}", "{0} {1}: больше не следует за {2}", Noun, Tag, p.GetPlayerName()));
                return L.F("{0}: no longer follows you, went back to the chain", "{0}: больше не следует за вами, вернулся к цепочке", Tag);
            }
            zdo.Set(FollowKey, id);
            ZenvidexPlugin.Log.LogInfo(L.F("{0} {1}: follows {2}", "{0} {1}: следует за {2}", Noun, Tag, p.GetPlayerName()));
            return L.F("{0}: follows you. MMB on it again to let it go", "{0}: следует за вами. СКМ на нём ещё раз — отпустить", Tag);
        }

        // works on clients too: the player id is enough, transform is not needed
        private static Player FindPlayer(long id)
        {
            foreach (Player p in Player.GetAllPlayers())
                if (p != null && p.GetPlayerID() == id) return p;
            return null;
        }

        // Follows the player with this id; teleports next to him when too far behind or stuck.
        private void FollowTick(float dt, long playerId)
        {
            Player leader = FindPlayer(playerId);
            // If the leader is not loaded here or is dead, he stands where he is.
            if (leader == null || leader.IsDead()) { _ai.StopMoving(); SetState(L.T("waits for its master", "ждёт хозяина")); return; }
            SetState(L.T("follows ", "следует за ") + leader.GetPlayerName());
            Vector3 lp = leader.transform.position;
            float dist = Vector3.Distance(transform.position, lp);

            // stuck on the way to the master
            _stuckCheck += dt;
            bool badSpot = false;
            // Sampled every 4 s. He counts as stuck when he is still more than FollowRun (8 m)
            // away and moved under 0.5 m since the last sample.
            if (_stuckCheck >= 4f)
            {
                _stuckCheck = 0f;
                badSpot = dist > FollowRun && Vector3.Distance(transform.position, _lastPos) < 0.5f;
                _lastPos = transform.position;
            }

            // Teleporting wins over walking: beyond 30 m, or when stuck.
            if (dist > FollowTeleport || badSpot) { TeleportNear(leader); return; }
            if (dist <= FollowNear) { _ai.StopMoving(); return; }
            // Walks from 3 m out; the last argument is true only beyond FollowRun.
            MoveToDelegate(_ai, dt, lp, 2.5f, dist > FollowRun);
        }

        private void TeleportNear(Player leader)
        {
            // 1.5 m behind the leader and 0.3 m up.
            Vector3 p = leader.transform.position - leader.transform.forward * 1.5f + Vector3.up * 0.3f;
            transform.position = p;
            Rigidbody rb = GetComponent<Rigidbody>();
            // The rigidbody is moved too and its velocity zeroed, so physics does not keep the old
            // motion.
            if (rb != null) { rb.position = p; rb.linearVelocity = Vector3.zero; }
            // Stuck sampling restarts at the new spot, so the jump itself does not count as
            // movement.
            _lastPos = p;
            _stuckCheck = 0f;
            if (ZenvidexPlugin.Verbose.Value) ZenvidexPlugin.Log.LogInfo(L.F("{0} {1}: fell behind, moved to {2}", "{0} {1}: отстал, перенесён к {2}", Noun, Tag, leader.GetPlayerName()));
        }

        // Shift+interact: the item from his hand goes back to the one who pressed.
        public bool Interact(Humanoid user, bool hold, bool alt)
        {
            // Held-interaction repeats are ignored; only the alternate press does anything.
            if (hold) return false;
            if (_nview == null || !_nview.IsValid()) return false;
            if (alt) { TakeBack(user); return true; }
            return false;
        }

        /// <summary>
        /// Using an item on him: he takes ONE piece in his hand, the rest stays with the player.
        /// The item is kept whole (packed item data), so durability and quality really return.
        /// He does not use up this item — it can only be taken back.
        /// </summary>
        public bool UseItem(Humanoid user, ItemDrop.ItemData item)
        {
            if (_nview == null || !_nview.IsValid() || user == null || item == null) return false;
            ZDO zdo = _nview.GetZDO();
            // One held item at a time. Returns true so the use counts as handled, although nothing
            // is taken.
            if (zdo.GetString(HeldKey, "") != "")
            {
                user.Message(MessageHud.MessageType.Center, L.F("The {0} already has an item. Shift+E: take it back.", "У {0} уже есть предмет. Shift+E: забрать.", NounGen));
                return true;
            }
            if (item.m_dropPrefab == null) return false;
            Inventory inv = user.GetInventory();
            // The item must still be in the user's inventory; otherwise it would be copied without
            // being removed.
            if (inv == null || !inv.ContainsItem(item)) return false;

            if (item.m_equipped) user.UnequipItem(item, false);
            ItemDrop.ItemData taken = item.Clone();
            // The clone is cut to one piece; the rest of the stack stays with the player.
            taken.m_stack = 1;
            string packed = Pack(taken);
            if (packed == "")
            {
                ZenvidexPlugin.Log.LogWarning(L.F("{0} {1}: could not save the item {2}", "{0} {1}: не удалось сохранить предмет {2}", Noun, Tag, item.m_dropPrefab.name));
                return false;
            }
            // Written only after packing succeeded, and before the piece leaves the inventory.
            _nview.ClaimOwnership();
            zdo.Set(HeldKey, packed);
            zdo.Set(HeldPrefabKey, item.m_dropPrefab.name);
            zdo.Set(HeldNameKey, item.m_shared.m_name);
            inv.RemoveItem(item, 1);
            user.Message(MessageHud.MessageType.Center, Noun + L.T(" took ", " взял ") + Localization.instance.Localize(item.m_shared.m_name));
            ZenvidexPlugin.Log.LogInfo(L.F("{0} {1}: took {2} in hand", "{0} {1}: взял в руку {2}", Noun, Tag, item.m_dropPrefab.name));
            return true;
        }

        public bool IsHolding
        {
            get { return _nview != null && _nview.IsValid() && _nview.GetZDO().GetString(HeldKey, "") != ""; }
        }

        /// <summary>
        /// The item from his hand back to the player. If there is no room — it is dropped at the player's feet.
        /// </summary>
        private void TakeBack(Humanoid user)
        {
            ZDO zdo = _nview.GetZDO();
            string packed = zdo.GetString(HeldKey, "");
            if (packed == "") { user.Message(MessageHud.MessageType.Center, L.F("The {0} has nothing in hand", "У {0} в руке ничего нет", NounGen)); return; }

            // Cleared before handing back, so an entry that fails to unpack is discarded instead
            // of blocking the hand forever.
            _nview.ClaimOwnership();
            ItemDrop.ItemData item = Unpack(packed);
            ClearHeld(zdo);
            if (item == null) { ZenvidexPlugin.Log.LogWarning(L.F("{0} {1}: could not read the item in hand", "{0} {1}: предмет в руке не удалось прочитать", Noun, Tag)); return; }
            Inventory inv = user.GetInventory();
            // Falls back to dropping the item 1 m above the user's feet when the inventory is
            // missing or full.
            if (inv != null && inv.CanAddItem(item)) inv.AddItem(item);
            else ItemDrop.DropItem(item, item.m_stack, user.transform.position + Vector3.up, Quaternion.identity);
            user.Message(MessageHud.MessageType.Center, L.T("You took ", "Вы забрали ") + Localization.instance.Localize(item.m_shared.m_name));
            ZenvidexPlugin.Log.LogInfo(L.F("{0} {1}: gave back {2}", "{0} {1}: отдал {2}", Noun, Tag, item.m_dropPrefab?.name));
        }

        private static void ClearHeld(ZDO zdo)
        {
            zdo.Set(HeldKey, ""); zdo.Set(HeldPrefabKey, ""); zdo.Set(HeldNameKey, "");
        }

        // The item in a throwaway one-slot "inventory" — that is how the game saves ItemData (ZPackage),
        // and it keeps durability and quality.
        private static string Pack(ItemDrop.ItemData item)
        {
            ItemDrop.ItemData one = item.Clone();
            one.m_equipped = false;
            // A 1x1 box: when AddItem fails, Pack returns an empty string, which UseItem treats as
            // failure.
            Inventory box = new Inventory("moonass", null, 1, 1);
            if (!box.AddItem(one)) return "";
            ZPackage pkg = new ZPackage();
            box.Save(pkg);
            return pkg.GetBase64();
        }

        private static ItemDrop.ItemData Unpack(string packed)
        {
            if (string.IsNullOrEmpty(packed)) return null;
            Inventory box = new Inventory("moonass", null, 1, 1);
            box.Load(new ZPackage(packed));
            List<ItemDrop.ItemData> all = box.GetAllItems();
            // Empty text or an empty box gives null.
            return all.Count > 0 ? all[0] : null;
        }

        /// <summary>Status line: what he is doing now, his chain and his hand.</summary>
        public string StatusText()
        {
            if (_nview == null || !_nview.IsValid()) return "";
            ZDO zdo = _nview.GetZDO();
            string held = zdo.GetString(HeldNameKey, "");
            string heldLine = held != "" ? L.T("\nIn hand: ", "\nВ руке: ") + held : "";
            string taskLine = L.T("\nChain: ", "\nЦепочка: ") + ChainSummary();
            string state = zdo.GetString(StateKey, "");
            // Order of precedence: following first, then "no pairs", then the saved work state.
            if (zdo.GetLong(FollowKey, 0L) != 0L)
                return Tag + ": " + (state != "" ? state : L.T("follows", "следует")) + taskLine + heldLine;
            if (PairCount == 0)
                return Tag + L.T(": waits for a task", ": ждёт задание") + taskLine + heldLine;
            return Tag + ": " + (state != "" ? state : L.T("works", "работает")) + taskLine + heldLine;
        }

        /// <summary>
        /// Removed from the world (taken by the wand): cargo and the held item go into the given house
        /// or, when there is none or no room, are dropped at his feet.
        /// </summary>
        public void Remove(MoonassHouse storeIn = null)
        {
            if (_nview == null || !_nview.IsValid()) return;
            // Ownership comes before clearing ZDO fields and destroying the object.
            _nview.ClaimOwnership();
            ZDO zdo = _nview.GetZDO();
            string carry = zdo.GetString(CarryKey, "");
            if (carry != "")
            {
                // Cargo is rebuilt from the prefab name and count, so it comes back as fresh
                // prefab items. Only the held item keeps its packed data.
                ItemDrop.ItemData data = MakeCarryData(carry, zdo.GetInt(CarryStackKey, 1));
                if (data != null)
                {
                    // Goes to the house. If there is none or there is no room — at his feet.
                    if (storeIn == null || !storeIn.StoreLost(data))
                        ItemDrop.DropItem(data, data.m_stack, transform.position + Vector3.up, Quaternion.identity);
                }
            }
            // What he held in his hand — to the house or at his feet.
            string held = zdo.GetString(HeldKey, "");
            string heldPrefab = zdo.GetString(HeldPrefabKey, "");
            if (held != "")
            {
                ItemDrop.ItemData item = Unpack(held);
                if (item != null)
                {
                    if (storeIn == null || !storeIn.StoreLost(item))
                        ItemDrop.DropItem(item, item.m_stack, transform.position + Vector3.up, Quaternion.identity);
                }
                // Cleared even when unpacking failed.
                ClearHeld(zdo);
            }
            ReleasePickup();
            ZenvidexPlugin.Log.LogInfo(L.F("{0} {1} removed", "{0} {1} убран", Noun, Tag)
                + (carry != "" ? L.F(", cargo {0} {1}", ", груз {0} {1}", carry, storeIn != null ? L.T("handed to the house (or dropped if there is no room)", "отдан в дом (или выброшен, если нет места)") : L.T("dropped", "выброшен")) : "")
                + (held != "" ? L.F(", item {0} dropped", ", предмет {0} выброшен", heldPrefab) : ""));
            // Destroyed through ZNetScene so the removal reaches the network.
            ZNetScene.instance.Destroy(gameObject);
        }

        /// <summary>One work step on the owner: following, returning cargo, delivering or looking for work by the chain.</summary>
        public void Tick(float dt)
        {
            // Only the owner runs the work logic. Other peers only read the state and the hand
            // visuals from the ZDO.
            if (_nview == null || !_nview.IsValid() || !_nview.IsOwner() || _ai == null) return;
            ZDO zdo = _nview.GetZDO();
            GetChain();
            // Breakage is checked only outside follow mode.
            bool broken = zdo.GetLong(FollowKey, 0L) == 0L && ChainBroken();
            if (broken)
            {
                // Erased and re-read at once, so _chainRaw changes and the reset block below runs
                // in this same tick.
                SaveChain(new List<ChainTask>());
                GetChain();
            }
            // Any change of the chain text resets all picking, delivery and return state. That
            // includes an edit here, a write from another peer, or the erase above. A return in
            // progress is dropped too; the cargo then goes through DeliverTick and
            // ResolveCarryPair against the new chain.
            if (_chainRaw != _taskSig)
            {
                _taskSig = _chainRaw;
                _carryPairOk = false;
                _return = ReturnMode.None;
                _returnChest = null;
                _cargoWait = 0f;
                string summary = L.F("tasks {0}, pairs {1}", "задач {0}, пар {1}", _tasks.Count, _pairs.Count);
                // Logged only when the summary differs. The very first load of an empty chain
                // stays silent.
                if (summary != _lastChainLog && (_lastChainLog != "" || _tasks.Count != 0))
                {
                    _lastChainLog = summary;
                    ZenvidexPlugin.Log.LogInfo(L.F("[chain] {0}: chain loaded, {1}", "[цепочка] {0}: цепочка загружена, {1}", Tag, summary));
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
                // Set after the reset block above, which clears it.
                _goHome = true;
                ResetStuck();
                Say(MoonassPhrase.Broken);
                string held = zdo.GetString(CarryKey, "");
                // say is false because the Broken phrase was just spoken.
                if (held != "") StartReturn(zdo, held, L.T("chain broken", "цепочка разорвана"), false);
            }

            long follow = zdo.GetLong(FollowKey, 0L);
            if (follow != 0L)
            {
                // Entering follow mode drops any pickup and delivery target once. Carried cargo
                // stays in the ZDO.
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
                FollowTick(dt, follow);
                return;
            }
            if (_following)
            {
                _following = false;
                ResetStuck();
                // Leaving follow mode: he looks for work on the very next tick.
                _nextCheck = 0f;
            }

            string carry = zdo.GetString(CarryKey, "");
            // No cargo means no return can be in progress.
            if (carry == "") _return = ReturnMode.None;
            else if (_return != ReturnMode.None) { ReturnTick(dt, zdo, carry); return; }

            if (_pairs.Count == 0)
            {
                if (carry != "")
                {
                    _ai.StopMoving();
                    SetState(L.T("waits: no chain for the cargo", "ждёт: для груза нет цепочки"));
                    _cargoWait += dt;
                    // After CargoWaitLimit (15 s) without any pair, the cargo goes back.
                    if (_cargoWait > CargoWaitLimit) StartReturn(zdo, carry, L.T("no chain", "цепочки нет"), true);
                    return;
                }
                // Without cargo and without a chain, he walks home only if the chain broke.
                if (_goHome) { GoHomeTick(dt, zdo); return; }
                _ai.StopMoving();
                SetState("");
                return;
            }
            // The pair list may have shrunk since the index was set.
            if (_pairIdx >= _pairs.Count) _pairIdx = 0;
            // Cargo in hand always comes before new pickups.
            if (carry != "") { DeliverTick(dt, zdo, carry); return; }
            ChainTick(dt, zdo);
        }

        // Empty hands: continue a started pickup, or look for the next pair that has work.
        private void ChainTick(float dt, ZDO zdo)
        {
            // A pickup that has already started is finished before any new search.
            if (_pick != PickMode.None || _target != null || _bush != null) { PickupTick(dt, zdo); return; }
            if (Time.time < _nextCheck)
            {
                // Between searches, only an idle worker walks home; a busy one stands.
                if (_idle) IdleTick(dt);
                else _ai.StopMoving();
                return;
            }
            List<ChainCell> chain = GetChain();
            int n = _pairs.Count;
            for (int i = 0; i < n; i++)
            {
                // Round robin from the current pair: with 3 pairs and _pairIdx 2, the order is 2,
                // 0, 1.
                int p = (_pairIdx + i) % n;
                float until;
                // Blocked pairs are skipped until their time. The entry stays in the map after it
                // expires.
                if (_pairBlock.TryGetValue(p, out until) && Time.time < until) continue;
                if (StartPair(p, chain))
                {
                    _pairIdx = p;
                    _idle = false;
                    ResetStuck();
                    return;
                }
            }
            // The reason is rebuilt on every failed search but logged only when its text changes.
            string why = WhyIdle(chain);
            if (why != _lastWhy)
            {
                _lastWhy = why;
                ZenvidexPlugin.Log.LogInfo(L.F("[chain] {0}: no work. {1}", "[цепочка] {0}: работы нет. {1}", Tag, why));
            }
            // Speech happens only on the change into idle, and at most once per 60 s.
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

        /// <summary>Why no pair has work right now — one line per pair, for the log.</summary>
        private string WhyIdle(List<ChainCell> chain)
        {
            StringBuilder sb = new StringBuilder();
            for (int p = 0; p < _pairs.Count; p++)
            {
                ChainCell s = chain[_pairs[p]];
                ChainCell d = chain[_pairs[p] + 1];
                sb.Append(L.F("Pair {0}: ", "Пара {0}: ", p + 1));
                float until;
                if (_pairBlock.TryGetValue(p, out until) && Time.time < until)
                    sb.Append(L.T("skipped for 30 s (could not reach it or returned the cargo). ", "пропускается 30 с (не дошёл или вернул груз). "));
                else if (!GuardOk(p))
                    sb.Append(L.T("the \"while\" check is not met (or its object was not found). ", "проверка «пока» не выполнена (или её объект не найден). "));
                else if (s.IsArea || d.IsArea)
                {
                    sb.Append(L.F("by radius: sources {0} {1}", "по радиусу: источников {0} {1}", s.Kind, Variants(s, s.Pos).Count)
                        + (s.IsArea ? L.F(" (within {0:0} m)", " (в {0:0} м)", s.Radius) : "")
                        + L.F(", destinations {0} {1}", ", приёмников {0} {1}", d.Kind, Variants(d, d.Pos).Count)
                        + (d.IsArea ? L.F(" (within {0:0} m)", " (в {0:0} м)", d.Radius) : "")
                        + L.T("; right now there is nothing to carry or nowhere to put it. ", "; сейчас нечего нести или некуда класть. "));
                }
                else if (s.Kind == CellKind.Chest)
                {
                    Container ch = FindChest(s);
                    if (ch == null)
                        sb.Append(L.T("source chest not found (id ", "сундук-источник не найден (id ") + s.Id + "). ");
                    else if (!IsUsableChest(ch, true))
                        sb.Append(L.T("source chest is unusable. ", "сундук-источник непригоден. "));
                    else
                    {
                        string prefab;
                        int amount;
                        if (!ChestTake(s, ch, d, out prefab, out amount))
                            sb.Append(WhyNoTake(s, ch));
                        else
                            sb.Append(DestCapacity(d, prefab, amount, true) <= 0
                                ? L.F("the destination is not ready to accept {0} (condition {1} {2}, no room or not found). ", "приёмник не готов принять {0} (условие {1} {2}, нет места или не найден). ", prefab, d.Cond, d.Item)
                                : L.T("ready. ", "готова. "));
                    }
                }
                else
                {
                    HashSet<string> names;
                    Vector3 center;
                    float radius;
                    Pickable bush;
                    if (!GroundSource(s, out names, out center, out radius, out bush))
                        sb.Append(L.F("source {0} not found or not loaded. ", "источник-{0} не найден или не загружен. ", s.Kind));
                    else
                        sb.Append(L.T("no items ", "на земле у источника нет предметов ") + string.Join("/", names) + L.T(" on the ground at the source. ", ". "));
                }
            }
            return sb.ToString();
        }

        // Without work: he walks to his house and stands there — only when the whole chain is near the house.
        private void IdleTick(float dt)
        {
            Vector3 home = _nview.GetZDO().GetVec3(HouseKey, Vector3.zero);
            // A zero position counts as "no house". He also stays put after 3 stuck counts, or
            // when any chain cell lies more than HomeRange (40 m) from the house.
            if (home == Vector3.zero || _stuckCount >= 3 || !ChainNear(home))
            {
                _ai.StopMoving();
                return;
            }
            Vector3 d = transform.position - home; d.y = 0f;
            // He stops within 3.5 m while Go aims for 3 m. The 0.5 m margin keeps him from
            // starting again right after arriving.
            if (d.magnitude <= 3.5f)
            {
                _ai.StopMoving();
                return;
            }
            Go(dt, home, 3f);
        }

        private bool ChainNear(Vector3 home)
        {
            foreach (ChainCell c in _chain)
            {
                if (!c.IsSet) continue;
                // Horizontal distance only; height is ignored.
                Vector3 d = c.Pos - home; d.y = 0f;
                if (d.magnitude > HomeRange) return false;
            }
            return true;
        }

        // Tries to start work on a pair: from a chest, a ground item or a bush of the source.
        private bool StartPair(int p, List<ChainCell> chain)
        {
            int i = _pairs[p];
            ChainCell src = chain[i];
            ChainCell dst = chain[i + 1];
            // A failing "while" condition skips the whole pair.
            if (!GuardOk(p)) return false;
            // Nearest candidate first, measured from where he stands.
            foreach (ChainCell s in Variants(src, transform.position))
                if (StartFrom(s, dst)) return true;
            // a bush area: what already lies on the ground in it counts too
            if (src.IsArea && src.Kind == CellKind.Bush && BushWanted(src).Count > 0)
            {
                ItemDrop item = FindGroundItem(BushWanted(src), src.Pos, src.Radius);
                if (item != null && DestCapacity(dst, PrefabName(item.gameObject), item.m_itemData.m_stack, true) > 0)
                {
                    _curSrc = src;
                    _target = item;
                    Reserved.Add(item);
                    SetState(L.T("goes for ", "идёт за ") + PrefabName(item.gameObject));
                    return true;
                }
            }
            return false;
        }

        private bool StartFrom(ChainCell s, ChainCell d)
        {
            if (s.Kind == CellKind.Chest)
            {
                Container ch = FindChest(s);
                // The cell is an explicit target, so a private chest passes here.
                if (ch == null || !IsUsableChest(ch, true)) return false;
                string prefab;
                int amount;
                // The destination is checked twice. ChestTake needs some capacity for the item;
                // PickDest then picks the concrete object.
                if (!ChestTake(s, ch, d, out prefab, out amount)) return false;
                ChainCell dest;
                int cap;
                // The source object itself is excluded, so a chest area cannot feed itself.
                if (!PickDest(d, ch.transform.position, prefab, amount, true, s, out dest, out cap)) return false;
                _curSrc = s;
                _curDst = dest;
                _pick = PickMode.Chest;
                _pickChest = ch;
                SetState(L.T("goes to a chest for ", "идёт к сундуку за ") + MoonassChain.ItemLabel(prefab));
                return true;
            }
            HashSet<string> names;
            Vector3 center;
            float radius;
            Pickable bush;
            if (!GroundSource(s, out names, out center, out radius, out bush)) return false;
            ItemDrop item = FindGroundItem(names, center, radius);
            if (item != null)
            {
                // Only the nearest matching item is tried. If its stack finds no room, the pair
                // does not start.
                if (DestCapacity(d, PrefabName(item.gameObject), item.m_itemData.m_stack, true) <= 0) return false;
                _curSrc = s;
                _target = item;
                Reserved.Add(item);
                SetState(L.T("goes for ", "идёт за ") + PrefabName(item.gameObject));
                return true;
            }
            // A bush is picked only when nothing suitable lies on the ground, and only a bush that
            // is neither ignored by this worker nor reserved by any worker.
            if (bush != null && CanPick(bush) && !_ignoreBush.ContainsKey(bush) && !ReservedBushes.Contains(bush))
            {
                // Empty prefab asks only whether the destination has any room, since the bush's
                // yield is not known yet.
                if (DestCapacity(d, "", 1, true) <= 0) return false;
                _curSrc = s;
                _bush = bush;
                ReservedBushes.Add(bush);
                SetState(L.T("goes to a bush: ", "идёт к кусту: ") + PrefabName(bush.gameObject));
                return true;
            }
            return false;
        }

        /// <summary>Where a station or bush source drops its items: which prefabs, around which point and how far.</summary>
        private static bool GroundSource(ChainCell s, out HashSet<string> names, out Vector3 center, out float radius, out Pickable bush)
        {
            names = null;
            center = s.Pos;
            radius = 0f;
            bush = null;
            // Station source: the outputs of its conversions that the cell allows, searched around
            // its output point.
            if (s.Kind == CellKind.Station)
            {
                Smelter sm = FindSmelter(s);
                if (sm == null) return false;
                names = SmelterOutputs(sm);
                names.RemoveWhere(n => !s.Allows(n));
                center = sm.m_outputPoint != null ? sm.m_outputPoint.position : sm.transform.position;
                radius = ZenvidexPlugin.StationRadius.Value;
                return names.Count > 0;
            }
            // Bush source: its single item prefab, collected within 3.5 m of the bush.
            if (s.Kind == CellKind.Bush)
            {
                bush = FindBush(s);
                if (bush == null || bush.m_itemPrefab == null) return false;
                if (!s.Allows(bush.m_itemPrefab.name)) return false;
                names = new HashSet<string> { bush.m_itemPrefab.name };
                center = bush.transform.position;
                radius = 3.5f;
                return true;
            }
            // Chests and any other kind are never a ground source.
            return false;
        }


        private int _pairIdx;
        private Pickable _bush;                        // bush pickup mode
        private float _nextCheck;
        private ChainCell _curSrc;
        private ChainCell _curDst;
        private bool _idle;

        // Pickup from a source chest
        private MoonassWorker.PickMode _pick;
        private Container _pickChest;
        private float _stateTimer;
        /// <summary>
        /// Bound once, by signature, through AccessTools into a delegate, so no reflection happens
        /// per call.
        /// </summary>
        private static readonly Func<BaseAI, float, Vector3, float, bool, bool> MoveToDelegate =
            AccessTools.MethodDelegate<Func<BaseAI, float, Vector3, float, bool, bool>>(
                AccessTools.Method(typeof(BaseAI), "MoveTo", new[] { typeof(float), typeof(Vector3), typeof(float), typeof(bool) }));
        /// <summary>
        /// Read through reflection; CanPick checks it alongside the ZDO flag.
        /// </summary>
        private static readonly FieldInfo PickedField = AccessTools.Field(typeof(Pickable), "m_picked");

        // Delivery: the destination object, whether it is known to accept the cargo, and timers
        private ItemDrop _target;                        // ground mode
        private Container _deliverChest;
        private Smelter _deliverSmelter;
        private bool _deliverReady;            // already checked there is a place → right away to the destination, do not search again
        private float _nextDeliverTry;         // when to check again that there is a place/condition
        private float _fullWarnAt;             // when to warn again that it is full
        private bool _carryPairOk;             // which pair the cargo fits — decided once and kept
        private bool _hasCarryDest;
        private ChainCell _carryDest;          // where we are carrying
        private float _noDestWarnAt;           // warning-spam limit

        // Breaking the chain: a pair was in the chain and its cell is no longer there (chest/furnace/pickup removed)
        private const float BreakDelay = 5f;    // checks every second, so the cell does not "disappear" for an instant
        private const float BreakGrace = 20f;   // after spawning, while the world is still loading, how long to wait before reporting the break
        private static readonly System.Reflection.MethodInfo AreaReadyMethod =
            AccessTools.Method(typeof(ZNetScene), "IsAreaReady", new[] { typeof(Vector3) });

        // The cargo waits this long for a place at the destination, then goes back
        private const float CargoWaitLimit = 15f;          // no place for this long → home
        private float _bornAt;                 // so that he does not report a break before the world loads
        private float _nextBreakCheck;
        private bool _goHome;                  // the chain broke — go home, until there is a new chain

        // Returning cargo that could not be delivered
        private MoonassWorker.ReturnMode _return;
        private float _cargoWait;
        private Container _returnChest;
        private ChainCell _returnSrc;

        // Movement and stuck detection
        private Vector3 _lastPos;
        private float _stuckCheck;
        private int _stuckCount;
        private bool _following;

        // === speech: an emote reaction for everyone nearby ============================
        private const string SayRpc = "MoonassSay";

        private float BodyScale
        {
            // Clamped to 0.3..2, so a configured 5 becomes 2.
            get { return Mathf.Clamp((IsKarlan ? ZenvidexPlugin.KarlanScale : ZenvidexPlugin.MoonassScale).Value, 0.3f, 2f); }
        }
        /// <summary>
        /// Checked by the game object's name prefix, so a spawned instance whose name carries a
        /// suffix still matches.
        /// </summary>
        public bool IsKarlan { get { return gameObject.name.StartsWith("Karlan"); } }
        public string Noun { get { return IsKarlan ? L.T("Karlan", "Карлан") : L.T("Moonass", "Лунопопик"); } }
        public string NounGen { get { return IsKarlan ? L.T("Karlan", "Карлана") : L.T("Moonass", "Лунопопика"); } }


        // The nearest bush (Pickable with an item) at the spot
        internal static Pickable FindBushAt(Vector3 pos)
        {
            Pickable best = null;
            float d = float.MaxValue;
            // All layers, triggers included, within 1.5 m. Only Pickables that give an item count;
            // the nearest is chosen by squared distance.
            foreach (Collider c in Physics.OverlapSphere(pos, 1.5f, ~0, QueryTriggerInteraction.Collide))
            {
                Pickable p = c.GetComponentInParent<Pickable>();
                if (p == null || p.m_itemPrefab == null) continue;
                float dd = (p.transform.position - pos).sqrMagnitude;
                if (dd < d)
                {
                    d = dd;
                    best = p;
                }
            }
            return best;
        }

        // The "while" condition of a pair: the pair works only while its chest or station meets it.
        private bool GuardOk(int p)
        {
            // A pair without a guard entry always passes.
            if (p < 0 || p >= _guards.Count) return true;
            ChainCell g = _guards[p];
            // With no object, no condition, Space, or no item, the guard never blocks.
            if (!g.IsSet || g.Cond == CellCond.None || g.Cond == CellCond.Space || string.IsNullOrEmpty(g.Item))
                return true;
            int have;
            if (g.Kind == CellKind.Chest)
            {
                Container ch = FindChest(g);
                Inventory inv = (ch != null) ? ch.GetInventory() : null;
                // A guard object that is not loaded, or is gone, pauses the pair.
                if (inv == null) return false;
                have = TotalOf(inv.GetAllItems(), g.Item);
            }
            else if (g.Kind == CellKind.Station)
            {
                Smelter sm = FindSmelter(g);
                if (sm == null) return false;
                have = StationCount(sm, g.Item);
            }
            else return true;
            switch (g.Cond)
            {
                case CellCond.Has: return have >= 1;
                // Strict comparisons: More 10 passes from 11 up, Less 50 passes up to 49.
                case CellCond.More: return have > g.Count;
                case CellCond.Less: return have < g.Count;
            }
            return true;
        }

        /// <summary>Which prefabs to gather for a pair of bushes: all (Items) or one (Item).
        /// A forbidden one is never gathered, even if it is the only thing lying around.</summary>
        private static HashSet<string> BushWanted(ChainCell c)
        {
            HashSet<string> set = new HashSet<string>();
            // A list in Items wins over the single Item. Empty entries from stray commas are
            // dropped.
            if (!string.IsNullOrEmpty(c.Items))
            {
                foreach (string s in c.Items.Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries))
                    if (c.Allows(s)) set.Add(s);
            }
            else if (!string.IsNullOrEmpty(c.Item) && c.Allows(c.Item)) set.Add(c.Item);
            return set;
        }

        /// <summary>Why the chest does not pass as a source — for the log.</summary>
        private static string WhyNoTake(ChainCell s, Container ch)
        {
            if (s.Cond == CellCond.None || s.Item == "") return L.T("no condition: the chest has no stackable item that the destination would accept now. ", "без условия: в сундуке нет стопкуемого предмета, который приёмник сейчас примет. ");
            if (MaxStackOf(s.Item) <= 1) return L.F("{0} does not stack, such items are not carried. ", "{0} нестопкуемый, такие предметы не переносятся. ", s.Item);
            Inventory inv = ch.GetInventory();
            int have = (inv != null) ? TotalOf(inv.GetAllItems(), s.Item) : 0;
            return have == 0 ? L.F("the source chest has no {0}. ", "в сундуке-источнике нет {0}. ", s.Item)
                             : L.F("condition not met ({0} {1} {2}, the chest has {3}). ", "условие не выполнено ({0} {1} {2}, в сундуке {3}). ", s.Cond, s.Item, s.Count, have);
        }

        /// <summary>How many in total of this prefab are in an inventory.</summary>
        private static int TotalOf(List<ItemDrop.ItemData> items, string prefab)
        {
            int sum = 0;
            foreach (ItemDrop.ItemData it in items)
                if (it.m_dropPrefab != null && it.m_dropPrefab.name == prefab)
                    sum += it.m_stack;
            return sum;
        }

        /// <summary>The maximum stack size of the prefab, 0 if it is unknown.</summary>
        internal static int MaxStackOf(string prefab)
        {
            GameObject pf = (ZNetScene.instance != null) ? ZNetScene.instance.GetPrefab(prefab) : null;
            ItemDrop id = (pf != null) ? pf.GetComponent<ItemDrop>() : null;
            // 0 for an unknown prefab, which callers treat the same as non-stacking.
            return id != null ? id.m_itemData.m_shared.m_maxStackSize : 0;
        }

        /// <summary>
        /// Which item and how many he takes from the source chest for the pair. Without a condition — the first
        /// stackable item the destination accepts now. With "has"/"less" — the whole amount (up to a stack),
        /// with "more" — only the surplus above the count. Items that do not stack are never carried.
        /// </summary>
        private static bool ChestTake(ChainCell c, Container ch, ChainCell d, out string prefab, out int amount)
        {
            prefab = "";
            amount = 0;
            Inventory inv = ch.GetInventory();
            if (inv == null) return false;
            List<ItemDrop.ItemData> items = inv.GetAllItems();
            // No condition: the first stackable item, in inventory order, that the source allows
            // and the destination takes now.
            if (c.Cond == CellCond.None || c.Item == "")
            {
                // no condition — take only an item that really goes into the chosen destination.
                foreach (ItemDrop.ItemData it in items)
                {
                    if (it.m_dropPrefab == null || it.m_shared.m_maxStackSize <= 1) continue;
                    prefab = it.m_dropPrefab.name;
                    if (!c.Allows(prefab)) continue;
                    // All stacks of that prefab together, capped at one full stack: 120 pieces
                    // with a max of 50 give 50.
                    amount = Mathf.Min(TotalOf(items, prefab), it.m_shared.m_maxStackSize);
                    if (amount > 0 && DestCapacity(d, prefab, amount) > 0) return true;
                }
                return false;
            }
            // With a condition, only the condition's item is ever taken.
            int max = MaxStackOf(c.Item);
            if (max <= 1) return false;                            // does not stack — such items are not carried
            if (!c.Allows(c.Item)) return false;                   // the source forbids its own item
            int have = TotalOf(items, c.Item);
            bool ok;
            switch (c.Cond)
            {
                case CellCond.Has: ok = have >= 1; break;
                case CellCond.More: ok = have > c.Count; break;
                // Less also needs at least one piece to carry.
                case CellCond.Less: ok = have < c.Count && have >= 1; break;
                default: ok = false; break;
            }
            if (!ok) return false;
            prefab = c.Item;
            // More moves only the surplus: with Count 100, having 120 gives 20, and having 300 is
            // clamped to one stack. Has and Less move everything up to one stack.
            amount = Mathf.Clamp(c.Cond == CellCond.More ? have - c.Count : have, 1, max);
            return true;
        }

        /// <summary>
        /// How many pieces of this item the destination can take.
        /// Destination chest: free space and the condition "more"/"less"/"has" (a chest with no condition accepts everything that fits).
        /// Furnace: a fuel slot for fuel, a place in the ore queue for ore.
        /// "countIncoming" — when deciding to PICK UP an item: items other moon masses already carry to this destination
        /// are taken off from free space and from the "less" deficit, otherwise they would be picked up twice.
        /// When delivering it is NOT counted (carrying the item there is the whole point).
        /// </summary>
        private static int DestCapacity(ChainCell d, string prefab, int want, bool countIncoming = true)
        {
            // Area: the best single object, stopping early once one takes the whole amount.
            if (d.IsArea)
            {
                int best = 0;
                foreach (ChainCell o in Variants(d, d.Pos))
                {
                    best = Mathf.Max(best, DestCapacityOne(o, prefab, want, countIncoming));
                    if (best >= want) break;
                }
                return best;
            }
            return DestCapacityOne(d, prefab, want, countIncoming);
        }

        /// <summary>
        /// Where to carry the cargo: the nearest object of the cell that accepts it, returned as a concrete chest or furnace.
        /// </summary>
        private static bool PickDest(ChainCell d, Vector3 from, string prefab, int want, bool countIncoming,
                                     ChainCell avoid, out ChainCell dest, out int cap)
        {
            // Defaults to the cell itself; the result counts only when cap > 0.
            dest = d;
            cap = 0;
            foreach (ChainCell o in Variants(d, from))
            {
                // never back into the object it was taken from — it would wander back and forth between two chests.
                if (avoid.IsSet && SameObject(o, avoid)) continue;
                int c = DestCapacityOne(o, prefab, want, countIncoming);
                // Strict >, so among equal capacities the nearer object stays chosen. Any object
                // taking the whole amount ends the search.
                if (c > cap)
                {
                    cap = c;
                    dest = o;
                    if (cap >= want) break;
                }
            }
            return cap > 0;
        }

        /// <summary>Objects of the cell's kind inside the area, scanned at most once a second per area.
        /// Bushes must carry an allowed prefab; chests must be usable; stations must be networked.</summary>
        internal static List<Component> AreaObjects(ChainCell c)
        {
            // A single bush prefab is used as a filter only when no Items list is given.
            string prefab = (c.Kind == CellKind.Bush && c.Item != null && string.IsNullOrEmpty(c.Items)) ? c.Item : "";
            // Positions and radius are rounded to 0.1 m in the key, so cells closer than that
            // share one scan.
            string key = string.Format(CultureInfo.InvariantCulture, "{0}:{1:0.#}:{2:0.#}:{3:0.#}:{4:0.#}:{5}:{6}:{7}",
                (int)c.Kind, c.Pos.x, c.Pos.y, c.Pos.z, c.Radius, prefab, c.Items, c.Not);
            AreaScan hit;
            // Cached lists are shared between callers and must not be changed.
            if (AreaCache.TryGetValue(key, out hit) && Time.time - hit.At < 1f) return hit.Objects;
            // Past 64 keys, the whole cache is dropped rather than trimmed.
            if (AreaCache.Count > 64) AreaCache.Clear();
            List<Component> objects = new List<Component>();
            HashSet<Component> seen = new HashSet<Component>();
            float r2 = c.Radius * c.Radius;
            foreach (Collider col in Physics.OverlapSphere(c.Pos, c.Radius, ~0, QueryTriggerInteraction.Collide))
            {
                Component o = null;
                if (c.Kind == CellKind.Chest)
                {
                    Container ch = col.GetComponentInParent<Container>();
                    // Areas never pick up private chests; those need an explicit single cell.
                    if (ch != null && IsUsableChest(ch, false)) o = ch;
                }
                else if (c.Kind == CellKind.Station)
                {
                    Smelter sm = col.GetComponentInParent<Smelter>();
                    ZNetView v = (sm != null) ? sm.GetComponent<ZNetView>() : null;
                    if (v != null && v.IsValid()) o = sm;
                }
                else if (c.Kind == CellKind.Bush)
                {
                    Pickable p = col.GetComponentInParent<Pickable>();
                    if (p != null && p.m_itemPrefab != null && (prefab == "" || p.m_itemPrefab.name == prefab)
                        && c.Allows(p.m_itemPrefab.name)) o = p;
                }
                // One entry per object, even when several colliders belong to it.
                if (o == null || !seen.Add(o)) continue;
                if ((o.transform.position - c.Pos).sqrMagnitude > r2) continue;   // the collider may reach in while the object is outside
                objects.Add(o);
            }
            AreaCache[key] = new AreaScan { At = Time.time, Objects = objects };
            return objects;
        }

        /// <summary>Everything he might actually go for: the cell itself when it is one object, otherwise each object
        /// of the area as its own cell, nearest first.</summary>
        private static List<ChainCell> Variants(ChainCell c, Vector3 from)
        {
            List<ChainCell> v = new List<ChainCell>();
            if (!c.IsArea) { v.Add(c); return v; }
            // Destroyed objects are skipped, and the nearest to "from" comes first. Each copy
            // keeps the cell's kind, items and conditions but is bound to one object by id and
            // position.
            foreach (Component o in AreaObjects(c).Where(x => x != null).OrderBy(x => (x.transform.position - from).sqrMagnitude))
            {
                ChainCell t = c;
                t.Pos = o.transform.position;
                t.Id = IdOf(o);
                t.Radius = 0f;
                v.Add(t);
            }
            return v;
        }

        /// <summary>Whether a cell covers an object: an area by kind and distance, a single cell only the same object.</summary>
        private static bool Covers(ChainCell cell, ChainCell obj)
        {
            if (!cell.IsArea) return SameObject(cell, obj);
            // 0.1 m of slack on the radius.
            return cell.Kind == obj.Kind && Vector3.Distance(cell.Pos, obj.Pos) <= cell.Radius + 0.1f;
        }

        /// <summary>One concrete destination (a fixed chest or furnace).</summary>
        private static int DestCapacityOne(ChainCell d, string prefab, int want, bool countIncoming)
        {
            if (d.Kind == CellKind.Chest)
            {
                Container ch = FindChest(d);
                if (ch == null || !IsUsableChest(ch, true)) return 0;
                Inventory inv = ch.GetInventory();
                if (inv == null) return 0;
                // int.MaxValue means the condition does not limit the amount.
                int allowed = int.MaxValue;                             // what the condition still passes
                if (d.Cond != CellCond.None && d.Item != "")
                {
                    if (prefab != "" && prefab != d.Item) return 0;     // a chest with a condition takes only its own item
                    int have = TotalOf(inv.GetAllItems(), d.Item);
                    if (d.Cond == CellCond.Has && have < 1) return 0;
                    if (d.Cond == CellCond.More && have <= d.Count) return 0;
                    if (d.Cond == CellCond.Less)
                    {
                        // Incoming counts toward Less: Count 100, with 80 inside and 15 on the
                        // way, leaves 5 allowed.
                        if (countIncoming) have += Incoming(d, null, d.Item);
                        if (have >= d.Count) return 0;                   // already has enough
                        allowed = d.Count - have;
                    }
                }
                // The result can be int.MaxValue when no condition limits it.
                if (prefab == "")                                       // empty hand, only the very fact of space
                    return inv.GetEmptySlots() > 0 ? allowed : 0;
                want = Mathf.Min(want, allowed);
                ItemDrop.ItemData data = MakeCarryData(prefab, want);
                if (data == null) return 0;
                // The answer is all of want, 1, or 0. A stack that only partly fits reports 1.
                if (inv.CanAddItem(data)) return want;
                data.m_stack = 1;                                       // the whole amount does not fit? maybe one piece does
                return inv.CanAddItem(data) ? 1 : 0;
            }
            if (d.Kind == CellKind.Station)
            {
                Smelter sm = FindSmelter(d);
                if (sm == null) return 0;
                // Returns int.MaxValue whenever there is any fuel or ore room.
                if (prefab == "")                                       // empty hand: just room for fuel or ore
                    return (OreSpace(sm) > 0 || FuelSpace(sm) > 0) ? int.MaxValue : 0;
                int space = SmelterSpace(sm, prefab);
                // destination CONDITION — on the amount that is IN the station
                if (d.Cond != CellCond.None && d.Cond != CellCond.Space && !string.IsNullOrEmpty(d.Item) && prefab == d.Item)
                {
                    int inSm = StationCount(sm, prefab);
                    if (d.Cond == CellCond.Has && inSm < 1) return 0;
                    if (d.Cond == CellCond.More && inSm <= d.Count) return 0;
                    if (d.Cond == CellCond.Less)
                    {
                        if (inSm >= d.Count) return 0;                   // already has enough
                        // Less caps the space: Count 10 with 4 inside allows at most 6.
                        space = Mathf.Min(space, d.Count - inSm);
                    }
                }
                // minus what is already on the way to it, and only when enough room is left
                if (countIncoming)
                {
                    space -= Incoming(d, sm, prefab);
                    // After subtracting what is on the way, at least MinStationSpace pieces of
                    // room must remain, but never more than the station holds. With a setting of
                    // 5, 8 free and 4 incoming, 4 remain, so 0 is returned; with maxOre 3 the bar
                    // is 3.
                    int need = IsFuel(sm, prefab) ? Mathf.FloorToInt(sm.m_maxFuel) : sm.m_maxOre;
                    if (space < Mathf.Min(ZenvidexPlugin.MinStationSpace.Value, need)) return 0;
                }
                // Never negative, and never more than asked.
                return Mathf.Clamp(space, 0, want);
            }
            return 0;
        }

        /// <summary>
        /// How many pieces of this item moon masses already carry to the given destination.
        /// For a station, fuel is counted for fuel and ore for ore.
        /// </summary>
        private static int Incoming(ChainCell d, Smelter sm, string prefab)
        {
            int sum = 0;
            // Includes this worker's own cargo; that is why delivering callers pass countIncoming
            // false.
            foreach (MoonassWorker w in All)
            {
                if (w == null || w._nview == null || !w._nview.IsValid()) continue;
                ZDO z = w._nview.GetZDO();
                string c = z.GetString(CarryKey, "");
                if (c == "") continue;
                if (sm != null)
                {
                    bool fuel = IsFuel(sm, prefab);
                    // For a station, any ore counts against ore room, whatever its prefab, because
                    // OreSpace is one shared queue.
                    if (fuel != IsFuel(sm, c)) continue;            // fuel is counted only for fuel, ore only for ore
                    if (!fuel && !IsOre(sm, c)) continue;
                }
                else if (c != prefab) continue;
                ChainCell dest;
                if (w.CarryDest(z, out dest) && SameObject(dest, d))
                    sum += z.GetInt(CarryStackKey, 1);
            }
            return sum;
        }

        // the destination the cargo is carried to, from "moonass_carry_dest";
        // parsed again only when the text changes.
        private string _destRaw;
        private ChainCell _destCell;
        private bool CarryDest(ZDO z, out ChainCell dest)
        {
            string raw = z.GetString(CarryDestKey, "");
            if (raw != _destRaw)
            {
                _destRaw = raw;
                List<ChainCell> cells = MoonassChain.Parse(raw);
                // Empty or unparsable text gives an unset cell, and the method returns false.
                _destCell = cells.Count > 0 ? cells[0] : default(ChainCell);
            }
            dest = _destCell;
            return _destCell.IsSet;
        }

        private static bool IsFuel(Smelter sm, string prefab)
        { return sm.m_fuelItem != null && sm.m_fuelItem.gameObject.name == prefab; }

        private static bool IsOre(Smelter sm, string prefab)
        {
            if (sm.m_conversion == null) return false;
            foreach (Smelter.ItemConversion conv in sm.m_conversion)
                if (conv != null && conv.m_from != null && conv.m_from.gameObject.name == prefab) return true;
            return false;
        }

        private static ZDO SmelterZdo(Smelter sm)
        {
            ZNetView v = sm.GetComponent<ZNetView>();
            return (v != null && v.IsValid()) ? v.GetZDO() : null;
        }

        /// <summary>How many pieces of this item are already in the station: fuel (in the fireplace) or ore (in the queue),
        /// read from the station's ZDO.</summary>
        internal static int StationCount(Smelter sm, string prefab)
        {
            ZDO z = SmelterZdo(sm);
            if (z == null) return 0;
            // Fuel is stored as a float, so 7.9 counts as 7.
            if (IsFuel(sm, prefab)) return Mathf.FloorToInt(z.GetFloat("fuel", 0f));
            if (!IsOre(sm, prefab)) return 0;
            int queued = z.GetInt("queued", 0), n = 0;
            // Ore is the number of queue entries item0..item(queued-1) that name this prefab: a
            // queue of a, b, a gives 2 for a.
            for (int i = 0; i < queued; i++)
                if (z.GetString("item" + i, "") == prefab) n++;
            return n;
        }

        private static int OreSpace(Smelter sm)
        {
            ZDO z = SmelterZdo(sm);
            // Never below 0.
            return z != null ? Mathf.Max(0, sm.m_maxOre - z.GetInt("queued", 0)) : 0;
        }

        private static int FuelSpace(Smelter sm)
        {
            if (sm.m_fuelItem == null) return 0;       // does not burn at all — nothing fits into it
            ZDO z = SmelterZdo(sm);
            // maxFuel 10 with 7.5 inside gives 2 free.
            return z != null ? Mathf.Max(0, Mathf.FloorToInt(sm.m_maxFuel - z.GetFloat("fuel", 0f))) : 0;
        }

        private static int SmelterSpace(Smelter sm, string prefab)
        {
            if (IsFuel(sm, prefab)) return FuelSpace(sm);
            if (IsOre(sm, prefab)) return OreSpace(sm);
            // Neither fuel nor ore: the station takes none.
            return 0;
        }

        /// <summary>
        /// The station's RPC names: the game names them differently between versions
        /// (AddOre/RPC_AddOre, AddFuel/RPC_AddFuel).
        /// </summary>
        private static readonly string OreRpc = AccessTools.Method(typeof(Smelter), "RPC_AddOre") != null ? "RPC_AddOre" : "AddOre";

        /// <summary>
        /// Both names are chosen once, when the class initialises.
        /// </summary>
        private static readonly string FuelRpc = AccessTools.Method(typeof(Smelter), "RPC_AddFuel") != null ? "RPC_AddFuel" : "AddFuel";
        private static readonly HashSet<string> _rpcLogged = new HashSet<string>();

        /// <summary>
        /// The RPC arguments built from the method's own parameters, by type: the same game method has different
        /// signatures in different versions. The leading sender parameter, when there is one, is left out.
        /// The signature is logged once per RPC.
        /// </summary>
        private static object[] SmelterRpcArgs(string rpc, string prefab, bool fuel)
        {
            MethodInfo m = AccessTools.Method(typeof(Smelter), rpc);
            // When the method is not found, ore gets just the prefab name and fuel gets no
            // arguments.
            if (m == null) return fuel ? new object[0] : new object[] { prefab };

            ParameterInfo[] ps = m.GetParameters();
            // Example: a method taking (long sender, string item) gets { prefab }.
            int skip = (ps.Length > 0 && ps[0].ParameterType == typeof(long)) ? 1 : 0;
            object[] args = new object[ps.Length - skip];
            string sig = "";
            for (int i = skip; i < ps.Length; i++)
            {
                Type t = ps[i].ParameterType;
                object v;
                // Other parameter types get fixed values: false for bool, 1 for int and float,
                // otherwise the default value or null.
                if (t == typeof(string)) v = prefab;                       // the one thing worth knowing: WHICH item
                else if (t == typeof(bool)) v = false;
                else if (t == typeof(int)) v = 1;
                else if (t == typeof(float)) v = 1f;
                else v = t.IsValueType ? Activator.CreateInstance(t) : null;
                args[i - skip] = v;
                sig += (sig.Length > 0 ? ", " : "") + t.Name + " " + ps[i].Name;
            }
            // HashSet.Add is true only the first time, so each signature is logged once.
            if (_rpcLogged.Add(rpc))
                ZenvidexPlugin.Log.LogInfo(L.F("[chain] station call {0}({1})", "[цепочка] вызов станка {0}({1})", rpc, sig));
            return args;
        }

        // Puts up to count pieces into the station, one RPC call per piece; if the RPC fails once,
        // from then on the items are written into the station's ZDO directly.
        // Returns how many went in.
        private static bool _oreRpcBroken;
        private static bool _fuelRpcBroken;

        private int SmelterAdd(Smelter sm, string prefab, int count)
        {
            ZNetView nview = sm.GetComponent<ZNetView>();
            if (nview == null || !nview.IsValid()) return 0;
            // The station is claimed so this peer may invoke it and write its ZDO.
            nview.ClaimOwnership();
            bool fuel = IsFuel(sm, prefab);
            int space = fuel ? FuelSpace(sm) : OreSpace(sm);
            // Never more than the free space read before the loop.
            int n = Mathf.Min(count, space);
            string rpc = fuel ? FuelRpc : OreRpc;
            for (int i = 0; i < n; i++)
            {
                bool rpcBad = fuel ? _fuelRpcBroken : _oreRpcBroken;
                if (!rpcBad)
                {
                    try { nview.InvokeRPC(rpc, SmelterRpcArgs(rpc, prefab, fuel)); }
                    catch (Exception ex)
                    {
                        // The flag is static. After one failure, every worker in this process
                        // writes directly from then on, for fuel and ore separately.
                        if (fuel) _fuelRpcBroken = true; else _oreRpcBroken = true;
                        // Set here so the failed piece is still added directly in this same pass.
                        rpcBad = true;
                        ZenvidexPlugin.Log.LogWarning(L.F("[chain] station call {0} failed ({1}: {2}), putting items in directly from now on", "[цепочка] вызов станка {0} не сработал ({1}: {2}), дальше кладём напрямую", rpc, ex.GetType().Name, ex.Message));
                    }
                }
                if (rpcBad) SmelterDirectAdd(sm, prefab, fuel);          // directly into "items"/"queued" of the ZDO, "fuel" for the fuel
            }
            // how many actually went in: free space before and after
            int spaceAfter = fuel ? FuelSpace(sm) : OreSpace(sm);
            // Counted by the drop in free space, not by the number of calls: 10 free before and 4
            // after means 6.
            return Mathf.Max(0, space - spaceAfter);
        }

        // what the game's own add RPC does with the item, written straight into the station's ZDO
        private static void SmelterDirectAdd(Smelter sm, string prefab, bool fuel)
        {
            ZDO z = SmelterZdo(sm);
            if (z == null) return;
            if (fuel) z.Set("fuel", z.GetFloat("fuel", 0f) + 1f);
            else
            {
                // Appended at index queued; then the count grows by one.
                int q = z.GetInt("queued", 0);
                z.Set("item" + q, prefab);
                z.Set("queued", q + 1);
            }
        }

        private void PickupTick(float dt, ZDO zdo)
        {
            // Order: bush, then ground item, otherwise a chest pickup.
            if (_bush != null) { BushTick(dt); return; }
            if (_target != null) { TargetTick(dt, zdo); return; }
            ChestPickTick(dt, zdo);
        }

        /// <summary>The pair is skipped for some time (the source could not be reached). Checked in ChainTick.</summary>
        private void BlockPair()
        {
            // FollowTeleport is 30, so the pair is blocked for 30 s.
            _pairBlock[_pairIdx] = Time.time + FollowTeleport;
        }

        private void ChestPickTick(float dt, ZDO zdo)
        {
            Container ch = _pickChest;
            ZNetView nv = (ch != null) ? ch.GetComponent<ZNetView>() : null;
            // If the chest is gone or not networked, the pickup is dropped without blocking the
            // pair.
            if (ch == null || nv == null || !nv.IsValid()) { ReleasePickup(); return; }

            _stateTimer += dt;
            float dd = Vector3.Distance(transform.position, ch.transform.position);
            // The 25 s include time spent waiting at an open chest, since that wait does not reset
            // the timer.
            if (_stateTimer > 25f)
            {
                ZenvidexPlugin.Log.LogWarning(L.F("{0} {1}: cannot reach the source chest, skips the pair for 30 s", "{0} {1}: не может дойти до сундука-источника, пропускает пару на 30 с", Noun, Tag));
                BlockPair();
                ReleasePickup();
                return;
            }
            // He has arrived either by reaching 2 m, or after two stuck counts within 4.5 m.
            if (!Go(dt, ch.transform.position, 2f) && !(_stuckCount >= 2 && dd < 4.5f)) return;
            _ai.StopMoving();
            // while the chest is OPEN, nothing is taken out of it — he does not take the item out from under the player.
            if (ch.IsInUse()) { SetState(L.T("waits: the chest is open", "ждёт: сундук открыт")); return; }
            ChainCell src = _curSrc;
            ChainCell dst = _curDst;
            string carry;
            int stack;
            // Re-evaluated on arrival, since the contents may have changed on the way.
            if (!ChestTake(src, ch, dst, out carry, out stack)) { ReleasePickup(); return; }
            stack = Mathf.Min(stack, DestCapacity(dst, carry, stack));   // not more than the destination takes
            if (stack <= 0) { ReleasePickup(); return; }
            // Ownership comes before taking from the chest.
            nv.ClaimOwnership();
            Inventory inv = ch.GetInventory();
            string itemName = null;
            foreach (ItemDrop.ItemData it in inv.GetAllItems())            // CountItems/RemoveItem take the SHARED name
            {
                if (it.m_dropPrefab != null && it.m_dropPrefab.name == carry) { itemName = it.m_shared.m_name; break; }
            }
            if (itemName == null) { ReleasePickup(); return; }
            // counts how many were ACTUALLY taken — the cargo must be exactly the pieces that left the chest.
            int before = inv.CountItems(itemName);
            inv.RemoveItem(itemName, stack, -1, true);
            stack = before - inv.CountItems(itemName);
            if (stack <= 0) { ReleasePickup(); return; }
            zdo.Set(CarryKey, carry);
            zdo.Set(CarryStackKey, stack);
            // Destination and source go into the ZDO before the pickup is released, so a reload or
            // a new owner resumes the delivery.
            RememberCarryDest(dst);
            RememberCarrySource(src);                                    // in case the destination is full: back to this chest
            ReleasePickup();
            ResetStuck();
            _deliverReady = false;
            _nextDeliverTry = 0f;                                         // check the destination right away
            SetState(L.F("carries {0} x{1}", "несёт {0} x{1}", carry, stack));
            ZenvidexPlugin.Log.LogInfo(L.F("[chain] {0}: pair {1}: took {2} x{3} from the chest", "[цепочка] {0}: пара {1}: взял из сундука {2} x{3}", Tag, _pairIdx + 1, carry, stack));
        }

        private void TargetTick(float dt, ZDO zdo)
        {
            _stateTimer += dt;
            ZNetView nv = _target.GetComponent<ZNetView>();
            if (nv == null || !nv.IsValid()) { ReleasePickup(); return; }
            // After 20 s or 3 stuck counts, this worker skips the item for 60 s.
            if (_stateTimer > 20f || _stuckCount >= 3)
            {
                ZenvidexPlugin.Log.LogWarning(L.F("{0} {1}: cannot reach {2}, skips it for 60 s", "{0} {1}: не может дойти до {2}, пропускает его на 60 с", Noun, Tag, PrefabName(_target.gameObject)));
                _ignore[_target] = Time.time + 60f;
                ReleasePickup();
                // Searches again in 0.5 s instead of waiting the idle interval.
                _nextCheck = Time.time + 0.5f;
                return;
            }
            if (!Go(dt, _target.transform.position, 1.5f)) return;

            string prefab = PrefabName(_target.gameObject);
            int stack = _target.m_itemData.m_stack;
            stack += AbsorbNearby(_target, prefab, stack);       // what is lying right next to it, of the same sort
            // Owns the ground item so it can be destroyed.
            nv.ClaimOwnership();
            zdo.Set(CarryKey, prefab);
            zdo.Set(CarryStackKey, stack);
            // The destination comes from the pair the search chose.
            ChainCell dstPair = GetChain()[_pairs[_pairIdx] + 1];
            if (dstPair.IsArea)                                   // area → to the nearest object that accepts it
            {
                ChainCell pick; int c;
                // countIncoming is false because the item is already in hand. If no object takes
                // it now, the area itself is remembered and resolved during delivery.
                if (PickDest(dstPair, transform.position, prefab, stack, false, default(ChainCell), out pick, out c))
                    dstPair = pick;
            }
            RememberCarryDest(dstPair);
            RememberCarrySource(_curSrc);
            // Destroyed only after the cargo is in the ZDO.
            ZNetScene.instance.Destroy(_target.gameObject);
            ReleasePickup();
            ResetStuck();
            _deliverReady = false;
            _nextDeliverTry = 0f;                                // check the destination right away
            SetState(L.F("carries {0} x{1}", "несёт {0} x{1}", prefab, stack));
            ZenvidexPlugin.Log.LogInfo(L.F("[chain] {0}: pair {1}: picked up {2} x{3} from the ground", "[цепочка] {0}: пара {1}: подобрал с земли {2} x{3}", Tag, _pairIdx + 1, prefab, stack));
        }

        /// <summary>Walks to the bush and picks it; the dropped items are then collected from the ground.</summary>
        private void BushTick(float dt)
        {
            // If the bush is already picked or gone, he searches again soon.
            if (_bush == null || !CanPick(_bush))
            {
                ReleasePickup();
                _nextCheck = Time.time + 0.5f;
                return;
            }
            _stateTimer += dt;
            if (_stateTimer > 20f || _stuckCount >= 3)
            {
                ZenvidexPlugin.Log.LogWarning(L.F("{0} {1}: cannot reach the bush {2}, skips it for 60 s", "{0} {1}: не может дойти до куста {2}, пропускает его на 60 с", Noun, Tag, PrefabName(_bush.gameObject)));
                _ignoreBush[_bush] = Time.time + 60f;
                ReleasePickup();
                _nextCheck = Time.time + 0.5f;
                return;
            }
            if (!Go(dt, _bush.transform.position, 1.8f)) return;

            _ai.StopMoving();
            string prefab = PrefabName(_bush.gameObject);
            _ignoreBush[_bush] = Time.time + 15f;   // not this bush again for a while, so as not to chase in a circle
            try
            {
                // Picked as the worker's own Humanoid. Without one, nothing is picked, but the
                // bush is still ignored for 15 s.
                if (_humanoid != null) _bush.Interact(_humanoid, false, false);
                if (ZenvidexPlugin.Verbose.Value) ZenvidexPlugin.Log.LogInfo(L.F("{0} {1}: picks the bush {2}", "{0} {1}: собирает куст {2}", Noun, Tag, prefab));
            }
            catch (Exception e)
            {
                ZenvidexPlugin.Log.LogWarning(L.F("{0} {1}: could not pick {2}: {3}", "{0} {1}: не удалось собрать {2}: {3}", Noun, Tag, prefab, e.Message));
                _ignoreBush[_bush] = Time.time + 60f;
            }
            ReleasePickup();
            ResetStuck();
            _nextCheck = Time.time + 1f;                     // soon back to the source — the picked items lie there
            SetState(L.T("looks for items", "ищет предметы"));
        }

        /// <summary>Same object: the same kind and either the same id or the same spot.</summary>
        private static bool SameObject(ChainCell a, ChainCell b)
        {
            if (a.Kind != b.Kind) return false;
            // Equal ids decide at once; otherwise positions closer than 0.1 m count as the same
            // object.
            if (!string.IsNullOrEmpty(a.Id) && a.Id == b.Id) return true;
            return (a.Pos - b.Pos).sqrMagnitude < 0.01f;
        }

        private void RememberCarryDest(ChainCell d)
        {
            _carryDest = d;
            _hasCarryDest = true;
            _carryPairOk = true;             // the pair for this cargo is known — do not search again
            if (_nview != null && _nview.IsValid())
                _nview.GetZDO().Set(CarryDestKey, MoonassChain.Format(new List<ChainCell> { d }));
        }

        /// <summary>
        /// The pair the cargo in hand belongs to: first the one whose destination covers the remembered destination,
        /// otherwise the first pair whose destination accepts it now.
        /// Returns false if the cargo fits nothing right now: he waits and tries again later.
        /// </summary>
        private bool ResolveCarryPair(List<ChainCell> chain, string carry, int stack)
        {
            int idx = -1;
            ChainCell stored;
            // After a reload or an owner change, the destination comes from the ZDO.
            if (!_hasCarryDest && CarryDest(_nview.GetZDO(), out stored)) { _carryDest = stored; _hasCarryDest = true; }
            if (_hasCarryDest)                                  // the pair whose destination covers the remembered one
                for (int p = 0; p < _pairs.Count && idx < 0; p++)
                    if (Covers(chain[_pairs[p] + 1], _carryDest)) idx = p;
            for (int p = 0; p < _pairs.Count && idx < 0; p++)    // otherwise the first pair this cargo fits
                if (DestCapacity(chain[_pairs[p] + 1], carry, stack, countIncoming: false) > 0) idx = p;
            if (idx < 0) return false;
            _pairIdx = idx;
            ChainCell d = chain[_pairs[idx] + 1];
            if (d.IsArea && _hasCarryDest && !_carryDest.IsArea && Covers(d, _carryDest))
                RememberCarryDest(_carryDest);                   // the same object — that specific one, so as not to wander back and forth
            else
                RememberCarryDest(d);
            // New pair, so the chest or station is looked up again.
            _deliverChest = null;
            _deliverSmelter = null;
            _deliverReady = false;
            ZenvidexPlugin.Log.LogInfo(L.F("[chain] {0}: will take the cargo {1} x{2} to the destination of pair {3}", "[цепочка] {0}: груз {1} x{2} отнесёт в приёмник пары {3}", Tag, carry, stack, idx + 1));
            return true;
        }

        private void DeliverTick(float dt, ZDO zdo, string carry)
        {
            int stack = zdo.GetInt(CarryStackKey, 1);
            // Cargo whose prefab no longer exists is cleared without dropping anything.
            if (MakeCarryData(carry, 1) == null)
            {
                zdo.Set(CarryKey, "");
                return;
            }
            List<ChainCell> chain = GetChain();
            if (!_deliverReady)                       // while no place is known, the wait for one is counted
            {
                _cargoWait += dt;
                // 15 s without a confirmed place starts the return.
                if (_cargoWait > CargoWaitLimit) { StartReturn(zdo, carry, L.T("the destination does not accept the cargo", "приёмник не принимает груз"), true); return; }
            }
            // Retried at most every 3 s.
            if (!_carryPairOk && Time.time >= _nextDeliverTry && !ResolveCarryPair(chain, carry, stack))
            {
                _nextDeliverTry = Time.time + 3f;
                _ai.StopMoving();
                SetState(L.T("waits: no destination in the chain for ", "ждёт: в цепочке нет приёмника для ") + carry);
                if (Time.time > _noDestWarnAt)
                {
                    _noDestWarnAt = Time.time + 30f;
                    ZenvidexPlugin.Log.LogWarning(L.F("[chain] {0}: holding {1} x{2}, but no destination of the chain accepts it right now", "[цепочка] {0}: в руках {1} x{2}, но ни один приёмник цепочки его сейчас не принимает", Tag, carry, stack));
                }
                return;
            }
            // _pairIdx is the pair set by the pickup or by ResolveCarryPair.
            ChainCell d = chain[_pairs[_pairIdx] + 1];
            if (d.IsArea)                                        // area → the nearest object that accepts it
            {
                ChainCell keep = d;                               // this cargo keeps its own object, otherwise he would wander between objects
                if (_hasCarryDest && !_carryDest.IsArea && Covers(keep, _carryDest)) d = _carryDest;
                // A new object is chosen only while no place is confirmed, at the retry time, and
                // when the kept object has no room.
                if (!_deliverReady && Time.time >= _nextDeliverTry
                    && (d.IsArea || DestCapacityOne(d, carry, stack, false) <= 0))
                {
                    ChainCell o; int c;
                    if (PickDest(keep, transform.position, carry, stack, false, default(ChainCell), out o, out c))
                    {
                        d = o;
                        RememberCarryDest(o);
                        _deliverChest = null;
                        _deliverSmelter = null;
                    }
                }
            }
            if (Time.time < _nextDeliverTry)         // waiting for it to free up — no running back and forth
            {
                _ai.StopMoving();
                return;
            }

            if (!_deliverReady)
            {
                if (DestCapacity(d, carry, stack, countIncoming: false) <= 0)   // the cargo itself is on the way here, so it is not counted
                {
                    _nextDeliverTry = Time.time + 3f;
                    _ai.StopMoving();
                    SetState(L.T("waits: the destination is not ready (condition or no room)", "ждёт: приёмник не готов (условие или нет места)"));
                    if (Time.time > _fullWarnAt)
                    {
                        _fullWarnAt = Time.time + 30f;
                        ZenvidexPlugin.Log.LogWarning(L.F("{0} {1}: the destination is not ready to accept {2} x{3}", "{0} {1}: приёмник не готов принять {2} x{3}", Noun, Tag, carry, stack));
                    }
                    return;
                }
                _deliverReady = true;                // a place appeared — right to the destination
                _cargoWait = 0f;
                ResetStuck();
            }

            // resolve the destination object (chest or furnace by position in the task)
            Vector3 target;
            if (d.Kind == CellKind.Chest)
            {
                // Looked up once per destination and cleared whenever the destination changes.
                if (_deliverChest == null) _deliverChest = FindChest(d);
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
                if (_deliverSmelter == null) _deliverSmelter = FindSmelter(d);
                if (_deliverSmelter == null)
                {
                    _nextDeliverTry = Time.time + 3f;
                    _ai.StopMoving();
                    SetState(L.T("waits: the destination station was not found", "ждёт: станок-приёмник не найден"));
                    return;
                }
                target = _deliverSmelter.transform.position;
            }

            // stuck close to the destination counts as arrived
            float dist = Vector3.Distance(transform.position, target);
            // Arrival distance is 2 m for a chest and 2.5 m for a station. Being stuck twice
            // within 4.5 m also counts as arrived.
            if (!Go(dt, target, d.Kind == CellKind.Chest ? 2f : 2.5f)
                && !(_stuckCount >= 2 && dist < 4.5f))
            {
                // After four stuck counts on the way, the cargo goes back.
                if (_stuckCount >= 4) { StartReturn(zdo, carry, L.T("cannot reach the destination", "не может дойти до приёмника"), true); return; }
                SetState(_stuckCount > 0 ? L.T("goes around an obstacle", "обходит препятствие") : L.F("carries {0} x{1}", "несёт {0} x{1}", carry, stack));
                return;
            }

            _ai.StopMoving();

            // only what the destination accepts goes in; the rest stays in hand.
            int added;
            if (d.Kind == CellKind.Chest)
            {
                // while the destination chest is OPEN — do not put anything into it.
                if (_deliverChest.IsInUse()) { SetState(L.T("waits: the chest is open", "ждёт: сундук открыт")); return; }
                // Capacity is read again on arrival; the cargo itself is not counted.
                int okStack = Mathf.Min(stack, DestCapacity(d, carry, stack, countIncoming: false));
                ItemDrop.ItemData data = (okStack > 0) ? MakeCarryData(carry, okStack) : null;
                Inventory inv = _deliverChest.GetInventory();
                if (data == null || inv == null || !inv.CanAddItem(data))
                {
                    _deliverReady = false;                   // check the place again
                    _nextDeliverTry = Time.time + 3f;        // there is no place — stand and wait, do not run
                    SetState(L.T("waits: no room in the chest", "ждёт: в сундуке нет места"));
                    return;
                }
                ZNetView nv = _deliverChest.GetComponent<ZNetView>();
                // Ownership comes before writing to the chest.
                if (nv != null) nv.ClaimOwnership();
                inv.AddItem(data);
                added = okStack;
            }
            else
            {
                // the whole stack in ONE go; SmelterAdd itself puts in only as much as fits.
                added = SmelterAdd(_deliverSmelter, carry, stack);
                if (added <= 0)
                {
                    _deliverReady = false;
                    _nextDeliverTry = Time.time + 5f;        // the station does not take the item; no running
                    SetState(L.T("waits: the station does not accept the item", "ждёт: станок не принимает предмет"));
                    ZenvidexPlugin.Log.LogWarning(L.F("{0} {1}: the station did not accept {2} (no room, the item does not fit, or the RPC name {3}/{4} did not work)", "{0} {1}: станок не принял {2} (нет места, предмет не подходит или имя RPC {3}/{4} не сработало)", Noun, Tag, carry, OreRpc, FuelRpc));
                    return;
                }
            }

            int newStack = stack - added;
            ZenvidexPlugin.Log.LogInfo(L.F("[chain] {0}: pair {1}: put {2} x{3} into the {4} ({5} left in hand)", "[цепочка] {0}: пара {1}: положил {2} x{3} в {4} (осталось в руках {5})", Tag, _pairIdx + 1, carry, stack - newStack, d.Kind == CellKind.Chest ? L.T("chest", "сундук") : L.T("station", "станок"), newStack));
            if (newStack <= 0)
            {
                zdo.Set(CarryKey, "");
                zdo.Set(CarryStackKey, 0);
                ClearCarry(zdo);
                _deliverChest = null;
                _deliverSmelter = null;
                _deliverReady = false;
                ResetStuck();
                // Moves on to the next pair so pairs take turns. Max(1, …) keeps the modulo
                // defined with no pairs.
                _pairIdx = (_pairIdx + 1) % Mathf.Max(1, _pairs.Count);
                // Searches again in 0.3 s.
                _nextCheck = Time.time + 0.3f;
                _idle = false;
                SetState(L.T("looks for items", "ищет предметы"));
            }
            else
            {
                // what did not fit stays in hand; he waits for room and tries again later.
                zdo.Set(CarryStackKey, newStack);
                _deliverReady = false;
                _nextDeliverTry = Time.time + 3f;
                SetState(L.F("carries {0} x{1}, waits for room", "несёт {0} x{1}, ждёт место", carry, newStack));
            }
        }

        // the source he took the stack from — for the return if the destination is full
        private void RememberCarrySource(ChainCell s)
        {
            _cargoWait = 0f;     // the wait for a place starts now
            if (_nview != null && _nview.IsValid())
                _nview.GetZDO().Set(CarrySrcKey, MoonassChain.Format(new List<ChainCell> { s }));
        }

        /// <summary>Clearing the cargo after delivery or a return.</summary>
        private void ClearCarry(ZDO zdo)
        {
            zdo.Set(CarryKey, "");
            zdo.Set(CarryStackKey, 0);
            // The source is cleared too, so a later return cannot aim at an old chest.
            zdo.Set(CarryDestKey, "");
            zdo.Set(CarrySrcKey, "");
            _hasCarryDest = false;
            _cargoWait = 0f;
        }

        /// <summary>Whether this cell is covered by one of the chain's sources.</summary>
        private bool SourceInChain(ChainCell s)
        {
            foreach (int p in _pairs)
                if (p < _chain.Count && Covers(_chain[p], s)) return true;
            return false;
        }

        /// <summary>
        /// Where to carry the cargo when there is no place at the destination any more (the chest/furnace is full, the condition is broken).
        /// First back to the source — if it is a chest of the chain and has room. Otherwise — home,
        /// to the lost-and-found store of his house, and if that fails — at his feet. The mode is kept in memory.
        /// </summary>
        private void StartReturn(ZDO zdo, string carry, string why, bool say = true)
        {
            if (say) Say(MoonassPhrase.NoPlace);
            int stack = zdo.GetInt(CarryStackKey, 1);
            _cargoWait = 0f;
            _deliverChest = null;
            _deliverSmelter = null;
            _deliverReady = false;
            _returnChest = null;
            _hasCarryDest = false;               // the cargo is no longer going to where there is no place
            _carryPairOk = false;                // will determine the pair again next time
            // The destination leaves the ZDO at once, so other workers stop counting this cargo as
            // incoming.
            zdo.Set(CarryDestKey, "");
            ResetStuck();
            List<ChainCell> srcs = MoonassChain.Parse(zdo.GetString(CarrySrcKey, ""));
            // Back to the source only if it was a chest, a chain source still covers it, it is
            // usable, and the whole cargo fits right now.
            if (srcs.Count > 0 && srcs[0].Kind == CellKind.Chest && SourceInChain(srcs[0]))
            {
                Container ch = FindChest(srcs[0]);
                ItemDrop.ItemData data = MakeCarryData(carry, stack);
                Inventory inv = (ch != null && IsUsableChest(ch, true)) ? ch.GetInventory() : null;
                if (inv != null && data != null && inv.CanAddItem(data))
                {
                    _returnChest = ch;
                    _returnSrc = srcs[0];
                    _return = ReturnMode.Source;
                    ZenvidexPlugin.Log.LogInfo(L.F("[chain] {0}: {1}, returns {2} x{3} to the source chest", "[цепочка] {0}: {1}, возвращает {2} x{3} в сундук-источник", Tag, why, carry, stack));
                    return;
                }
            }
            // In every other case, the cargo goes to the house.
            _return = ReturnMode.House;
            ZenvidexPlugin.Log.LogInfo(L.F("[chain] {0}: {1}, carries {2} x{3} to the house (lost-and-found store)", "[цепочка] {0}: {1}, несёт {2} x{3} в дом (склад потерянного)", Tag, why, carry, stack));
        }

        private void ReturnTick(float dt, ZDO zdo, string carry)
        {
            int stack = zdo.GetInt(CarryStackKey, 1);
            // If the prefab is unknown, the cargo is dropped from the ZDO and the return ends.
            ItemDrop.ItemData cargo = MakeCarryData(carry, stack);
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
                ZNetView v = (ch != null) ? ch.GetComponent<ZNetView>() : null;
                // Gives up on the source after 30 s (FollowTeleport) or 4 stuck counts, and heads
                // for the house.
                if (ch == null || v == null || !v.IsValid() || _stateTimer > FollowTeleport || _stuckCount >= 4)
                {
                    ToHouse(carry, stack, L.T("cannot reach the source chest", "до сундука-источника не дойти"));
                    return;
                }
                SetState(L.F("returns {0} x{1} to the source", "возвращает {0} x{1} в источник", carry, stack));
                float dd = Vector3.Distance(transform.position, ch.transform.position);
                if (!Go(dt, ch.transform.position, 2f) && !(_stuckCount >= 2 && dd < 4.5f)) return;
                _ai.StopMoving();
                // the chest is open — he waits for it to close, the timer starts over
                if (ch.IsInUse()) { SetState(L.T("waits: the chest is open", "ждёт: сундук открыт")); _stateTimer = 0f; return; }
                Inventory inv = ch.GetInventory();
                if (inv == null || !inv.CanAddItem(cargo))
                {
                    ToHouse(carry, stack, L.T("no room in the source chest", "в сундуке-источнике нет места"));
                    return;
                }
                ZNetView nv = ch.GetComponent<ZNetView>();
                if (nv != null) nv.ClaimOwnership();
                inv.AddItem(cargo);
                ZenvidexPlugin.Log.LogInfo(L.F("[chain] {0}: returned {1} x{2} to the source chest", "[цепочка] {0}: вернул {1} x{2} в сундук-источник", Tag, carry, stack));
                // put the pairs that take from this source to sleep for a while, so as not to take the same cargo again at once
                for (int p = 0; p < _pairs.Count; p++)
                    if (_pairs[p] < _chain.Count && Covers(_chain[_pairs[p]], _returnSrc)) _pairBlock[p] = Time.time + FollowTeleport;
                FinishReturn(zdo);
                return;
            }
            Vector3 home = zdo.GetVec3(HouseKey, Vector3.zero);
            // With no house, the cargo is dropped on the spot at once.
            if (home == Vector3.zero) { DropCargo(zdo, cargo, L.T("it has no house", "у него нет дома")); return; }

            // After 60 s or 4 stuck counts on the way home, the cargo is dropped where he stands.
            if (_stateTimer > 60f || _stuckCount >= 4) { DropCargo(zdo, cargo, L.T("cannot reach the house", "до дома не дойти")); return; }
            SetState(L.F("carries {0} x{1} to the house", "несёт {0} x{1} в дом", carry, stack));
            Vector3 hv = transform.position - home; hv.y = 0f;
            // He has arrived within 3 m, or after two stuck counts within 6 m horizontally.
            if (!Go(dt, home, 3f) && !(_stuckCount >= 2 && hv.magnitude < 6f)) return;
            _ai.StopMoving();
            // The house is looked up near the stored position at arrival time.
            MoonassHouse hh = MoonassHouse.FindNear(home);
            if (hh != null && hh.StoreLost(cargo))
            {
                ZenvidexPlugin.Log.LogInfo(L.F("[chain] {0}: took {1} x{2} to the house (lost-and-found store)", "[цепочка] {0}: отнёс {1} x{2} в дом (склад потерянного)", Tag, carry, stack));
                Say(MoonassPhrase.Stored);
                FinishReturn(zdo);
                return;
            }
            DropCargo(zdo, cargo, hh == null ? L.T("the house was not found", "дом не найден") : L.T("no room in the house", "в доме нет места"));
        }

        private void ToHouse(string carry, int stack, string why)
        {
            _return = ReturnMode.House;
            _returnChest = null;
            // ResetStuck also zeroes the state timer, so the house leg gets its own 60 s.
            ResetStuck();
            ZenvidexPlugin.Log.LogInfo(L.F("[chain] {0}: {1}, carries {2} x{3} to the house (lost-and-found store)", "[цепочка] {0}: {1}, несёт {2} x{3} в дом (склад потерянного)", Tag, why, carry, stack));
        }

        private void DropCargo(ZDO zdo, ItemDrop.ItemData cargo, string why)
        {
            // Dropped 1 m above his position.
            ItemDrop.DropItem(cargo, cargo.m_stack, transform.position + Vector3.up, Quaternion.identity);
            ZenvidexPlugin.Log.LogWarning(L.F("[chain] {0}: {1}, put {2} x{3} on the ground", "[цепочка] {0}: {1}, положил {2} x{3} на землю", Tag, why, cargo.m_dropPrefab?.name, cargo.m_stack));
            FinishReturn(zdo);
        }

        private void FinishReturn(ZDO zdo)
        {
            ClearCarry(zdo);
            _return = ReturnMode.None;
            _returnChest = null;
            ResetStuck();
            // Searches again in 0.5 s.
            _nextCheck = Time.time + 0.5f;
            _idle = false;
            SetState("");
        }

        /// <summary>
        /// Pair check: the chest/furnace/bush of each single cell must still be there at its spot. If one is gone,
        /// he forgets the chain and heads home to wait for a new one. 5 seconds "confirmed absent" — so as not to
        /// react to the world not having been loaded for an instant.
        /// </summary>
        private bool ChainBroken()
        {
            // Nothing is checked with no pairs, or for 20 s after Awake while the world loads.
            if (_pairs.Count == 0 || Time.time - _bornAt < BreakGrace) { _missingSince = -1f; return false; }
            if (Time.time < _nextBreakCheck) return false;
            // Checked at most once a second.
            _nextBreakCheck = Time.time + 1f;
            foreach (int p in _pairs)
            {
                // Both cells of each pair: source, then destination.
                for (int k = 0; k < 2 && p + k < _chain.Count; k++)
                {
                    ChainCell c = _chain[p + k];
                    if (c.IsArea || Exists(c)) continue;         // an area is never "removed"; its contents change all the time
                    // only where the world around the cell is loaded can its absence be trusted
                    if (!AreaReady(c.Pos)) continue;
                    // One timer serves the whole chain. The first missing cell starts it, and any
                    // missing cell returns false until 5 s have passed. Example: a chest removed
                    // at t=100 is reported at the first check from t=105.
                    if (_missingSince < 0f) { _missingSince = Time.time; return false; }
                    if (Time.time - _missingSince < BreakDelay) return false;
                    _missingSince = -1f;
                    ZenvidexPlugin.Log.LogInfo(L.F("[chain] {0}: chain broken: the {1} {2} (cell {3}, id {4}) was removed. The chain is erased, going to the house", "[цепочка] {0}: цепочка разорвана: {1} {2} (ячейка {3}, id {4}) убран. Цепочка стёрта, идёт к дому", Tag, c.Source ? L.T("source", "источник") : L.T("destination", "приёмник"), c.Kind, p + k + 1, c.Id));
                    return true;
                }
            }
            // Every cell is present or cannot be verified, so the timer restarts.
            _missingSince = -1f;
            return false;
        }

        /// <summary>
        /// Whether the world at this spot is loaded, so that an object's absence there can be trusted.
        /// Without the game's check: whether a player is near the spot.
        /// </summary>
        private static bool AreaReady(Vector3 pos)
        {
            if (ZNetScene.instance == null) return false;
            if (AreaReadyMethod != null)
            {
                // The game's own check, called through reflection; an exception counts as "not
                // loaded".
                try { return (bool)AreaReadyMethod.Invoke(ZNetScene.instance, new object[] { pos }); }
                catch { return false; }
            }
            foreach (Player p in Player.GetAllPlayers())
                if (p != null && Vector3.Distance(p.transform.position, pos) < FollowTeleport) return true;
            return false;
        }

        /// <summary>
        /// The chain has broken: he walks home (the center of his house). Once there — or when he cannot get there —
        /// the flag is removed and he just stands.
        /// </summary>
        private void GoHomeTick(float dt, ZDO zdo)
        {
            Vector3 home = zdo.GetVec3(HouseKey, Vector3.zero);
            _stateTimer += dt;
            Vector3 d = transform.position - home; d.y = 0f;
            // The walk home ends after 90 s or 3 stuck counts; a missing house ends it at once.
            if (home == Vector3.zero || _stuckCount >= 3 || _stateTimer > 90f || d.magnitude <= 3.5f)
            {
                _goHome = false;
                _ai.StopMoving();
                SetState("");
                return;
            }
            SetState(L.T("goes home", "идёт домой"));
            Go(dt, home, 3f);
        }

        /// <summary>
        /// Says something: an RPC for everyone, shown above him.
        /// </summary>
        public void Say(MoonassPhrase phrase)
        {
            if (_nview == null || !_nview.IsValid()) return;
            string s = MoonassSpeech.Pick(phrase, IsKarlan);
            if (s == "") return;                                   // nothing to say — silent
            // Sent to every peer; each peer shows the bubble itself.
            _nview.InvokeRPC(ZNetView.Everybody, SayRpc, s);
        }

        private void RPC_Say(long sender, string text)
        {
            // Bubble height scales with body size: 2.3 for Karlan, 1.6 otherwise, times BodyScale.
            MoonassSpeech.Show(gameObject, text, (IsKarlan ? 2.3f : 1.6f) * BodyScale);
        }

        // === access ================================================================
        /// <summary>
        /// Whether the player may use this object: a private chest only for its creator,
        /// and no one else's protected area (PrivateArea) around it.
        /// </summary>
        internal static bool PlayerHasAccess(Component obj, out string why)
        {
            why = "";
            if (obj == null) return false;
            Container ch = obj as Container;
            if (ch != null && ch.m_privacy == Container.PrivacySetting.Private)
            {
                Piece pc = ch.GetComponentInParent<Piece>();
                // Blocks only when the chest has a Piece and this player did not build it.
                if (pc != null && !pc.IsCreator())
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
        /// A chest that can be the source / destination of a chain: not a tombstone, not a cart or a ship,
        /// and networked. A private chest only when it was chosen explicitly.
        /// </summary>
        internal static bool IsUsableChest(Container c, bool explicitTarget)
        {
            if (c == null || c.GetInventory() == null) return false;
            // Tombstones, carts and ships are never chain chests.
            if (c.GetComponentInParent<TombStone>() != null) return false;
            if (c.GetComponentInParent<Vagon>() != null) return false;
            if (c.GetComponentInParent<Ship>() != null) return false;
            // Private chests are allowed only as an explicit target.
            if (!explicitTarget && c.m_privacy == Container.PrivacySetting.Private) return false;
            ZNetView v = c.GetComponent<ZNetView>();
            return v != null && v.IsValid();
        }

        private bool Go(float dt, Vector3 target, float distance)
        {
            // going around an obstacle — a temporary point instead of the target, until reached or timed out
            if (_detourUntil > 0f)
            {
                // Detour: he heads for the side point until it is reached or 2 s pass.
                if (Time.time < _detourUntil && !MoveTo(dt, _detourPoint, 0.5f)) return false;
                _detourUntil = 0f;
                // Stuck sampling restarts after a detour.
                _lastPos = transform.position;
                _stuckCheck = 0f;
            }
            // True only on arrival at the real target, which also resets the stuck count.
            if (MoveTo(dt, target, distance))
            {
                _stuckCount = 0;
                _stuckCheck = 0f;
                _lastPos = transform.position;
                return true;
            }
            // the stuck check runs on its own clock (3 s)
            _stuckCheck += dt;
            // Sampled every 3 s. Moving less than 0.5 m adds a stuck count and starts a 2 s detour
            // toward a random point 3 m away; enough movement clears the count.
            if (_stuckCheck >= 3f)
            {
                _stuckCheck = 0f;
                float moved = Vector3.Distance(transform.position, _lastPos);
                _lastPos = transform.position;
                if (moved < 0.5f)
                {
                    _stuckCount++;
                    float ang = UnityEngine.Random.Range(0f, 360f);
                    _detourPoint = transform.position + Quaternion.Euler(0f, ang, 0f) * Vector3.forward * 3f;
                    _detourUntil = Time.time + 2f;
                    if (ZenvidexPlugin.Verbose.Value) ZenvidexPlugin.Log.LogInfo(L.F("{0} {1}: stuck ({2}), going around", "{0} {1}: застрял ({2}), обходит", Noun, Tag, _stuckCount));
                }
                else _stuckCount = 0;
            }
            return false;
        }

        private void ResetStuck()
        {
            _stuckCount = 0;
            _stuckCheck = 0f;
            _detourUntil = 0f;
            _lastPos = transform.position;
            // Also restarts the state timer used by the give-up limits.
            _stateTimer = 0f;
        }

        private void SetState(string s)
        {
            // The ZDO is written only on a change, and only by the owner.
            if (s == _state) return;
            _state = s;
            if (_nview != null && _nview.IsValid() && _nview.IsOwner())
                _nview.GetZDO().Set(StateKey, s);
        }

        /// <summary>Item data for the cargo: a clone of the prefab's item with the given stack, null if the prefab is unknown.</summary>
        private static ItemDrop.ItemData MakeCarryData(string carry, int stack)
        {
            GameObject pf = (ZNetScene.instance != null) ? ZNetScene.instance.GetPrefab(carry) : null;
            ItemDrop id = (pf != null) ? pf.GetComponent<ItemDrop>() : null;
            if (id == null) return null;
            // A fresh clone of the prefab's item, so quality and durability are the prefab's
            // defaults.
            ItemDrop.ItemData d = id.m_itemData.Clone();
            d.m_dropPrefab = pf;
            d.m_stack = stack;
            return d;
        }

        private bool MoveTo(float dt, Vector3 target, float distance)
        {
            return MoveToDelegate(_ai, dt, target, distance, false);
        }

        private static string PrefabName(GameObject go)
        {
            string n = go.name;
            int i = n.IndexOf('(');
            // Drops the instance suffix: "Stone(Clone)" gives "Stone".
            return i < 0 ? n : n.Substring(0, i).Trim();
        }

        private enum PickMode { None, Chest }
        private enum ReturnMode { None, Source, House }

        // going around an obstacle: head for this point until the deadline
        private float _detourUntil;

        private Vector3 _detourPoint;

        private void ReleasePickup()
        {
            // Reservations are handed back to the shared sets for other workers.
            if (_target != null) Reserved.Remove(_target);
            _target = null;
            if (_bush != null) ReservedBushes.Remove(_bush);
            _bush = null;
            _pick = PickMode.None;
            _pickChest = null;
            _stateTimer = 0f;
        }

        internal static bool CanPick(Pickable p)
        {
            if (p == null) return false;
            ZNetView v = p.GetComponent<ZNetView>();
            if (v == null || !v.IsValid()) return false;
            // Not pickable if either the ZDO flag or the field says picked.
            if (v.GetZDO().GetBool("picked", false)) return false;
            if (PickedField != null && PickedField.GetValue(p) is bool b && b) return false;
            return true;
        }

        /// <summary>Picks up items of the same prefab and quality lying within 3 m of the main one, as long as the
        /// whole stack still fits one stack; returns how many pieces were added.</summary>
        private int AbsorbNearby(ItemDrop main, string name, int have)
        {
            // Max stack of the main item, at least 1.
            int limit = Mathf.Max(1, main.m_itemData.m_shared.m_maxStackSize);
            if (have >= limit) return 0;                     // the stack is already full
            int added = 0;
            HashSet<ItemDrop> skip = new HashSet<ItemDrop>(); skip.Add(main);
            // Example: main stack of 30 with a max of 50, neighbours of 15, 10 and 5 in that
            // order: 15 taken (45), 10 skipped (55 > 50), 5 taken (50).
            foreach (Collider c in Physics.OverlapSphere(main.transform.position, 3f, LayerMask.GetMask("item")))
            {
                if (have + added >= limit) break;            // the stack is complete
                ItemDrop id = c.GetComponentInParent<ItemDrop>();
                // Items reserved by other workers are left alone.
                if (id == null || !skip.Add(id) || Reserved.Contains(id)) continue;
                if (PrefabName(id.gameObject) != name) continue;
                // Quality must match, so one cargo holds a single quality.
                if (id.m_itemData.m_quality != main.m_itemData.m_quality) continue;
                int ss = id.m_itemData.m_stack;                  // taken whole or not at all
                if (have + added + ss > limit) continue;         // this one does not fit — maybe the next, smaller one will
                ZNetView v = id.GetComponent<ZNetView>();
                if (v == null || !v.IsValid()) continue;
                // Ownership so the item can be destroyed.
                v.ClaimOwnership();
                added += ss;
                ZNetScene.instance.Destroy(id.gameObject);
            }
            return added;
        }

        /// <summary>
        /// The nearest free item on the ground within the radius whose prefab is one of the names.
        /// Also clears expired entries from the skip lists.
        /// </summary>
        private ItemDrop FindGroundItem(HashSet<string> names, Vector3 center, float radius)
        {
            // The skip lists are cleaned here: destroyed entries and expired timers are removed.
            Reserved.RemoveWhere(id => id == null);
            foreach (ItemDrop id in _ignore.Keys.ToList())
                if (id == null || Time.time > _ignore[id]) _ignore.Remove(id);
            foreach (Pickable b in _ignoreBush.Keys.ToList())
                if (b == null || Time.time > _ignoreBush[b]) _ignoreBush.Remove(b);
            ReservedBushes.RemoveWhere(b => b == null);
            ItemDrop best = null;
            float bd = float.MaxValue;
            foreach (Collider c in Physics.OverlapSphere(center, radius, LayerMask.GetMask("item")))
            {
                ItemDrop id = c.GetComponentInParent<ItemDrop>();
                // Skipped if reserved by any worker or ignored by this one.
                if (id == null || Reserved.Contains(id) || _ignore.ContainsKey(id)) continue;
                string n = PrefabName(id.gameObject);
                if (!names.Contains(n)) continue;
                // Nearest to the worker, not to the search center.
                float d = (id.transform.position - transform.position).sqrMagnitude;
                if (d < bd) { bd = d; best = id; }
            }
            return best;
        }

        private static HashSet<string> SmelterOutputs(Smelter sm)
        {
            HashSet<string> set = new HashSet<string>();
            if (sm.m_conversion == null) return set;
            foreach (Smelter.ItemConversion conv in sm.m_conversion)
                if (conv != null && conv.m_to != null) set.Add(conv.m_to.gameObject.name);
            return set;
        }

        internal static Smelter FindSmelter(Vector3 pos)
        {
            Smelter best = null;
            float bd = float.MaxValue;
            // Any collider within 2 m; the nearest station is chosen by its transform.
            foreach (Collider c in Physics.OverlapSphere(pos, 2f))
            {
                Smelter sm = c.GetComponentInParent<Smelter>();
                if (sm == null) continue;
                float d = (sm.transform.position - pos).sqrMagnitude;
                if (d < bd) { bd = d; best = sm; }
            }
            return best;
        }

        /// <summary>The object's ZDO id as text ("userId:id") — for binding a cell to it.</summary>
        internal static string IdOf(Component c)
        {
            ZNetView v = (c != null) ? c.GetComponentInParent<ZNetView>() : null;
            ZDO z = (v != null) ? v.GetZDO() : null;
            // Format "UserID:ID", the same text ByCellId parses.
            return (z == null) ? "" : z.m_uid.UserID + ":" + z.m_uid.ID;
        }

        // by id first, then by position — and the position lookup checks that the object stands exactly there.
        internal static bool Exists(ChainCell c)
        {
            switch (c.Kind)
            {
                case CellKind.Chest: return FindChest(c) != null;
                case CellKind.Station: return FindSmelter(c) != null;
                case CellKind.Bush: return FindBush(c) != null;
            }
            return false;
        }

        // The object a cell is bound to by its ZDO id, if it is loaded.
        private static T ByCellId<T>(ChainCell c) where T : Component
        {
            if (string.IsNullOrEmpty(c.Id) || ZDOMan.instance == null || ZNetScene.instance == null) return null;
            string[] p = c.Id.Split(':');
            long user; uint id;
            // Anything other than two parts, a long and a uint, falls back to the position lookup.
            if (p.Length != 2 || !long.TryParse(p[0], out user) || !uint.TryParse(p[1], out id)) return null;
            ZDO z = ZDOMan.instance.GetZDO(new ZDOID(user, id));
            if (z == null) return null;                          // not loaded
            ZNetView v = ZNetScene.instance.FindInstance(z);     // the component may sit on a child
            return (v != null) ? v.GetComponentInChildren<T>() : null;
        }

        /// <summary>The object found by position must stand at it, otherwise a neighbouring one would be taken for the cell.</summary>
        private static T Exact<T>(T o, Vector3 pos) where T : Component
        {
            // Within 0.5 m of the spot (0.25 squared).
            return (o != null && (o.transform.position - pos).sqrMagnitude <= 0.25f) ? o : null;
        }

        internal static Container FindChest(ChainCell c)
        {
            // By id first; by position only when the id finds nothing.
            return ByCellId<Container>(c) ?? Exact(FindChest(c.Pos), c.Pos);
        }

        internal static Smelter FindSmelter(ChainCell c)
        {
            return ByCellId<Smelter>(c) ?? Exact(FindSmelter(c.Pos), c.Pos);
        }

        internal static Pickable FindBush(ChainCell c)
        {
            return ByCellId<Pickable>(c) ?? Exact(FindBushAt(c.Pos), c.Pos);
        }

        /// <summary>The nearest chest within 2 m of the spot.</summary>
        internal static Container FindChest(Vector3 pos)
        {
            Container best = null;
            float bd = float.MaxValue;
            foreach (Collider c in Physics.OverlapSphere(pos, 2f))
            {
                Container ch = c.GetComponentInParent<Container>();
                if (ch == null) continue;
                float d = (ch.transform.position - pos).sqrMagnitude;
                if (d < bd) { bd = d; best = ch; }
            }
            return best;
        }

        private class AreaScan
        {
            public float At;
            public List<Component> Objects;
        }

        // area scans by key, each valid for one second
        private static readonly Dictionary<string, AreaScan> AreaCache = new Dictionary<string, AreaScan>();
    }
}
