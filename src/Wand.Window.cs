/*
 * Runs the wand's input, windows and world markers for one local player. Each frame Update first
 * checks that the player is alive and holds the wand. It then routes the frame to exactly one
 * branch: an open panel, picking a cell in the world, placing a house, or plain clicks on workers
 * and houses. The chain editor works on the list in _tasks, addressed by Ref (task index plus
 * slot). Every edit writes its cell back through SetCell, pushes the whole list to the selected
 * worker with SaveCells, and then rebuilds the current panel from scratch. Panels are Jotunn wood
 * panels made by NewPanel; only one exists at a time, and _view records which window it shows.
 * Saved chains are kept in the player's custom data under a numbered key.
 */
using System.Collections.Generic;
using UnityEngine;

namespace Zenvidex
{
    // Окно и ввод жезла: окна Jotunn, выбор объектов в мире и постановка дома.
    internal partial class WandController
    {
        /// Колесо мыши занято радиусом зоны, пока её выбирают в мире.
        public static bool WheelBusy;
        /// <summary>
        /// Looked up by name through Harmony's AccessTools, so it is found whatever its access
        /// level. It can be null, and CanAct checks for that before using it.
        /// </summary>
        private static readonly System.Reflection.MethodInfo TakeInputMethod =
            HarmonyLib.AccessTools.Method(typeof(Player), "TakeInput");

        // --- Маркеры мира --------------------------------------------------

        private readonly RingPool _rings = new RingPool();
        /// <summary>
        /// Marker colours for rings and lines. DrawMarkers replaces the alpha of the source,
        /// destination and guard colours through WithAlpha, so their opacity shows task selection
        /// rather than the values here. SelColor and AimColor are drawn with the alpha given here.
        /// </summary>
        private static readonly UnityEngine.Color SelColor = new UnityEngine.Color(1f, 0.9f, 0.3f, 0.9f);
        private static readonly UnityEngine.Color SrcColor = new UnityEngine.Color(1f, 0.45f, 0.8f, 0.9f);
        private static readonly UnityEngine.Color DstColor = new UnityEngine.Color(0.35f, 0.8f, 1f, 0.9f);
        private static readonly UnityEngine.Color GuardColor = new UnityEngine.Color(0.6f, 1f, 0.5f, 0.9f);
        private static readonly UnityEngine.Color AimColor = new UnityEngine.Color(1f, 1f, 1f, 0.7f);
        private static readonly UnityEngine.Color OkColor = new UnityEngine.Color(0.4f, 1f, 0.4f, 0.9f);
        private static readonly UnityEngine.Color BadColor = new UnityEngine.Color(1f, 0.3f, 0.3f, 0.9f);
        /// <summary>
        /// The three-argument Color constructor gives full alpha. This colour is used only for
        /// button and title text of tasks that are not Ready.
        /// </summary>
        private static readonly UnityEngine.Color NoPairColor = new UnityEngine.Color(1f, 0.4f, 0.35f);

        // --- Состояние ------------------------------------------------------

        private enum View { None, Chain, Cond, Items, Tpl, Menu }

        /// <summary>
        /// Tells which window _panel currently shows; None whenever no panel is open. Update uses
        /// it to decide whether closing should trigger AcceptPhrase and whether the mouse wheel
        /// edits a zone radius.
        /// </summary>
        private View _view;
        private GameObject _panel;
        /// <summary>
        /// Frame number before which world clicks are ignored. CloseWindow, EndPicking and
        /// StopPlacing set it three frames ahead, so the click that closed a window or finished an
        /// action is not read again as a new wand action.
        /// </summary>
        private int _ignoreClicksUntil;
        /// <summary>
        /// True while a house ghost follows the aim. Update then hands every frame to PlacingUpdate
        /// until StopPlacing clears it.
        /// </summary>
        private bool _placing;
        /// <summary>
        /// The preview object for house placement; created in StartPlacing and destroyed in
        /// StopPlacing.
        /// </summary>
        private GameObject _ghost;

        // Разметка окна цепочки.
        private const float WinW = 1100f;
        private const float WinH = 790f;
        /// <summary>
        /// Column X values are offsets from the panel's top-centre anchor, which AddText and
        /// AddButton use, so negative values lie left of the panel's middle.
        /// </summary>
        private const float ColLabelX = -135f;
        private const float ColLabelW = 160f;
        private const float ColModeX = 13f;
        private const float ColModeW = 120f;
        private const float ColObjX = 191f;
        private const float ColObjW = 220f;
        private const float ColCondX = 404f;
        private const float ColCondW = 190f;
        private const float ColDelX = 522f;
        private const float ColDelW = 30f;
        /// <summary>
        /// Standard row and button height for the chain window; BuildTaskPanel spaces destination
        /// rows 50 apart, which leaves 10 between buttons.
        /// </summary>
        private const float RowH = 40f;

        // Ссылка на ячейку: Slot -1 - источник, -2 - проверка, иначе номер приёмника.
        private struct Ref
        {
            /// <summary>
            /// Task is an index into _tasks, not a stable id, so a Ref goes stale when tasks are
            /// moved or removed. ValidRef must be checked before GetCell or SetCell.
            /// </summary>
            public int Task;
            public int Slot;
            /// <summary>
            /// Worked example of Code: task 3, destination 1 gives (1+2)*100+3 = 303; the source of
            /// task 0 gives 100; any guard gives 0 to 99. WheelRadius decodes with code % 100 and
            /// code / 100 - 2, so the round trip only holds for task indices below 100.
            /// </summary>
            public Ref(int task, int slot) { Task = task; Slot = slot; }
            /// Код для словаря радиусов: (slot + 2) * 100 + task
            public int Code => (Slot + 2) * 100 + Task;
        }

        /// <summary>
        /// One chain read back from player data. Id comes from the number after SavedPrefix in the
        /// key, Name from the text before the first newline, and Tasks from the rest.
        /// </summary>
        private struct SavedChain
        {
            public int Id;
            public string Name;
            public System.Collections.Generic.List<ChainTask> Tasks;
        }

        /// <summary>
        /// Slot sentinels shared by Ref, GetCell, SetCell and CondOptions. Any slot of 0 or more is
        /// a destination index into Routes.
        /// </summary>
        private const int SlotSrc = -1;
        private const int SlotGuard = -2;
        /// <summary>
        /// The working task list the windows edit. OpenChain fills it from the selected worker, and
        /// SaveCells hands the whole list back after each change.
        /// </summary>
        private System.Collections.Generic.List<ChainTask> _tasks = new System.Collections.Generic.List<ChainTask>();
        private int _sel;                     // выбранная задача
        /// <summary>
        /// Upper bound on destinations per task; AddRoute refuses to go past it and BuildTaskPanel
        /// shows it in the add button.
        /// </summary>
        private const int MaxRoutes = 6;

        private Ref _condRef;                 // у какой ячейки открыли условия
        private string _browse = "";          // предмет, который листают в условии

        /// <summary>
        /// While set, the window is closed and Update sends every frame to PickingUpdate, which
        /// fills the cell named by _pickRef.
        /// </summary>
        private bool _pickActive;
        private Ref _pickRef;
        private enum ItemMode { Filter, Route }
        /// <summary>
        /// Filter edits the source's Items list (several items toggled); Route sets the single Item
        /// of one destination.
        /// </summary>
        private ItemMode _itemMode;
        private Ref _itemRef;                 // ячейка, которой принадлежит список (route.Slot)
        /// <summary>
        /// Item names offered by the item window. Built once in OpenItems and only paged
        /// afterwards, so it does not refresh while the window stays open.
        /// </summary>
        private System.Collections.Generic.List<string> _itemList = new System.Collections.Generic.List<string>();
        private int _itemPage;
        /// <summary>
        /// Fourteen items per page, laid out by BuildItems as seven rows of two columns.
        /// </summary>
        private const int ItemsPerPage = 14;
        /// <summary>
        /// House kind chosen in the menu; PlacingUpdate uses it for cost, ring size and the final
        /// Place call.
        /// </summary>
        private MoonassHouse.Kind _placeKind = MoonassHouse.Moonass;

        /// <summary>
        /// Order matters: the wand check and teardown come first, then the open panel, then
        /// picking, then placing, and idle clicks last. Each branch returns, so only one mode
        /// handles a given frame.
        /// </summary>
        private void Update()
        {
            Player player = Player.m_localPlayer;
            // Reset every frame; only PickingUpdate sets it again while a zone is being picked, so
            // it is true only for frames spent in that state.
            WheelBusy = false;
            // Without a living player holding the wand, every mode is torn down. This covers the
            // panel, placement and picking, and the marker pass runs with nothing drawn.
            if (player == null || player.IsDead() || !MoonassWand.HasWandEquipped(player))
            {
                if (_panel != null) CloseWindow();
                if (_placing) StopPlacing(null);
                _pickActive = false;
                // An empty Begin/End pair, the same pass DrawMarkers makes when there is nothing
                // to show.
                _rings.Begin(); _rings.End();
                return;
            }
            if (ZInput.instance == null) return; // ввод ещё не готов - вызывать ZInput нельзя

            if (_panel != null)
            {
                // Esc или ПКМ закрывают окно; фраза подтверждения - только из окон цепочки.
                bool panelGone = _view != View.Menu && Selected == null;
                // The panel closes on the game menu, the Block button, or panelGone. panelGone
                // means a chain-type window is open but the selected worker is gone; the wand menu
                // needs no worker and is exempt.
                if (_panel != null && (Menu.IsVisible() || ZInput.GetButtonDown("Block") || panelGone))
                {
                    // The acceptance phrase is only tried when a worker still exists and the
                    // window was one of the chain windows; closing the wand menu says nothing.
                    if (!panelGone && (_view == View.Chain || _view == View.Cond
                        || _view == View.Items || _view == View.Tpl))
                        AcceptPhrase();
                    CloseWindow();
                }
                else if (_view == View.Chain)
                    WheelRadius();
                // Markers are still drawn under an open window, without the aim preview, so that
                // DrawMarkers can dim tasks other than the selected one.
                DrawMarkers(player, false);
                return;
            }

            // Combines the post-click guard frames with CanAct. Picking and placing receive this
            // flag and ignore clicks while it is false.
            bool canAct = UnityEngine.Time.frameCount > _ignoreClicksUntil && CanAct(player);

            // Picking is checked before placing. Both take over the whole frame, so their clicks
            // never reach OnClick or the menu.
            if (_pickActive) { PickingUpdate(player, canAct); return; }
            if (_placing) { PlacingUpdate(player, canAct); return; }

            // ПКМ на доме возвращает ближайшего жителя, иначе открывает меню жезла.
            if (canAct && ZInput.GetButtonDown("Block"))
            {
                // Block on a house recalls its nearest resident. A miss, or a hit on anything that
                // is not a house, falls through to the wand menu instead.
                if (Aim(player, out RaycastHit hit))
                {
                    MoonassHouse house = hit.collider.GetComponentInParent<MoonassHouse>();
                    if (house != null)
                    {
                        player.Message(MessageHud.MessageType.Center,
                            house.RecallNearest(), 0, null);
                        return;
                    }
                }
                // OpenMenu returns without a window if Jotunn is not ready; the warning then
                // appears only in the log.
                OpenMenu();
                return;
            }

            // ЛКМ (с AltPlace - как Shift) - работник или дом; СКМ - следование.
            if (canAct && ZInput.GetButtonDown("Attack"))
                OnClick(player, ZInput.GetButton("AltPlace"));
            else if (canAct && ZInput.GetButtonDown("SecondaryAttack")) OnMiddleClick(player);

            // Drawn after click handling, so a worker selected by this frame's click already gets
            // its ring and task markers this frame.
            DrawMarkers(player, false);
        }

        // СКМ на работнике: следовать за игроком или отпустить.
        private void OnMiddleClick(Player p)
        {
            // A miss does nothing; a hit on something that is not a worker only shows a hint.
            if (!Aim(p, out RaycastHit hit)) return;
            MoonassWorker w = hit.collider.GetComponentInParent<MoonassWorker>();
            if (w == null)
            {
                p.Message(MessageHud.MessageType.Center, L.T("MMB on a worker: follow you",
                    "СКМ на работнике: следовать за вами"), 0, null);
                return;
            }
            // ToggleFollow returns the text shown to the player, so the follow state and its
            // message come from the worker.
            p.Message(MessageHud.MessageType.Center, w.ToggleFollow(p), 0, null);
        }

        // ЛКМ на работнике открывает окно цепочки, Shift+ЛКМ сбрасывает её;
        // на доме - призыв или разборка.
        private void OnClick(Player p, bool shift)
        {
            // A miss shows the aim range; AimDistance is 60, so with the {0:0} format the hint
            // reads 60 m.
            if (!Aim(p, out RaycastHit hit))
            {
                p.Message(MessageHud.MessageType.Center, L.F(
                    "Aim at a worker or a house (up to {0:0} m)",
                    "Наведите прицел на работника или дом (до {0:0} м)", AimDistance), 0, null);
                return;
            }
            Collider col = hit.collider;
            MoonassWorker worker = col.GetComponentInParent<MoonassWorker>();
            if (worker != null)
            {
                // The worker becomes Selected even for Shift+click, so its markers appear although
                // no window opens.
                Selected = worker;
                if (shift)
                {
                    worker.ClearChain(); // очистка - явное действие, по обычному ЛКМ не происходит
                    p.Message(MessageHud.MessageType.Center,
                        L.F("{0}: chain reset", "{0}: цепочка сброшена", worker.Tag), 0, null);
                    return;
                }
                // The snapshot must be taken before OpenChain, because AcceptPhrase later compares
                // the chain text with it to decide whether anything was edited.
                _openRaw = MoonassChain.FormatTasks(worker.GetTasks()); // не считать открытие правкой
                // A newly clicked worker always opens on its first task, whatever was selected for
                // the previous worker.
                _sel = 0;
                OpenChain();
                return;
            }
            MoonassHouse house = col.GetComponentInParent<MoonassHouse>();
            if (house != null)
            {
                // Shift dismantles the house and a plain click summons. Both return the message
                // shown to the player.
                p.Message(MessageHud.MessageType.Center,
                    shift ? house.Dismantle(p) : house.Summon(p), 0, null);
                return;
            }
            // Reached when the aim hits neither a worker nor a house.
            p.Message(MessageHud.MessageType.Center, L.T("LMB on a worker opens the task chain window",
                "ЛКМ на работнике — окно цепочки задач"), 0, null);
        }

        /// <summary>
        /// Layer mask for Aim, built on first use; zero marks it as not built yet.
        /// </summary>
        private static int _aimMask;
        private const float AimDistance = 60f;

        // Ближайшее попадание луча из камеры, кроме самого игрока.
        private static bool Aim(Player p, out RaycastHit hit)
        {
            // hit must be assigned on every path because it is an out parameter; false results
            // leave it at its default.
            hit = default(RaycastHit);
            GameCamera cam = GameCamera.instance;
            if (cam == null) return false;
            // Characters are included so that workers can be hit; triggers are ignored by the
            // query below.
            if (_aimMask == 0)
                _aimMask = UnityEngine.LayerMask.GetMask("Default", "static_solid", "Default_small",
                    "piece", "piece_nonsolid", "terrain", "vehicle", "character", "character_net",
                    "character_ghost", "character_noenv");
            Transform cam2 = cam.transform;
            bool found = false;
            float best = float.MaxValue;
            // RaycastAll returns hits in no set order, so the loop keeps the nearest one. Example:
            // hits at 2 m on the player's own collider and at 30 m on a chest give the chest.
            foreach (RaycastHit h in Physics.RaycastAll(cam2.position, cam2.forward,
                AimDistance, _aimMask, QueryTriggerInteraction.Ignore))
            {
                // Colliders at or beyond the best distance so far cannot win, so they are skipped
                // before the costlier parent lookup.
                if (h.collider == null || h.distance >= best) continue;
                Player hp = h.collider.GetComponentInParent<Player>();
                if (hp != null && hp == p) continue;
                best = h.distance;
                hit = h;
                found = true;
            }
            return found;
        }

        // Ввод жезла разрешён, когда игрок сам принимает ввод (TakeInput); без него -
        // когда не открыты инвентарь и меню.
        private static bool CanAct(Player p)
        {
            // The reflected method is used only when it takes no parameters. Any exception from
            // the call is swallowed and the inventory and menu check below is used instead.
            if (TakeInputMethod != null && TakeInputMethod.GetParameters().Length == 0)
                try { return (bool)TakeInputMethod.Invoke(p, null); } catch { }
            // Fallback when TakeInput cannot be used: wand input is allowed only while neither the
            // inventory nor the game menu is shown.
            return !InventoryGui.IsVisible() && !Menu.IsVisible();
        }

        // --- Работа с ячейками --------------------------------------------

        private bool ValidRef(Ref r)
        {
            // Example for a task with 3 destinations: slots -2, -1, 0, 1 and 2 are valid, while 3
            // and -3 are not; any task index outside _tasks is rejected.
            if (r.Task < 0 || r.Task >= _tasks.Count || r.Slot < SlotGuard) return false;
            return r.Slot < 0 || r.Slot < _tasks[r.Task].Routes.Count;
        }

        private ChainCell GetCell(Ref r)
        {
            // Requires a Ref that passed ValidRef; otherwise the list indexing throws. Callers
            // change the returned cell and hand it to SetCell to store it.
            ChainTask t = _tasks[r.Task];
            if (r.Slot == SlotSrc) return t.Src;
            if (r.Slot == SlotGuard) return t.Guard;
            return t.Routes[r.Slot].Dst;
        }

        /// <summary>
        /// Mirror of GetCell with the same precondition. Every edit path ends here and then calls
        /// SaveCells.
        /// </summary>
        private void SetCell(Ref r, ChainCell c)
        {
            ChainTask t = _tasks[r.Task];
            if (r.Slot == SlotSrc) { t.Src = c; return; }
            if (r.Slot == SlotGuard) { t.Guard = c; return; }
            // The destination route is read out, given the new cell and stored back into its list
            // slot as a whole.
            ChainRoute route = t.Routes[r.Slot];
            route.Dst = c;
            t.Routes[r.Slot] = route;
        }

        // --- Выбор в мире --------------------------------------------------

        private void StartPicking(Ref r)
        {
            // An invalid ref stops here before the window is closed, so a stale button leaves the
            // chain window as it was.
            if (!ValidRef(r)) return;
            _pickRef = r;
            _pickActive = true;
            // The window is closed after the picking flags are set, so the next frames go to
            // PickingUpdate and clicks reach the world instead of the UI.
            CloseWindow();
            Player p = Player.m_localPlayer;
            // Without a player there is nothing to pick with; picking is turned off again, and the
            // window is already closed.
            if (p == null) { _pickActive = false; return; }
            ChainCell cell = GetCell(r);
            string what = r.Slot == SlotSrc ? L.T("source", "источник")
                : r.Slot == SlotGuard ? L.T("check", "проверка")
                : L.T("destination", "приёмник");
            // Zone cells accept any ground point plus radius editing; object cells list what can
            // be picked, with bushes offered only for the source. Task numbers are shown starting
            // at 1.
            string hint = cell.IsArea
                ? L.F("Task {0}, {1}: LMB - zone center ({2}) on an object or on the ground. ",
                    "Задача {0}, {1}: ЛКМ — центр зоны ({2}) на объекте или на земле. ",
                    r.Task + 1, what, MoonassChain.KindName(cell.Kind, true).ToLower())
                  + L.T("Mouse wheel - radius (Shift - by 5 m). RMB - back",
                    "Колесо мыши — радиус (Shift — по 5 м). ПКМ — назад")
                : L.F("Task {0}, {1}: LMB on an object ({2}). RMB - cancel", "Задача {0}, {1}: ЛКМ на объекте ({2}). ПКМ — отмена",
                    r.Task + 1, what, r.Slot == SlotSrc
                        ? L.T("chest, station or bush", "сундук, станок или куст")
                        : L.T("chest or station", "сундук или станок"));
            // The hint is the only feedback until the pick finishes or is cancelled.
            p.Message(MessageHud.MessageType.Center, hint, 0, null);
        }

        /// <summary>
        /// Picking ends for a finished pick, a cancel, or a lost worker. reopen rebuilds the chain
        /// window through OpenChain, which reads the tasks back from the worker.
        /// </summary>
        private void EndPicking(bool reopen)
        {
            _pickActive = false;
            // Three frames of ignored clicks keep the finishing click from acting on the reopened
            // window's world state.
            _ignoreClicksUntil = UnityEngine.Time.frameCount + 3;
            // Reopening needs a selected worker; without one the player is left with no window.
            if (reopen && Selected != null) OpenChain();
        }

        // Что выбираем сейчас: сундук, станок, куст или центр зоны по ним.
        private bool PickIsZone() => ValidRef(_pickRef) && GetCell(_pickRef).IsArea;
        private CellKind PickZoneKind() => ValidRef(_pickRef) ? GetCell(_pickRef).Kind : CellKind.None;
        private float PickRadius() => ValidRef(_pickRef) ? GetCell(_pickRef).Radius : 0f;

        /// <summary>
        /// Called only while _pickActive is set, in place of the normal Update branch.
        /// </summary>
        private void PickingUpdate(Player p, bool canAct)
        {
            // Picking ends when the worker is gone, the ref went stale, the game menu opens, or
            // Block is pressed. The menu check does not depend on canAct.
            if (Selected == null || !ValidRef(_pickRef) || Menu.IsVisible()
                || (canAct && ZInput.GetButtonDown("Block")))
            {
                EndPicking(Selected != null); // Esc / ПКМ - назад к окну
                return;
            }

            // Колесо меняет радиус только у зоны.
            if (PickIsZone())
            {
                // Marks the wheel as taken by the zone radius for this frame only.
                WheelBusy = true;
                // The wheel is read only when input is allowed, so scrolling inside other screens
                // does not resize the zone.
                float wheel = canAct ? ZInput.GetMouseScrollWheel() : 0f;
                // A tiny dead zone filters noise; the message appears only when StepRadius
                // actually changed and saved the radius.
                if (Mathf.Abs(wheel) > 0.001f && StepPickRadius(wheel))
                    p.Message(MessageHud.MessageType.Center,
                        L.T("Zone radius changed", "Радиус зоны изменён"), 0, null);
            }

            // aim=true adds the ring on the aimed object and the preview circle of the zone.
            DrawMarkers(p, true);

            if (canAct && ZInput.GetButtonDown("Attack"))
                TryPick(p);
        }

        /// <summary>
        /// Same rounding and clamping as the chain-window wheel, applied to the cell being picked.
        /// </summary>
        private bool StepPickRadius(float wheel)
        {
            return StepRadius(_pickRef, wheel);
        }

        // Объект под прицелом: сундук, станок или куст.
        private static void AimThing(RaycastHit hit, out Component obj, out CellKind kind)
        {
            // Outputs start empty, so a hit on none of the three kinds yields no object and
            // CellKind.None.
            obj = null;
            kind = CellKind.None;
            Collider col = hit.collider;
            // The first match wins: usable chest, then station, then bush. A container that
            // IsUsableChest rejects falls through to the other checks.
            Container c = col.GetComponentInParent<Container>();
            if (c != null && MoonassWorker.IsUsableChest(c, true)) { obj = c; kind = CellKind.Chest; return; }
            Smelter sm = col.GetComponentInParent<Smelter>();
            if (sm != null) { obj = sm; kind = CellKind.Station; return; }
            Pickable pk = col.GetComponentInParent<Pickable>();
            // A pickable without an item prefab is ignored, because its prefab name becomes the
            // cell's Item.
            if (pk != null && pk.m_itemPrefab != null) { obj = pk; kind = CellKind.Bush; return; }
        }

        /// <summary>
        /// Fills the picked cell from the aim. Zone cells keep their kind and take a centre point;
        /// object cells take the aimed object's kind, position and id.
        /// </summary>
        private void TryPick(Player p)
        {
            // The cell is edited as a local value and only stored by SetCell once every check has
            // passed, so a refused pick changes nothing.
            ChainCell current = GetCell(_pickRef);
            bool zone = current.IsArea;
            CellKind wantKind = current.Kind;
            bool isSource = _pickRef.Slot == SlotSrc;
            // True only for the source slot; it is passed to DefaultCond and stored in the cell's
            // Source flag.
            bool noCond = _pickRef.Slot == SlotSrc;
            float radius = current.Radius;

            if (!Aim(p, out RaycastHit hit))
            {
                Say(zone ? L.T("Aim at the ground or an object", "Наведите прицел на землю или объект")
                         : L.T("Aim at a chest, station or bush", "Наведите прицел на сундук, станок или куст"));
                return;
            }

            // The aimed object is resolved in both modes, because a zone may be centred on an
            // object of the zone's kind.
            AimThing(hit, out Component obj, out CellKind aimKind);

            string why = "";
            if (zone)
            {
                // An object of another kind does not centre the zone. Example: for a chest zone,
                // aiming at a smelter uses the hit point instead.
                bool onObject = obj != null && aimKind == wantKind;
                // На объекте - его позиция (а не точка удара), зона центрируется по ней.
                Vector3 center = onObject ? obj.transform.position : hit.point;
                // On an object, access is checked against that object and may give a reason; on
                // open ground, only the protected-area check at the centre is made, and it gives
                // none.
                bool access = onObject
                    ? MoonassWorker.PlayerHasAccess(obj, out why)
                    : PrivateArea.CheckAccess(center, 0f, true, false);
                if (!access)
                {
                    // A fallback reason is needed because the ground check returns no text of its
                    // own.
                    if (why == "") why = L.T("No access: someone else's protected area is here",
                        "Нет доступа: здесь чужая защищённая зона");
                    Say(why);
                    ZenvidexPlugin.Log.LogInfo(L.F("[window] zone not placed. {0}", "[окно] зона не поставлена. {0}", why));
                    return;
                }
                // Id is cleared because a zone refers to all matching objects around Pos, not to
                // one object.
                current.Kind = wantKind;
                current.Pos = center;
                current.Id = "";
                // Example with MinRadius 2: a radius of 0 left over from object mode becomes 2; a
                // radius above the configured maximum is cut down to MaxRadius.
                current.Radius = UnityEngine.Mathf.Clamp(radius, MinRadius, MaxRadius);
            }
            else
            {
                // Object mode needs one of the three kinds; the hint leaves out bushes for slots
                // other than the source.
                if (obj == null)
                {
                    Say(isSource ? L.T("Aim at a chest, station or bush", "Наведите прицел на сундук, станок или куст")
                                 : L.T("Aim at a chest or station", "Наведите прицел на сундук или станок"));
                    return;
                }
                // Куст годится только как источник.
                if (aimKind == CellKind.Bush && !isSource)
                {
                    // A bush is refused as a destination or check, because bushes only appear in
                    // the source's pick list.
                    Say(L.T("A bush can only be a source. Pick a chest or a station", "Куст может быть только источником. Укажите сундук или станок"));
                    return;
                }
                // Доступ проверяется сразу при выборе.
                if (!MoonassWorker.PlayerHasAccess(obj, out why))
                {
                    Say(why);
                    ZenvidexPlugin.Log.LogInfo(L.F("[window] object not picked. {0}", "[окно] объект не выбран. {0}", why));
                    return;
                }
                // The cell now takes the aimed object's own kind, so picking a station for a cell
                // that held a chest changes its kind.
                current.Kind = aimKind;
                current.Pos = obj.transform.position;
                // The object's id is stored alongside its position for later lookups of this exact
                // object.
                current.Id = MoonassWorker.IdOf(obj);
                current.Radius = 0f;
                Pickable pk = obj as Pickable;
                // Only bushes get an item from the pick, their prefab name; other objects start
                // with no item.
                current.Item = pk != null ? pk.m_itemPrefab.name : "";
                // Each fresh pick resets the condition count to 10 and the condition to the kind's
                // default.
                current.Count = 10;
                current.Cond = MoonassChain.DefaultCond(aimKind, noCond);
                // Новый объект: прежние списки предметов сбрасываются.
                current.Items = "";
                current.Not = "";
            }
            // Set for both branches, so a zone cell also records whether it is a source.
            current.Source = noCond;
            Ref r = _pickRef;
            // Storing and saving must come before EndPicking. OpenChain reloads the tasks from the
            // worker, so an unsaved edit would vanish from the reopened window.
            SetCell(r, current);
            SaveCells();
            ZenvidexPlugin.Log.LogInfo(L.F("[window] task {0}, {1}: {2}{3}", "[окно] задача {0}, {1}: {2}{3}", r.Task + 1,
                r.Slot == SlotSrc ? L.T("source", "источник") : r.Slot == SlotGuard ? L.T("check", "проверка")
                    : L.T("destination ", "приёмник ") + (r.Slot + 1),
                current.Kind, current.IsArea ? L.T(", zone ", ", зона ") + current.Radius.ToString("0") + L.T(" m", " м") : ", id " + current.Id));
            Say(current.IsArea ? L.T("Zone placed", "Зона поставлена") : L.T("Object picked", "Объект выбран"));
            // After the window reopens, a guard pick goes straight on to OpenCond, which replaces
            // the chain panel with the condition window.
            EndPicking(reopen: true);
            // После выбора проверки сразу открываются её условия.
            if (r.Slot == SlotGuard) OpenCond(r);
        }

        // --- Маркеры мира ---------------------------------------------------

        private void DrawMarkers(Player p, bool aim)
        {
            // Begin and End frame each marker pass; everything drawn in between is this frame's
            // full set.
            _rings.Begin();
            MoonassWorker w = Selected;
            if (w != null)
            {
                // Точки всех задач работника; при открытом окне невыбранные задачи тусклее.
                System.Collections.Generic.List<ChainTask> tasks = w.GetTasks();
                // Keys of markers already drawn this frame, filled by DrawEnd to avoid stacking
                // identical rings.
                var drawn = new System.Collections.Generic.HashSet<string>();
                for (int ti = 0; ti < tasks.Count; ti++)
                {
                    ChainTask t = tasks[ti];
                    // Example: with the window open and task 2 selected, every other task is drawn
                    // at 0.35 opacity and task 2 at 0.95; with no window, all tasks use 0.95.
                    float o = _panel != null && ti != _sel ? 0.35f : 0.95f;
                    // Ring sizes tell roles apart: source 1.5, guard 1.2 and destination 1.
                    if (t.Src.IsSet) DrawEnd(t.Src, WithAlpha(SrcColor, o), 1.5f, drawn);
                    // A guard is drawn only once it has a condition, because a guard without one
                    // has no effect on the task's display here.
                    if (t.Guard.IsSet && t.Guard.Cond != CellCond.None)
                        DrawEnd(t.Guard, WithAlpha(GuardColor, o), 1.2f, drawn);
                    foreach (ChainRoute route0 in t.Routes)
                    {
                        ChainRoute route = route0;
                        if (!route.Dst.IsSet) continue;
                        DrawEnd(route.Dst, WithAlpha(DstColor, o), 1f, drawn);
                        // The line is raised 1.2 above both ends. It fades from a faint source
                        // colour (opacity o*0.3) to the destination colour, so the direction of
                        // transport can be read.
                        if (t.Src.IsSet)
                            _rings.DrawLine(t.Src.Pos + Vector3.up * 1.2f,
                                route.Dst.Pos + Vector3.up * 1.2f,
                                WithAlpha(SrcColor, o * 0.3f), WithAlpha(DstColor, o));
                    }
                }
                // The selected worker's ring uses SelColor unchanged, so it is never dimmed.
                _rings.Draw(w.transform.position, 0.8f, SelColor);
            }

            // При выборе: кольцо на объекте под прицелом и круг будущей зоны.
            if (aim && Aim(p, out RaycastHit hit))
            {
                // The aim preview is shown only while picking and only when the ray hits
                // something.
                AimThing(hit, out Component obj, out CellKind kind);
                Vector3 pos = hit.point;
                if (obj != null)
                {
                    pos = obj.transform.position;
                    // Stations get a larger ring than chests and bushes.
                    _rings.Draw(pos, kind == CellKind.Station ? 1.5f : 1f, AimColor);
                }
                // The zone preview follows the same centring rule as TryPick, so the circle shows
                // where the zone will actually go.
                if (PickIsZone())
                {
                    // На подходящем объекте зона центрируется по нему.
                    bool onObject = obj != null && kind == PickZoneKind();
                    // An unmatched object or the bare ground uses the hit point, as TryPick does.
                    _rings.Draw(onObject ? pos : hit.point, PickRadius(), AimColor);
                }
            }
            // Must be reached on every path after Begin; there is no early return between them.
            _rings.End();
        }

        /// <summary>
        /// Draws one cell's marker ring and, for zones, the zone circle, once per unique spot,
        /// colour and opacity.
        /// </summary>
        private void DrawEnd(ChainCell c, UnityEngine.Color col, float size,
            System.Collections.Generic.HashSet<string> drawn)
        {
            // Одинаковые точки рисуем один раз.
            string key = string.Format("{0:0.0}|{1:0.0}|{2:0.0}|{3:0.#}|{4:0.00}|{5:0.00}",
                c.Pos.x, c.Pos.y, c.Pos.z, c.Radius, col.g, col.a);
            // The key rounds the position to 0.1 and includes the radius plus the colour's green
            // and alpha. Green differs between source (0.45), destination (0.8) and guard (1), and
            // alpha differs between dimmed and bright. So one chest used as a destination by two
            // tasks at the same opacity is drawn once, while a spot that is both source and
            // destination keeps both rings.
            if (!drawn.Add(key)) return;
            _rings.Draw(c.Pos, size, col);
            if (c.IsArea) _rings.Draw(c.Pos, c.Radius, col); // круг зоны
        }

        /// <summary>
        /// Color is a struct, so changing the parameter's alpha leaves the static colour fields
        /// untouched.
        /// </summary>
        private static UnityEngine.Color WithAlpha(UnityEngine.Color c, float a)
        {
            c.a = a;
            return c;
        }

        // --- Панель --------------------------------------------------------

        private void CloseWindow()
        {
            // Resets everything a window sets up: panel, view, hovered radius button, input block
            // and the click guard.
            if (_panel != null) UnityEngine.Object.Destroy(_panel);
            _panel = null;
            _view = View.None;
            // -1 makes WheelRadius return early until a new mode button is hovered.
            RadiusHover.Code = -1;
            Jotunn.Managers.GUIManager.BlockInput(false);
            // The same three-frame guard as EndPicking and StopPlacing, so the closing click is
            // not taken as a world click.
            _ignoreClicksUntil = UnityEngine.Time.frameCount + 3;
        }

        /// <summary>
        /// Every Build method starts here, so the previous panel is destroyed first and only one
        /// ever exists. A false result means the caller must stop building, because _panel is null.
        /// </summary>
        private bool NewPanel(float w, float h)
        {
            if (_panel != null) UnityEngine.Object.Destroy(_panel);
            _panel = null;
            Jotunn.Managers.GUIManager gm = Jotunn.Managers.GUIManager.Instance;
            // Windows are not queued; the player's click simply does nothing visible, apart from
            // the log warning.
            if (gm == null || Jotunn.Managers.GUIManager.CustomGUIFront == null)
            {
                // Интерфейс Jotunn ещё не готов: окно не открывается, причина пишется в лог.
                ZenvidexPlugin.Log.LogWarning(L.T("Wand window: the Jotunn interface is not ready yet",
                    "Окно жезла: интерфейс Jotunn ещё не готов"));
                return false;
            }
            // Centre anchors with a zero offset place the panel in the middle of the screen.
            _panel = gm.CreateWoodpanel(Jotunn.Managers.GUIManager.CustomGUIFront.transform,
                new Vector2(0.5f, 0.5f), new Vector2(0.5f, 0.5f), Vector2.zero, w, h, false);
            return _panel != null;
        }

        /// <summary>
        /// Shared feedback path for window actions; with no local player the message is dropped.
        /// </summary>
        private static void Say(string msg)
        {
            Player p = Player.m_localPlayer;
            if (p != null) p.Message(MessageHud.MessageType.Center, msg, 0, null);
        }

        // Фраза подтверждения - только при закрытии окна и только если цепочка
        // действительно изменилась с момента открытия.
        private string _openRaw = "";

        /// <summary>
        /// Compares the worker's current chain text with the snapshot from opening and speaks only
        /// if they differ. It also stays silent when the worker has no pairs.
        /// </summary>
        private void AcceptPhrase()
        {
            MoonassWorker w = Selected;
            if (w == null) return;
            string now = MoonassChain.FormatTasks(w.GetTasks());
            // Example: opening, changing a count and changing it back gives equal text, so nothing
            // is said.
            if (now == _openRaw || w.PairCount == 0) return;
            // The snapshot is updated so that a second close without new edits does not repeat the
            // phrase.
            _openRaw = now;
            w.Say(MoonassPhrase.Accept);
        }

        // Каждая правка сразу сохраняется в работнике.
        private void SaveCells()
        {
            // The whole list is handed over on every call, not just the changed cell.
            if (Selected != null) Selected.SaveChain(_tasks);
        }

        /// <summary>
        /// Loads the selected worker's tasks into _tasks and shows the chain window. It is also
        /// used to reopen the window after picking.
        /// </summary>
        private void OpenChain()
        {
            MoonassWorker w = Selected;
            if (w == null) return;
            // The window always starts from the worker's stored chain, which is why edits must be
            // saved before reopening.
            _tasks = MoonassChain.CloneTasks(w.GetTasks());
            // An empty chain shows one blank task so the panel has something to edit. That blank
            // task is not saved until some edit calls SaveCells.
            if (_tasks.Count == 0) _tasks.Add(ChainTask.New());
            // A selection left over from before is reset when it no longer fits the list.
            if (_sel < 0 || _sel >= _tasks.Count) _sel = 0;
            _view = View.Chain;
            BuildChain();
            // Game input is blocked only when a panel was actually built.
            if (_panel != null) Jotunn.Managers.GUIManager.BlockInput(true);
        }

        /// <summary>
        /// Button text for a cell: a prompt when unset; otherwise what it points at and its
        /// distance from the player in whole metres, for example a chest 12.4 m away shows as 12 m.
        /// </summary>
        private string ObjectText(ChainCell c, Player p)
        {
            if (!c.IsSet)
                return c.IsArea ? L.T("Pick the zone center", "Указать центр зоны") : L.T("Pick an object", "Указать объект");
            // Distance is measured from the player, not the camera.
            float dist = Vector3.Distance(p.transform.position, c.Pos);
            if (c.IsArea) return L.F("Zone center - {0:0} m", "Центр зоны - {0:0} м", dist);
            string label = null;
            string bush = MoonassChain.KindName(CellKind.Bush, false);
            switch (c.Kind)
            {
                case CellKind.Chest: label = MoonassChain.KindName(CellKind.Chest, false); break;
                case CellKind.Station:
                    // A station's name is looked up live; if the station cannot be found, the
                    // generic kind name is shown.
                    Smelter sm = MoonassWorker.FindSmelter(c);
                    label = sm != null ? Localization.instance.Localize(sm.m_name)
                        : MoonassChain.KindName(CellKind.Station, false);
                    break;
                default:
                    // Bushes prefer the live bush's item, then the item stored at pick time, then
                    // the bare kind name.
                    Pickable pk = MoonassWorker.FindBush(c);
                    label = pk != null && pk.m_itemPrefab != null
                        ? bush + ": " + MoonassChain.ItemLabel(pk.m_itemPrefab.name)
                        : (!string.IsNullOrEmpty(c.Item) ? bush + ": " + MoonassChain.ItemLabel(c.Item) : bush);
                    break;
            }
            return L.F("{0} - {1:0} m", "{0} - {1:0} м", label, dist);
        }

        private string TaskTitle(int i) => TaskTitleOf(_tasks[i], i);

        // «1. Сундуки -> Печки» - и для сохранённых цепочек тоже.
        private static string TaskTitleOf(ChainTask t, int i)
        {
            // An unset source shows as "?".
            string s1 = t.Src.Kind == CellKind.None ? "?" : MoonassChain.KindName(t.Src.Kind, t.Src.IsArea);
            // Одинаковые куда (несколько печей) называем один раз, без дублей.
            var kinds = new System.Collections.Generic.List<string>();
            // Destination kinds are listed once each, in route order. Example: routes to two
            // station zones and one chest give two names joined by "/"; no set destination gives
            // "?".
            foreach (ChainRoute r in t.Routes)
                if (r.Dst.Kind != CellKind.None
                    && !kinds.Contains(MoonassChain.KindName(r.Dst.Kind, r.Dst.IsArea)))
                    kinds.Add(MoonassChain.KindName(r.Dst.Kind, r.Dst.IsArea));
            // The task number is 1-based in the title.
            string s2 = kinds.Count == 0 ? "?" : string.Join("/", kinds.ToArray());
            return (i + 1) + ". " + s1 + " -> " + s2;
        }

        // Наибольший радиус зоны - из настроек, но не меньше наименьшего.
        private static float MaxRadius => UnityEngine.Mathf.Max(MinRadius, ZenvidexPlugin.ChainMaxRadius.Value);

        /// <summary>
        /// Label of the mode button: "Target" for one object, otherwise the plural kind name of the
        /// zone.
        /// </summary>
        private static string ModeText(ChainCell c)
        {
            if (!c.IsArea) return L.T("Target", "Цель");
            return MoonassChain.KindName(c.Kind, true);
        }

        /// <summary>
        /// Each click advances the cell's mode. The order is: Target, chest zone, station zone,
        /// bush zone (source only), then an empty cell, which reads as Target again. A destination
        /// therefore goes Target, chests, stations, cleared.
        /// </summary>
        private void CycleMode(Ref r)
        {
            if (!ValidRef(r)) return;
            ChainCell c = GetCell(r);
            bool src = r.Slot == SlotSrc;
            // Bushes take part only for the source, matching TryPick's rule that bushes are
            // source-only.
            var order = new System.Collections.Generic.List<CellKind> { CellKind.Chest, CellKind.Station };
            if (src) order.Add(CellKind.Bush);

            if (!c.IsArea)
            {
                // From Target the cell always becomes a chest zone. ChangeKind keeps the condition
                // and items when the cell already was a chest.
                ChangeKind(ref c, order[0], src);
                // Зона по умолчанию - 10 м, но не больше предела из настроек.
                c.Radius = UnityEngine.Mathf.Min(10f, MaxRadius);
                c.Id = "";
            }
            else
            {
                // A kind missing from the order (IndexOf -1), like the last kind, clears the cell.
                int i = order.IndexOf(c.Kind);
                if (i >= 0 && i + 1 < order.Count)
                    ChangeKind(ref c, order[i + 1], src);
                else
                    c = ChainCell.Empty(src); // все виды зоны пройдены - ячейка очищается
            }
            // Set again after a possible reset through ChainCell.Empty, so the flag always matches
            // the slot.
            c.Source = src;
            SetCell(r, c);
            SaveCells();
            BuildChain();
        }

        // Смена вида сбрасывает условие и предметы: у сундука, станка и куста они разные.
        private static void ChangeKind(ref ChainCell c, CellKind kind, bool source)
        {
            // Re-selecting the same kind keeps the current condition and item lists.
            if (c.Kind == kind) return;
            c.Kind = kind;
            c.Cond = MoonassChain.DefaultCond(kind, source);
            c.Item = "";
            c.Items = "";
            c.Not = "";
        }

        // Колесо вверх/вниз меняет радиус зоны под курсором; Shift - по 5 м.
        private void WheelRadius()
        {
            // Set by the hovered mode button, and -1 when none is hovered or the window was
            // closed.
            int code = RadiusHover.Code;
            // Только над кнопкой режима зоны.
            if (code < 0) return;
            // Example: code 303 decodes to task 3 and destination 1; code 100 decodes to the
            // source of task 0.
            var r = new Ref(code % 100, code / 100 - 2);
            // The hovered button may belong to an object-mode cell, which has no radius to change.
            if (!ValidRef(r) || !GetCell(r).IsArea) return;
            float wheel = ZInput.GetMouseScrollWheel();
            if (Mathf.Abs(wheel) < 0.001f || !StepRadius(r, wheel)) return;
            // Only this one label is refreshed in place, without rebuilding the panel, so the
            // pointer stays over the same button.
            if (_modeTexts.TryGetValue(code, out UnityEngine.UI.Text t) && t != null)
                t.text = ModeText(GetCell(r));
        }

        // Радиус округляется до метра и держится в пределах.
        private bool StepRadius(Ref r, float wheel)
        {
            // Returns true only when the radius really changed and was saved, so callers know
            // whether to give feedback.
            if (!ValidRef(r)) return false;
            ChainCell c = GetCell(r);
            // AltPlace works as the Shift modifier here, as in OnClick.
            float step = ZInput.GetButton("AltPlace") ? 5f : 1f;
            // Example: radius 7.4, wheel up with AltPlace gives round(7.4)+5 = 12, then clamped to
            // MaxRadius; radius 2 with wheel down gives 1, clamped back to 2.
            float radius = UnityEngine.Mathf.Clamp(
                UnityEngine.Mathf.Round(c.Radius) + (wheel > 0 ? step : -step), MinRadius, MaxRadius);
            // An unchanged radius, such as a step at either limit, is not saved and returns false.
            if (UnityEngine.Mathf.Approximately(radius, c.Radius)) return false;
            c.Radius = radius;
            SetCell(r, c);
            SaveCells();
            return true;
        }

        // --- Окно цепочки ----------------------------------------------------

        // Список задач слева, выбранная задача - справа.
        private void BuildChain()
        {
            // Rebuilds the chain window: the task list on the left, the selected task's panel on
            // the right, and the bottom button row.
            MoonassWorker w = Selected;
            Player p = Player.m_localPlayer;
            Jotunn.Managers.GUIManager gm = Jotunn.Managers.GUIManager.Instance;
            if (w == null || p == null || gm == null) return;
            // With an empty list these two lines leave _sel at -1, and the "No tasks" text is
            // shown instead of a task panel.
            if (_sel >= _tasks.Count) _sel = _tasks.Count - 1;
            if (_sel < 0 && _tasks.Count > 0) _sel = 0;
            // If the panel cannot be made, nothing else is built.
            if (!NewPanel(WinW, WinH)) return;
            // Stored labels belonged to the destroyed panel; AddModeButton fills the dictionary
            // again.
            _modeTexts.Clear();

            AddText(gm, L.T("Chain: ", "Цепочка: ") + w.Tag, new Vector2(0, -40), 28, gm.ValheimOrange, 700, 44);

            // Больше 10 задач - строки ужимаются, чтобы список уместился.
            int n = _tasks.Count;
            // Up to 10 tasks, rows are 48 high; beyond that the 480-high list area is shared.
            // Example: 16 tasks give 30-high rows and 24-high buttons.
            float rowH = n <= 10 ? 48f : 480f / n;
            float rowBtnH = rowH - 6f;
            for (int i = 0; i < n; i++)
            {
                // A per-iteration copy for the button callbacks; they would otherwise all see the
                // loop variable's final value.
                int k = i;
                float y = -105f - i * rowH;
                // Задача без пары источник-приёмник подсвечена красным.
                bool ready = _tasks[i].Ready;
                // The selected task is marked with "> " and clicking a title selects that task.
                UnityEngine.UI.Text tBtn = AddButton(gm, (i == _sel ? "> " : "") + TaskTitle(i),
                    new Vector2(-425, y), 200, rowBtnH,
                    () => SelectTask(k));
                if (tBtn != null && !ready)
                    tBtn.color = NoPairColor;
                // Стрелки и «×» - отдельными кнопками справа от названия задачи.
                AddArrow(gm, true, new Vector2(-305, y), rowBtnH, i > 0,
                    () => MoveTask(k, -1), ColDelW);
                // Arrows are disabled at the ends of the list, so the first task cannot move up
                // and the last cannot move down.
                AddArrow(gm, false, new Vector2(-270, y), rowBtnH, i < n - 1,
                    () => MoveTask(k, +1), ColDelW);
                // Removal has no confirmation and saves at once.
                AddButton(gm, "×", new Vector2(-235, y), ColDelW, rowBtnH,
                    () => RemoveTask(k));
            }

            // _sel can only be out of range here when the list is empty.
            if (_sel >= 0 && _sel < _tasks.Count) BuildTaskPanel(gm, p, _sel);
            else
                AddText(gm, L.T("No tasks. Press \"+ Task\" or \"My chains\".", "Задач нет. Нажмите «+ Задача» или «Мои цепочки»."),
                    new Vector2(165, -300), 22, UnityEngine.Color.white, 700, RowH);

            // The task cap is read from the configuration each time, so the button shows the
            // current limit.
            int cap = ZenvidexPlugin.ChainMaxCells.Value;
            AddButton(gm, L.F("+ Task ({0}/{1})", "+ Задача ({0}/{1})", n, cap),
                new Vector2(-430, -735), 200, 46, () => AddTask());
            AddButton(gm, L.T("Save chain", "Сохранить цепочку"), new Vector2(-30, -735), 230, 46,
                () => SaveMyChain());
            UnityEngine.UI.Text lib = AddButton(gm, L.T("My chains", "Мои цепочки"), new Vector2(-240, -735), 170, 46,
                () => OpenTemplates());
            // HasSaved parses the player's saved chains on every rebuild to decide whether the
            // library button is usable.
            if (lib != null && !HasSaved())
            {
                UnityEngine.UI.Button b = lib.GetComponentInParent<UnityEngine.UI.Button>();
                if (b != null) b.interactable = false;
                lib.color = new UnityEngine.Color(0.6f, 0.6f, 0.6f, 0.7f);
            }
            // Close goes through AcceptPhrase first, as closing with Esc or the Block button does
            // in Update.
            AddButton(gm, L.T("Close", "Закрыть"), new Vector2(420, -735), 200, 46, () => { AcceptPhrase(); CloseWindow(); });
            AddText(gm, L.T("Mode: \"Target\" - one object; \"Chests / Stations / Bushes\" - a zone: the object button, then LMB anywhere, mouse wheel - radius (Shift - by 5 m), RMB - back. Destination item: it receives only that item (\"Everything else\" - the rest). \"While\" - a check in another chest or station (for example, ingots less than 100).",
                "Режим: «Цель» — один объект; «Сундуки / Станки / Кусты» — зона: кнопка объекта, затем ЛКМ в любом месте, колесо мыши — радиус (Shift — по 5 м), ПКМ — назад. Предмет приёмника: он получает только его («Всё остальное» — прочие). «Пока» — проверка в другом сундуке или станке (например, слитков меньше 100)."),
                new Vector2(0, -670), 15, UnityEngine.Color.white, 1040, 64);
        }

        // Правая часть окна: источник, приёмники и проверка выбранной задачи.
        private void BuildTaskPanel(Jotunn.Managers.GUIManager gm, Player p, int ti)
        {
            // Fixed rows from the top: From at -140, Items at -190, the To header at -245,
            // destinations from -295 every 50, and then the While row.
            ChainTask t = _tasks[ti];
            var src = new Ref(ti, SlotSrc);
            var guard = new Ref(ti, SlotGuard);
            // The title turns red with an explanation while the task lacks a source or any
            // destination.
            AddText(gm, L.F("Task {0}", "Задача {0}", ti + 1) + (t.Ready ? "" : L.T(": a source and at least one destination are needed", ": нужны источник и хотя бы один приёмник")), new Vector2(165, -88), 22,
                t.Ready ? UnityEngine.Color.white : NoPairColor, 740, 36);

            // The source row shares the column layout of the destination rows, so mode, object and
            // condition line up.
            float srcY = -140f;
            AddText(gm, L.T("From", "Откуда"), new Vector2(ColLabelX, srcY), 22, gm.ValheimOrange, ColLabelW, RowH);
            AddModeButton(gm, src, srcY);
            AddButton(gm, ObjectText(t.Src, p), new Vector2(ColObjX, srcY), ColObjW, RowH, () => StartPicking(src));
            AddButton(gm, MoonassChain.CondText(t.Src), new Vector2(ColCondX, srcY), ColCondW, RowH,
                () => OpenCond(src));
            // Какие предметы брать из источника; без списка - все.
            float filterY = -190f;
            AddText(gm, L.T("Items", "Предметы"), new Vector2(ColLabelX, filterY), 20, UnityEngine.Color.white, ColLabelW, RowH);
            // The items filter needs a set source; until then the button text asks for one, and
            // OpenItems refuses.
            AddButton(gm, t.Src.IsSet ? MoonassChain.ItemsText(t.Src.Items) : L.T("Pick the source first", "Сначала укажите источник"),
                new Vector2(102, filterY), 348, RowH,
                () => OpenItems(ItemMode.Filter, src));

            // --- Столбец «Куда» ---
            float dY = -245f;

            AddText(gm, L.T("To", "Куда"), new Vector2(ColLabelX, dY), 22, gm.ValheimOrange, ColLabelW, RowH);
            AddText(gm, L.T("item  /  mode  /  object  /  condition", "предмет  /  режим  /  объект  /  условие"),
                new Vector2(131, dY), 16, UnityEngine.Color.white, 420, RowH);
            AddButton(gm, L.F("+ Destination ({0}/{1})", "+ Приёмник ({0}/{1})", t.Routes.Count, MaxRoutes),
                new Vector2(ColCondX, dY), ColCondW, RowH, () => AddRoute(ti));

            // If any destination names an item, the empty ones read "Everything else"; otherwise
            // they read "Any item".
            bool anyFiltered = false;
            foreach (ChainRoute r0 in t.Routes) if (!string.IsNullOrEmpty(r0.Item)) anyFiltered = true;
            for (int k = 0; k < t.Routes.Count; k++)
            {
                // Per-route copies for the callbacks, as in BuildChain.
                int rk = k;
                var rr = new Ref(ti, rk);
                ChainRoute route = t.Routes[k];
                // Example: the third destination (k=2) sits at -395.
                float y = -295f - k * 50f;
                string itemLabel = string.IsNullOrEmpty(route.Item)
                    ? (anyFiltered ? L.T("Everything else", "Всё остальное") : L.T("Any item", "Любой предмет")) : MoonassChain.ItemLabel(route.Item);
                AddButton(gm, itemLabel, new Vector2(ColLabelX, y), ColLabelW, RowH,
                    () => OpenItems(ItemMode.Route, rr));
                AddModeButton(gm, rr, y);
                AddButton(gm, ObjectText(route.Dst, p), new Vector2(ColObjX, y), ColObjW, RowH,
                    () => StartPicking(rr));
                AddButton(gm, MoonassChain.CondText(route.Dst), new Vector2(ColCondX, y), ColCondW, RowH,
                    () => OpenCond(rr));
                // «×» - удалить приёмник.
                AddButton(gm, "×", new Vector2(ColDelX, y), ColDelW, RowH, () => RemoveRoute(ti, rk));
            }

            // --- «Пока»: проверка в другом сундуке или станке ---
            float gY = -295f - t.Routes.Count * 50f - 5f;
            // Example: with 3 destinations the While row sits at -295 - 150 - 5 = -450, just under
            // the last destination.
            AddText(gm, L.T("While", "Пока"), new Vector2(ColLabelX, gY), 22, gm.ValheimOrange, ColLabelW, RowH);
            AddButton(gm, t.Guard.IsSet ? L.T("Check: ", "Проверять: ") + ObjectText(t.Guard, p) : L.T("Pick a chest or station to check", "Указать сундук или станок для проверки"),
                new Vector2(102, gY), 348, RowH,
                () => StartPicking(guard));
            AddButton(gm, MoonassChain.GuardText(t.Guard), new Vector2(ColCondX, gY), ColCondW, RowH,
                () => OpenCond(guard));
            // Clearing the guard saves an empty cell at once.
            AddButton(gm, "×", new Vector2(ColDelX, gY), ColDelW, RowH, () => ClearGuard(ti));
        }

        /// <summary>
        /// Builds the mode button of one cell. Its label is stored under the cell's code so the
        /// radius wheel can find it.
        /// </summary>
        private void AddModeButton(Jotunn.Managers.GUIManager gm, Ref r, float y)
        {
            ChainCell c = GetCell(r);
            // Надпись кнопки режима запоминается под кодом ячейки: над кнопкой колесо
            // меняет радиус зоны (RadiusHover), а надпись обновляется на месте.
            UnityEngine.UI.Text t = AddButton(gm, ModeText(c), new Vector2(ColModeX, y), ColModeW, RowH, () => CycleMode(r));
            int code = r.Code;
            _modeTexts[code] = t;
            UnityEngine.UI.Button btn = t != null ? t.GetComponentInParent<UnityEngine.UI.Button>() : null;
            if (btn != null)
                btn.gameObject.AddComponent<RadiusHover>().Index = code;
        }

        // --- Задачи: переключение, порядок, добавление, удаление ---

        // Выбранная задача раскрыта в окне и ярче в мире.
        private void SelectTask(int i)
        {
            // Only changes the highlighted task and redraws; nothing is saved.
            if (i < 0 || i >= _tasks.Count) return;
            _sel = i;
            BuildChain();
        }

        /// <summary>
        /// A new task is appended, selected and saved, even while it is still blank.
        /// </summary>
        private void AddTask()
        {
            int cap = ZenvidexPlugin.ChainMaxCells.Value;
            if (_tasks.Count >= cap)
            {
                Say(L.F("No more than {0} tasks (setting [Chain] Max cells)",
                    "Не больше {0} задач (настройка [Chain] Max cells)", cap));
                return;
            }
            // The added task comes from ChainTask.New, the same blank task OpenChain uses for an
            // empty chain.
            _tasks.Add(ChainTask.New());
            _sel = _tasks.Count - 1;
            SaveCells();
            BuildChain();
        }

        /// <summary>
        /// Swaps two neighbouring tasks. The selection follows the task that was selected.
        /// </summary>
        private void MoveTask(int i, int dir)
        {
            int j = i + dir;
            if (i < 0 || i >= _tasks.Count || j < 0 || j >= _tasks.Count) return;
            ChainTask tmp = _tasks[i];
            _tasks[i] = _tasks[j];
            _tasks[j] = tmp;
            // Example: moving task 2 up (i=2, j=1) makes a selection of 2 become 1, while a
            // selection of 1 becomes 2, since that task moved down.
            if (_sel == i) _sel = j;
            else if (_sel == j) _sel = i;
            SaveCells();
            BuildChain();
        }

        /// <summary>
        /// Removes one task and saves the shorter list.
        /// </summary>
        private void RemoveTask(int i)
        {
            if (i < 0 || i >= _tasks.Count) return;
            _tasks.RemoveAt(i);
            // Removing the last task in the list moves the selection to the new last task;
            // removing the only task leaves -1 and an empty chain is saved.
            if (_sel >= _tasks.Count) _sel = _tasks.Count - 1;
            SaveCells();
            BuildChain();
        }

        // --- Приёмники: до 6 в задаче ---

        private void AddRoute(int ti)
        {
            // Adds one empty destination, up to MaxRoutes, to the given task and saves it.
            if (ti < 0 || ti >= _tasks.Count) return;
            ChainTask t = _tasks[ti];
            if (t.Routes.Count >= MaxRoutes)
            {
                Say(L.F("No more than {0} destinations in a task", "Не больше {0} приёмников в задаче", MaxRoutes));
                return;
            }
            t.Routes.Add(ChainTask.NewRoute()); // новый — без объекта, без условий
            SaveCells();
            BuildChain();
        }

        private void RemoveRoute(int ti, int k)
        {
            if (ti < 0 || ti >= _tasks.Count) return;
            ChainTask t = _tasks[ti];
            if (k < 0 || k >= t.Routes.Count) return;
            // The last remaining route is reset rather than removed, so a task always keeps at
            // least one destination row.
            if (t.Routes.Count <= 1)
                t.Routes[0] = ChainTask.NewRoute(); // у задачи должен остаться хоть один приёмник
            else
                t.Routes.RemoveAt(k);
            SaveCells();
            BuildChain();
        }

        // «×» у проверки: снять проверку.
        private void ClearGuard(int ti)
        {
            // The guard is replaced with an empty non-source cell, as CycleMode does when it
            // clears a cell.
            if (ti < 0 || ti >= _tasks.Count) return;
            _tasks[ti].Guard = ChainCell.Empty(false);
            SaveCells();
            BuildChain();
        }

        /// <summary>
        /// Opens the condition window for one cell. An unset cell is refused, because the item list
        /// comes from its objects.
        /// </summary>
        private void OpenCond(Ref r)
        {
            if (!ValidRef(r)) return;
            ChainCell c = GetCell(r);
            if (!c.IsSet)
            {
                Say(r.Slot == SlotGuard ? L.T("Pick the object to check first", "Сначала укажите объект проверки") : L.T("Pick an object or a zone first", "Сначала укажите объект или зону"));
                return;
            }
            _condRef = r;
            // Browsing starts at the stored item; _browse can later move past items that cannot be
            // stored.
            _browse = c.Item;
            _view = View.Cond;
            BuildCond();
        }

        // --- Условия ячейки ---

        // У «Есть» и «Больше»/«Меньше» есть предмет.
        private static bool UsesItem(CellCond cond) =>
            cond == CellCond.Has || cond == CellCond.More || cond == CellCond.Less;

        // Условия по виду ячейки: у сундука и у проверки - наличие и счёт, у станка-приёмника -
        // место и «меньше»; у станка-источника и куста условий нет.
        private static System.Collections.Generic.List<CellCond> CondOptions(ChainCell c, int slot)
        {
            // The options depend on slot and kind. A guard gets none, has, more and less on a
            // chest or station, and nothing otherwise. A chest in any other slot gets the same
            // four, a destination station gets none, room and less, and a source station or any
            // bush gets an empty list.
            var opts = new System.Collections.Generic.List<CellCond>();
            bool chest = c.Kind == CellKind.Chest;
            bool station = c.Kind == CellKind.Station;
            // Guards are handled first, so a station guard gets item counts rather than the
            // station's room condition.
            if (slot == SlotGuard)
            {
                if (chest || station)
                    opts.AddRange(new[] { CellCond.None, CellCond.Has, CellCond.More, CellCond.Less });
                return opts;
            }
            // An empty result makes BuildCond show the explanation text instead of buttons.
            if (chest) opts.AddRange(new[] { CellCond.None, CellCond.Has, CellCond.More, CellCond.Less });
            else if (station && slot != SlotSrc) opts.AddRange(new[] { CellCond.None, CellCond.Space, CellCond.Less });
            return opts;
        }

        /// <summary>
        /// The no-condition label is worded differently for the guard.
        /// </summary>
        private static string CondLabel(CellCond cond, int slot)
        {
            switch (cond)
            {
                case CellCond.Has: return L.T("While has", "Пока есть");
                case CellCond.More: return L.T("While more", "Пока больше");
                case CellCond.Less: return L.T("While less", "Пока меньше");
                case CellCond.Space: return L.T("While there is room", "Пока есть место");
                default: return slot == SlotGuard ? L.T("No check", "Без проверки") : L.T("No condition", "Без условия");
            }
        }

        // Предметы ячейки: в сундуках, на входе или выходе станков, в кустах.
        private static System.Collections.Generic.List<string> CollectItems(ChainCell c, bool asSource, bool portableOnly, bool addPlayer)
        {
            // Builds a de-duplicated list of item prefab names for a cell, with zones covering
            // every matching object found by AreaObjects. portableOnly is passed on as
            // stackableOnly, so it keeps only items whose stack size is above 1.
            var list = new System.Collections.Generic.List<string>();
            if (c.IsSet)
            {
                if (c.Kind == CellKind.Chest)
                {
                    foreach (Container cont in ChestsOf(c))
                        AddStackables(list, cont.GetInventory(), portableOnly);
                }
                else if (c.Kind == CellKind.Station)
                {
                    foreach (Smelter sm in StationsOf(c))
                    {
                        // A station as a source offers what it produces (m_to); as a destination
                        // it offers what it takes in (m_from) plus its fuel.
                        if (sm.m_conversion != null)
                            foreach (Smelter.ItemConversion conv in sm.m_conversion)
                            {
                                if (conv == null) continue;
                                if (asSource && conv.m_to != null) AddName(list, conv.m_to.gameObject.name);
                                if (!asSource && conv.m_from != null) AddName(list, conv.m_from.gameObject.name);
                            }
                        // Fuel is only offered for the destination side, since it goes into the
                        // station.
                        if (!asSource && sm.m_fuelItem != null) AddName(list, sm.m_fuelItem.gameObject.name);
                    }
                }
                else if (c.Kind == CellKind.Bush)
                {
                    foreach (Pickable b in BushesOf(c))
                        if (b.m_itemPrefab != null) AddName(list, b.m_itemPrefab.name);
                    if (!string.IsNullOrEmpty(c.Item)) AddName(list, c.Item);
                }
            }
            // Для сундуков по желанию добавляются складываемые вещи игрока.
            Player p = Player.m_localPlayer;
            // Only chest cells add the player's own stackable items, and only when the caller
            // asks.
            if (addPlayer && p != null && c.Kind == CellKind.Chest)
                AddStackables(list, p.GetInventory(), stackableOnly: true);
            return list;
        }

        /// <summary>
        /// Keeps list order and skips empty names, so failed prefab lookups that return "" never
        /// enter a list.
        /// </summary>
        private static void AddName(System.Collections.Generic.List<string> list, string n)
        {
            if (!string.IsNullOrEmpty(n) && !list.Contains(n)) list.Add(n);
        }

        /// <summary>
        /// These three helpers yield lazily, from the zone's objects or the single object; an
        /// object that cannot be found yields nothing.
        /// </summary>
        private static System.Collections.Generic.IEnumerable<Container> ChestsOf(ChainCell c)
        {
            if (c.IsArea)
                foreach (Component o in MoonassWorker.AreaObjects(c))
                {
                    Container cont = o as Container;
                    if (cont != null) yield return cont;
                }
            else
            {
                Container cont = MoonassWorker.FindChest(c);
                if (cont != null) yield return cont;
            }
        }

        private static System.Collections.Generic.IEnumerable<Smelter> StationsOf(ChainCell c)
        {
            if (c.IsArea)
                foreach (Component o in MoonassWorker.AreaObjects(c))
                {
                    Smelter sm = o as Smelter;
                    if (sm != null) yield return sm;
                }
            else
            {
                Smelter sm = MoonassWorker.FindSmelter(c);
                if (sm != null) yield return sm;
            }
        }

        private static System.Collections.Generic.IEnumerable<Pickable> BushesOf(ChainCell c)
        {
            if (c.IsArea)
                foreach (Component o in MoonassWorker.AreaObjects(c))
                {
                    Pickable b = o as Pickable;
                    if (b != null) yield return b;
                }
            else
            {
                Pickable b = MoonassWorker.FindBush(c);
                if (b != null) yield return b;
            }
        }

        // Предметы для условия ячейки; вещи игрока - кроме источника.
        private System.Collections.Generic.List<string> Candidates(ChainCell c, int slot)
        {
            // Always lists the cell from the destination side. The player's items are added for
            // every slot except the source.
            var list = CollectItems(c, false, portableOnly: false, addPlayer: slot != SlotSrc);
            // The stored item stays selectable even when no object or inventory holds it now.
            if (c.Item != "" && !list.Contains(c.Item)) list.Add(c.Item);
            string log = L.F("[window] item list for the condition: {0}{1}, {2} in the list: {3}",
                "[окно] список предметов для условия: {0}{1}, в списке {2}: {3}", c.Kind,
                c.IsArea ? L.T(" (zone)", " (зона)") : "", list.Count, string.Join(", ", list.ToArray()));
            // BuildCond and CycleItem call this on every rebuild, so an identical list is logged
            // only once in a row.
            if (log != _lastCandLog) { _lastCandLog = log; ZenvidexPlugin.Log.LogInfo(log); }
            return list;
        }

        // Имена префабов предметов инвентаря; по желанию - только складываемых.
        private static void AddStackables(System.Collections.Generic.List<string> list,
            Inventory inv, bool stackableOnly)
        {
            // A missing inventory simply adds nothing.
            if (inv == null) return;
            foreach (ItemDrop.ItemData data in inv.GetAllItems())
            {
                // Single items such as armour and weapons are skipped when only stackables are
                // wanted.
                if (stackableOnly && data.m_shared.m_maxStackSize <= 1) continue;
                // Without a drop prefab, the prefab is looked up by its shared item name.
                string prefab = data.m_dropPrefab != null ? data.m_dropPrefab.name
                    : PrefabBySharedName(data);
                AddName(list, prefab);
            }
        }

        // У данных из инвентаря m_dropPrefab бывает пуст - тогда префаб ищем в ObjectDB по имени предмета.
        private static string PrefabBySharedName(ItemDrop.ItemData item)
        {
            // A linear scan over every registered item. It returns "" when the database is missing
            // or nothing matches, and AddName then skips that value.
            if (ObjectDB.instance == null) return "";
            foreach (UnityEngine.GameObject go in ObjectDB.instance.m_items)
            {
                ItemDrop id = go != null ? go.GetComponent<ItemDrop>() : null;
                if (id != null && id.m_itemData.m_shared.m_name == item.m_shared.m_name)
                    return go.name;
            }
            return "";
        }

        /// <summary>
        /// Rebuilds the condition window for _condRef: option buttons, then the item browser for
        /// item conditions, then the count controls for more and less.
        /// </summary>
        private void BuildCond()
        {
            Jotunn.Managers.GUIManager gm = Jotunn.Managers.GUIManager.Instance;
            if (gm == null || !ValidRef(_condRef)) return;
            ChainCell c = GetCell(_condRef);
            int slot = _condRef.Slot;
            // A stale ref or a missing Jotunn manager leaves the previous panel as it is.
            if (!NewPanel(720f, 440f)) return;

            string who = slot == SlotGuard ? L.T("\"while\" check", "проверка «пока»") : slot == SlotSrc ? L.T("source condition", "условие источника") : L.T("destination condition", "условие приёмника");
            AddText(gm, L.F("Task {0}: {1}", "Задача {0}: {1}", _condRef.Task + 1, who), new Vector2(0, -40), 26, gm.ValheimOrange, 640, 44);

            // Кнопки условий - в ряд по центру.
            System.Collections.Generic.List<CellCond> options = CondOptions(c, slot);
            // No options means the cell type has no conditions; only the explanation and the Done
            // button are shown.
            if (options.Count == 0)
            {
                AddText(gm, L.T("This cell has no conditions: a station or bush as a source gives everything it has. Which items to take is chosen in the task window (the \"Items\" button).",
                    "Для этой ячейки условий нет: станок или куст в роли источника отдаёт всё, что у него есть. Какие предметы брать, выбирается в окне задачи (кнопка «Предметы»)."), new Vector2(0, -150), 20, UnityEngine.Color.white, 620, 100);
            }
            else
            {
                // Option buttons use the label column width, 160, with 10 between them.
                float w = ColLabelW;
                for (int k = 0; k < options.Count; k++)
                {
                    CellCond cond = options[k];
                    // The buttons are centred around x=0. Example with 4 options: (k-1.5)*170
                    // gives -255, -85, 85 and 255; with 3 options it gives -170, 0 and 170.
                    float x = ((k - (options.Count - 1) / 2f) * (w + 10));
                    AddButton(gm, (cond == c.Cond ? "> " : "") + CondLabel(cond, slot), new Vector2(x, -105),
                        w, 48, () => SetCond(cond));
                }
            }

            // Предмет условия листается стрелками.
            if (options.Count > 0 && UsesItem(c.Cond))
            {
                // Rebuilt on each redraw, so items put into the object while the window is open
                // appear on the next click.
                System.Collections.Generic.List<string> list = Candidates(c, slot);
                if (list.Count == 0)
                    AddText(gm, L.T("No items: put an item into the object or take it into your inventory.",
                        "Нет предметов: положите предмет в объект или возьмите его в инвентарь."), new Vector2(0, -200), 20, UnityEngine.Color.white, 620, 60);
                else
                {
                    // The shown entry is _browse when it is listed, else the stored item. If
                    // neither is listed, IndexOf gives -1 and the first entry is shown.
                    int pos = Mathf.Max(0, list.IndexOf(list.Contains(_browse) ? _browse : c.Item));
                    string shown = list[pos];
                    // A non-stackable item can be browsed but not stored; the warning states what
                    // the condition still holds.
                    bool stackable = MoonassWorker.MaxStackOf(shown) > 1;
                    AddButton(gm, "<", new Vector2(-270, -200), 60, 50, () => CycleItem(-1));
                    AddIcon(MoonassChain.ItemIcon(shown), new Vector2(-175, -200), 48);
                    AddText(gm, string.Format("{0} ({1}/{2})", MoonassChain.ItemLabel(shown), pos + 1, list.Count),
                        new Vector2(30, -200), 22, UnityEngine.Color.white, 300, 44);
                    AddButton(gm, ">", new Vector2(270, -200), 60, 50, () => CycleItem(+1));
                    if (!stackable)
                    {
                        // If the shown item is the stored one, the player is asked to pick
                        // another; otherwise the warning names the stored item, or nothing if none
                        // is stored.
                        string fallback = c.Item == shown
                            ? L.T("Pick another item.", "Выберите другой предмет.")
                            : L.T("The condition keeps: ", "В условии остаётся: ") + (c.Item != "" ? MoonassChain.ItemLabel(c.Item) : L.T("nothing", "ничего")) + ".";
                        AddText(gm, L.T("Cannot be carried: this item does not stack. ",
                            "Не переносит: этот предмет не складывается в стопку. ") + fallback,
                            new Vector2(0, -238), 15, new UnityEngine.Color(1f, 0.55f, 0.45f), 640, 26);
                    }
                }
            }

            // Counts matter only for more and less, so the counter row is shown only for those
            // two.
            if (options.Count > 0)
                if (c.Cond == CellCond.More || c.Cond == CellCond.Less)
                {
                    AddButton(gm, "-10", new Vector2(-260, -275), 80, 46, () => ChangeCount(-10));
                    AddButton(gm, "-1", new Vector2(-165, -275), 70, 46, () => ChangeCount(-1));
                    AddText(gm, c.Count.ToString(), new Vector2(0, -275), 26, UnityEngine.Color.white, 140, 44);
                    AddButton(gm, "+1", new Vector2(165, -275), 70, 46, () => ChangeCount(+1));
                    AddButton(gm, "+10", new Vector2(260, -275), 80, 46, () => ChangeCount(+10));
                }

            // Done saves nothing extra, since every change was already saved when it was made.
            AddButton(gm, L.T("Done", "Готово"), new Vector2(0, -375), ColObjW, 48, BackToChain);
        }

        /// <summary>
        /// Returns to the chain window from _tasks as it is, without reloading from the worker;
        /// edits were already saved there.
        /// </summary>
        private void BackToChain()
        {
            _view = View.Chain;
            BuildChain();
        }

        /// <summary>
        /// Sets the cell's condition, picks an item if the new condition needs one and none is set,
        /// and redraws the window.
        /// </summary>
        private void SetCond(CellCond cond)
        {
            ChainCell c = GetCell(_condRef);
            c.Cond = cond;
            // Условию с предметом берём первый складываемый предмет из списка.
            if (UsesItem(cond) && c.Item == "")
            {
                // The first stackable candidate becomes the item. If there is none, Item stays
                // empty and BuildCond shows the empty-list or warning text.
                foreach (string name in Candidates(c, _condRef.Slot))
                    if (MoonassWorker.MaxStackOf(name) > 1) { c.Item = name; break; }
                _browse = c.Item;
            }
            // У источника условие с предметом заменяет список предметов.
            if (_condRef.Slot == SlotSrc && UsesItem(cond) && c.Item != "")
                c.Items = "";
            // Written back and saved before the redraw, which reads the cell again.
            SetCell(_condRef, c);
            SaveCells();
            BuildCond();
        }

        /// <summary>
        /// Steps through the candidates. Only stackable items are copied into the condition, while
        /// _browse follows every step.
        /// </summary>
        private void CycleItem(int dir)
        {
            ChainCell c = GetCell(_condRef);
            System.Collections.Generic.List<string> all = Candidates(c, _condRef.Slot);
            if (all.Count == 0) return;
            // Shows the same entry BuildCond displays, so the arrows move from what the player
            // sees.
            int pos = all.IndexOf(all.Contains(_browse) ? _browse : c.Item);
            // Wraps both ways. Example with 5 items: 4 and +1 gives 0; 0 and -1 gives (0-1+5)%5 =
            // 4. Only an unlisted current entry gives -1, and then it jumps to 0 without stepping.
            pos = pos < 0 ? 0 : (pos + dir + all.Count) % all.Count;
            _browse = all[pos];
            // Складывается в стопку - сразу в условие. Штучный (броня, оружие) можно
            // только посмотреть в списке, в условие не пойдёт.
            if (MoonassWorker.MaxStackOf(_browse) > 1)
            {
                // For the source, setting an item clears the Items list, the same rule SetCond and
                // PickItem keep.
                c.Item = _browse;
                if (_condRef.Slot == SlotSrc) c.Items = "";
            }
            SetCell(_condRef, c);
            SaveCells();
            BuildCond();
        }

        /// <summary>
        /// Adjusts the condition count by the button's step.
        /// </summary>
        private void ChangeCount(int delta)
        {
            ChainCell c = GetCell(_condRef);
            // Example: 5 with -10 gives 0; 9995 with +10 gives 9999.
            c.Count = UnityEngine.Mathf.Clamp(c.Count + delta, 0, 9999);
            SetCell(_condRef, c);
            SaveCells();
            BuildCond();
        }

        /// <summary>
        /// Items are stored as one comma-joined string. Empty entries are dropped, so ",a,,b" gives
        /// a and b, and an empty string gives an empty list.
        /// </summary>
        private static System.Collections.Generic.List<string> SplitList(string s)
        {
            return string.IsNullOrEmpty(s) ? new System.Collections.Generic.List<string>()
                : System.Linq.Enumerable.ToList(s.Split(new[] { ',' }, System.StringSplitOptions.RemoveEmptyEntries));
        }

        // --- Список предметов источника (какие брать) и приёмника (куда какой) ---

        private void OpenItems(ItemMode mode, Ref r)
        {
            // Both modes list the source's items, so a source must be set even when editing a
            // destination.
            if (!ValidRef(r)) return;
            ChainCell src = _tasks[r.Task].Src;
            // The same message the Items button shows before a source exists.
            if (!src.IsSet) { Say(L.T("Pick the source first", "Сначала укажите источник")); return; }
            _itemMode = mode;
            _itemRef = r;
            _itemPage = 0;
            // Items are listed from the source side: a station's outputs, a bush's item, or a
            // chest's stackables plus the player's stackables. Only stackable items are kept.
            _itemList = CollectItems(src, asSource: true, portableOnly: true, addPlayer: true);
            // Уже выбранные предметы остаются в списке, даже если их сейчас нет в источнике.
            if (mode == ItemMode.Filter) foreach (string n in SplitList(src.Items)) AddName(_itemList, n);
            else { string cur = _tasks[r.Task].Routes[r.Slot].Item; if (!string.IsNullOrEmpty(cur)) AddName(_itemList, cur); }
            // The list is fixed until the window is reopened; paging and toggling reuse it.
            _view = View.Items;
            BuildItems();
        }

        /// <summary>
        /// Draws one page of the item list. In filter mode each entry is a toggle; in route mode a
        /// click chooses a single item.
        /// </summary>
        private void BuildItems()
        {
            Jotunn.Managers.GUIManager gm = Jotunn.Managers.GUIManager.Instance;
            if (gm == null || !ValidRef(_itemRef)) return;
            ChainTask t = _tasks[_itemRef.Task];
            bool filter = _itemMode == ItemMode.Filter;
            if (!NewPanel(800f, 640f)) return;
            AddText(gm, filter ? L.F("Task {0}: which items to take", "Задача {0}: какие предметы брать", _itemRef.Task + 1)
                            : L.F("Task {0}: which item goes to this destination", "Задача {0}: какой предмет в этот приёмник", _itemRef.Task + 1),
                new Vector2(0, -40), 26, gm.ValheimOrange, 740, 44);

            // In filter mode there is no single current item, and in route mode there is no wanted
            // list.
            string current = filter ? "" : t.Routes[_itemRef.Slot].Item;
            System.Collections.Generic.List<string> wanted = filter ? SplitList(t.Src.Items)
                : new System.Collections.Generic.List<string>();

            // Ceiling division with at least one page. Example: 30 items give (30+13)/14 = 3
            // pages, and 0 items give 1.
            int pages = UnityEngine.Mathf.Max(1, (_itemList.Count + ItemsPerPage - 1) / ItemsPerPage);
            _itemPage = UnityEngine.Mathf.Clamp(_itemPage, 0, pages - 1);
            // An empty list still shows the paging row and the bottom buttons.
            if (_itemList.Count == 0)
                AddText(gm, L.T("No items found: put an item into the source or take it into your inventory.",
                    "Предметов не найдено: положите предмет в источник или возьмите его в инвентарь."),
                    new Vector2(0, -200), 20, UnityEngine.Color.white, 700, 60);

            // Двумя столбцами.
            for (int k = 0; k < ItemsPerPage; k++)
            {
                // Example: on page 2 (index 1), k=0 shows item 14.
                int idx = _itemPage * ItemsPerPage + k;
                if (idx >= _itemList.Count) break;
                string name = _itemList[idx];
                // Even slots go in the left column and odd slots in the right. Each pair shares a
                // row 50 lower than the last, so k=13 sits at the right, at -110 - 6*50 = -410.
                float colX = k % 2 == 0 ? -195 : 195;
                float y = -110 - (k / 2) * 50;
                // Filter entries show a check box, and the chosen route item shows "> ".
                bool on = filter ? wanted.Contains(name) : current == name;
                string mark = filter ? (on ? "[x] " : "[ ] ") : (on ? "> " : "");
                AddIcon(MoonassChain.ItemIcon(name), new Vector2(colX - 165, y), 36);
                AddButton(gm, mark + MoonassChain.ItemLabel(name), new Vector2(colX + 20, y), 300, RowH, () => PickItem(name));
            }

            // Постранично: иначе окно вылезает за экран.
            AddButton(gm, "<", new Vector2(-300, -485), 60, 44, () => ItemsPage(-1));
            AddText(gm, L.F("Page {0}/{1}", "Стр. {0}/{1}", _itemPage + 1, pages), new Vector2(0, -485), 20, UnityEngine.Color.white, 200, RowH);
            AddButton(gm, ">", new Vector2(300, -485), 60, 44, () => ItemsPage(+1));

            if (filter)
                AddButton(gm, L.T("All items", "Все предметы"), new Vector2(-200, -560), 300, 46, () =>
                {
                    // An empty Items list means the source gives every item.
                    ChainCell c = _tasks[_itemRef.Task].Src;
                    c.Items = "";
                    _tasks[_itemRef.Task].Src = c;
                    SaveCells();
                    BuildItems();
                });
            else
                AddButton(gm, L.T("Everything else / any", "Всё остальное / любой"), new Vector2(-200, -560), 300, 46, () => PickItem(""));
            // Done simply returns, since each toggle has been saved.
            AddButton(gm, L.T("Done", "Готово"), new Vector2(200, -560), 200, 46, BackToChain);
        }

        /// <summary>
        /// May step outside the page range; BuildItems clamps _itemPage on the next build.
        /// </summary>
        private void ItemsPage(int dir)
        {
            _itemPage += dir;
            BuildItems();
        }

        /// <summary>
        /// Applies a click in the item window. Filter mode toggles the item in the source's list;
        /// route mode sets the destination's item and returns to the chain window.
        /// </summary>
        private void PickItem(string name)
        {
            if (!ValidRef(_itemRef)) return;
            ChainTask t = _tasks[_itemRef.Task];
            if (_itemMode == ItemMode.Filter)
            {
                // List.Remove returns false when the name is absent, which is when the name gets
                // added, so one click toggles it.
                System.Collections.Generic.List<string> list = SplitList(t.Src.Items);
                // Toggled items keep their click order in the stored string.
                if (!list.Remove(name)) list.Add(name);
                ChainCell src = t.Src;
                src.Items = string.Join(",", list.ToArray());
                // Со списком предметов условие с предметом у источника снимается.
                if (src.Items != "" && UsesItem(src.Cond)) { src.Cond = CellCond.None; src.Item = ""; }
                // A non-empty list also drops an item condition on the source, as the line above
                // does; the whole cell is then stored back on the task.
                t.Src = src;
                SaveCells();
                BuildItems(); // на месте - можно отметить несколько подряд
            }
            else
            {
                // An empty name, from the "Everything else / any" button, clears the destination's
                // item.
                ChainRoute rt = t.Routes[_itemRef.Slot];
                rt.Item = name; // пустой - любой предмет или всё остальное
                t.Routes[_itemRef.Slot] = rt;
                SaveCells();
                // A route takes one item, so the window closes after the choice.
                BackToChain();
            }
        }

        // --- Мои цепочки ---

        // Цепочки хранятся в данных персонажа.
        private const string SavedPrefix = "moonass_tpl_";
        /// <summary>
        /// SaveMyChain refuses a new chain once this many are stored.
        /// </summary>
        private const int MaxSavedChains = 8;

        // Имена по умолчанию показываем на текущем языке, на каком бы их ни сохранили.
        private static string DisplaySavedName(string stored, int id)
        {
            // Example: a chain stored as either language's default name for id 3 is shown with the
            // current language's default for 3. A name that differs in any way, including its
            // number, is shown as stored.
            return stored == "Chain " + id || stored == "Цепочка " + id
                ? L.T("Chain ", "Цепочка ") + id : stored;
        }

        /// <summary>
        /// Reads every saved chain from the player's custom data. Keys without the prefix, keys
        /// without a number, values without a name line, and chains that parse to no tasks are
        /// skipped.
        /// </summary>
        private static System.Collections.Generic.List<SavedChain> LoadSaved()
        {
            var list = new System.Collections.Generic.List<SavedChain>();
            Player p = Player.m_localPlayer;
            if (p == null || p.m_customData == null) return list;
            foreach (System.Collections.Generic.KeyValuePair<string, string> kv in p.m_customData)
            {
                // Other data in the same dictionary is left alone by keying on the prefix.
                if (!kv.Key.StartsWith(SavedPrefix)) continue;
                if (!int.TryParse(kv.Key.Substring(SavedPrefix.Length), out int id)) continue;
                int nl = kv.Value.IndexOf('\n');
                // A value without a newline has no name/tasks split and is ignored.
                if (nl < 0) continue;
                System.Collections.Generic.List<ChainTask> saved = MoonassChain.ParseTasks(kv.Value.Substring(nl + 1));
                // Each call parses the stored text afresh, so the returned task lists are new
                // objects.
                if (saved.Count > 0)
                    list.Add(new SavedChain { Id = id, Name = DisplaySavedName(kv.Value.Substring(0, nl), id), Tasks = saved });
            }
            // Sorted by id for a stable order.
            list.Sort((a, b) => a.Id.CompareTo(b.Id));
            return list;
        }

        /// <summary>
        /// A full load and parse is done just to answer yes or no.
        /// </summary>
        private static bool HasSaved() => LoadSaved().Count > 0;

        /// <summary>
        /// Stores the current chain under a new numbered key with a default name.
        /// </summary>
        private void SaveMyChain()
        {
            Player p = Player.m_localPlayer;
            if (p == null || p.m_customData == null) return;
            bool any = false;
            // A chain is saved only if at least one task has a source set.
            foreach (ChainTask t in _tasks) if (t.Src.IsSet) any = true;
            if (!any)
            {
                Say(L.T("Nothing to save: the chain has no tasks with a source", "Нечего сохранять: в цепочке нет задач с источником"));
                return;
            }
            System.Collections.Generic.List<SavedChain> all = LoadSaved();
            // The limit counts only chains that LoadSaved accepted.
            if (all.Count >= MaxSavedChains)
            {
                Say(L.F("You can keep at most {0} chains: delete one in \"My chains\"",
                    "Можно хранить не больше {0} цепочек: удалите лишнюю в «Мои цепочки»", MaxSavedChains));
                return;
            }
            // The new id is one above the highest, starting at 1. Example: ids 1, 2 and 5 give 6,
            // and the gaps left by deletions are not reused.
            int maxId = 1;
            foreach (SavedChain s in all) maxId = UnityEngine.Mathf.Max(maxId, s.Id + 1);
            string name = L.T("Chain ", "Цепочка ") + maxId;
            // Value layout: the name, a newline, then the formatted tasks, which is what LoadSaved
            // splits at the first newline.
            p.m_customData[SavedPrefix + maxId] = name + "\n" + MoonassChain.FormatTasks(_tasks);
            ZenvidexPlugin.Log.LogInfo(L.F("[window] chain saved: \"{0}\", tasks {1}", "[окно] цепочка сохранена: «{0}», задач {1}", name, _tasks.Count));
            Say(L.F("Saved: \"{0}\"", "Сохранено: «{0}»", name));
            // The rebuild enables the "My chains" button now that a chain exists.
            BuildChain(); // «Мои цепочки» становятся доступны
        }

        /// <summary>
        /// Opens the saved-chain list, or explains that there is none.
        /// </summary>
        private void OpenTemplates()
        {
            if (!HasSaved())
            {
                Say(L.T("There are no saved chains", "Сохранённых цепочек нет"));
                return;
            }
            _view = View.Tpl;
            BuildTemplates();
        }

        /// <summary>
        /// Lists the saved chains with load and delete buttons and a short preview under each.
        /// </summary>
        private void BuildTemplates()
        {
            Jotunn.Managers.GUIManager gm = Jotunn.Managers.GUIManager.Instance;
            if (gm == null) return;
            System.Collections.Generic.List<SavedChain> saved = LoadSaved();
            // If the last chain was just deleted, the window falls back to the chain view.
            if (saved.Count == 0) { BackToChain(); return; }

            // The height grows with the list. Example: 3 chains give 160 + 216 = 376.
            float panelH = 160f + saved.Count * 72f;
            if (!NewPanel(820f, panelH)) return;
            AddText(gm, L.T("My chains", "Мои цепочки"), new Vector2(0, -40), 28, gm.ValheimOrange, 700, 44);
            for (int k = 0; k < saved.Count; k++)
            {
                SavedChain ch = saved[k];
                int id = ch.Id;
                float y = -105f - k * 72f;
                AddButton(gm, L.F("{0} (tasks: {1})", "{0} (задач: {1})", ch.Name, ch.Tasks.Count),
                    new Vector2(-30, y), 680, RowH, () => LoadMyChain(id));
                AddButton(gm, "×", new Vector2(345, y), 50, RowH, () => DeleteMyChain(id));
                // Превью: первые задачи цепочки, «;» между ними.
                var titles = new System.Collections.Generic.List<string>();
                // The preview shows at most the first four task titles and adds an ellipsis when
                // there are more.
                for (int i = 0; i < ch.Tasks.Count && i < 4; i++) titles.Add(TaskTitleOf(ch.Tasks[i], i));
                string preview = string.Join(";  ", titles.ToArray()) + (ch.Tasks.Count > 4 ? ";  ..." : "");
                AddText(gm, preview, new Vector2(-30, y - 31), 15, UnityEngine.Color.white, 680, 24);
            }
            // Placed 45 above the panel's bottom edge whatever its height.
            AddButton(gm, L.T("Back", "Назад"), new Vector2(0, -panelH + 45), 200, 46, BackToChain);
        }

        /// <summary>
        /// Appends a saved chain to the current tasks, replacing a lone blank task, if the task cap
        /// allows it.
        /// </summary>
        private void LoadMyChain(int id)
        {
            foreach (SavedChain ch in LoadSaved())
            {
                if (ch.Id != id) continue;
                int cap = ZenvidexPlugin.ChainMaxCells.Value;
                // A single task without a source counts as empty; it is replaced instead of kept.
                bool blank = _tasks.Count == 1 && !_tasks[0].Src.IsSet; // пустая задача на месте - заменяется
                // Example with a cap of 10: 4 real tasks plus a 7-task chain makes 11, so it is
                // refused; a blank chain plus the same 7 is accepted.
                if ((blank ? 0 : _tasks.Count) + ch.Tasks.Count > cap)
                {
                    Say(L.F("Not enough room: the chain has {0} tasks, and no more than {1} are allowed",
                        "Не хватает места: в цепочке {0} задач, а можно не больше {1}", ch.Tasks.Count, cap));
                    return;
                }
                // The blank task is removed only after the capacity check passes.
                if (blank) _tasks.Clear();
                int at = _tasks.Count;
                // The loaded tasks are appended after the existing ones.
                _tasks.AddRange(ch.Tasks);
                // The first appended task becomes selected.
                _sel = at;
                SaveCells();
                ZenvidexPlugin.Log.LogInfo(L.F("[window] loaded \"{0}\": tasks {1}", "[окно] загружена «{0}»: задач {1}", ch.Name, ch.Tasks.Count));
                Say(L.F("Added: \"{0}\"", "Добавлено: «{0}»", ch.Name));
                BackToChain();
                return;
            }
        }

        /// <summary>
        /// Deletes one saved chain from player data.
        /// </summary>
        private void DeleteMyChain(int id)
        {
            Player p = Player.m_localPlayer;
            if (p == null || p.m_customData == null) return;
            // Removing a key that does not exist changes nothing, and the list is redrawn either
            // way.
            p.m_customData.Remove(SavedPrefix + id);
            BuildTemplates(); // обновить список
        }

        // --- Меню жезла (ПКМ не по дому) ---

        private void OpenMenu()
        {
            // Builds the wand menu with help text and the two house-building buttons.
            Jotunn.Managers.GUIManager gm = Jotunn.Managers.GUIManager.Instance;
            // The panel is made before the manager is checked; if either fails, no menu appears.
            if (!NewPanel(460f, 470f) || gm == null) return;
            _view = View.Menu;
            AddText(gm, MoonassWand.DisplayName, new Vector2(0, -40), 30, gm.ValheimOrange, 400, 44);
            // The house capacities come from the configuration and are filled in with Replace on
            // the chosen language's text.
            AddText(gm, L.T("LMB on a Moonass or Karlan - the chain window\nShift+LMB on them - reset the chain\nMMB on them - follow / let go\nLMB on a house - summon (Zenvidex up to {0}, Karlans up to {1})\nRMB on a house - send the nearest one back into the house\nShift+LMB on a house - dismantle (all residents must be home)",
                "ЛКМ на Лунопопике или Карлане — окно цепочки\nShift+ЛКМ на них — сбросить цепочку\nСКМ на них — следовать / отпустить\nЛКМ на доме — призвать (Лунопопиков до {0}, Карланов до {1})\nПКМ на доме — вернуть ближайшего в дом\nShift+ЛКМ на доме — разобрать (нужны все дома)")
                .Replace("{0}", ZenvidexPlugin.HouseCapacity.Value.ToString()).Replace("{1}", ZenvidexPlugin.KarlanCapacity.Value.ToString()), new Vector2(0, -150), 18, UnityEngine.Color.white, 420, 170);
            AddButton(gm, L.T("Build a Moonass House", "Построить дом Лунопопиков"), new Vector2(0, -285), 380, 50, () =>
            {
                Player pp = Player.m_localPlayer;
                if (pp != null) StartPlacing(pp, MoonassHouse.Moonass);
            });
            AddButton(gm, L.T("Build a Karlan House", "Построить дом Карланов"), new Vector2(0, -345), 380, 50, () =>
            {
                Player pp = Player.m_localPlayer;
                if (pp != null) StartPlacing(pp, MoonassHouse.KarlanKind);
            });
            AddButton(gm, L.T("Close", "Закрыть"), new Vector2(0, -410), 200, 45, CloseWindow);
            // The menu also blocks game input; CloseWindow releases it.
            Jotunn.Managers.GUIManager.BlockInput(true);
        }

        // Надпись по центру заданного прямоугольника.
        private void AddText(Jotunn.Managers.GUIManager gm, string text, Vector2 pos, int size,
            UnityEngine.Color color, float w, float h)
        {
            // Text is anchored to the panel's top centre and centred in its box, so pos gives the
            // middle of the box.
            UnityEngine.UI.Text t = gm.CreateText(text, _panel.transform,
                new Vector2(0.5f, 1f), new Vector2(0.5f, 1f), pos, gm.AveriaSerifBold, size, color,
                true, UnityEngine.Color.black, w, h, false).GetComponent<UnityEngine.UI.Text>();
            if (t != null) t.alignment = TextAnchor.MiddleCenter;
        }

        // Кнопка; возвращает её надпись (для смены текста режима). Длинные надписи
        // ужимаются шрифтом от 18 до 10.
        private UnityEngine.UI.Text AddButton(Jotunn.Managers.GUIManager gm, string text, Vector2 pos,
            float w, float h, UnityEngine.Events.UnityAction onClick)
        {
            // Every button shares the top-centre anchor. The returned label lets callers recolour
            // or retitle it, and null comes back if the created object has no Text.
            GameObject go = gm.CreateButton(text, _panel.transform,
                new Vector2(0.5f, 1f), new Vector2(0.5f, 1f), pos, w, h);
            UnityEngine.UI.Button b = go.GetComponent<UnityEngine.UI.Button>();
            if (b != null) b.onClick.AddListener(onClick);
            UnityEngine.UI.Text t = go.GetComponentInChildren<UnityEngine.UI.Text>();
            if (t != null)
            {
                // Best fit shrinks long labels from 18 down to 10 instead of letting them
                // overflow.
                t.resizeTextForBestFit = true;
                t.resizeTextMinSize = 10;
                t.resizeTextMaxSize = 18;
            }
            return t;
        }

        // Стрелка «<», повёрнутая вверх или вниз; неактивна, если двигать дальше некуда.
        private void AddArrow(Jotunn.Managers.GUIManager gm, bool up, Vector2 pos, float h,
            bool active, UnityEngine.Events.UnityAction onClick, float width = 36f)
        {
            // A "<" glyph is rotated to make the arrow. -90 degrees turns it clockwise to point
            // up, and 90 turns it to point down.
            GameObject go = gm.CreateButton("<", _panel.transform,
                new Vector2(0.5f, 1f), new Vector2(0.5f, 1f), pos, width, h);
            UnityEngine.UI.Button b = go.GetComponent<UnityEngine.UI.Button>();
            if (b != null)
            {
                b.onClick.AddListener(onClick);
                // A disabled arrow keeps its callback but cannot be clicked.
                b.interactable = active;
            }
            UnityEngine.UI.Text t = go.GetComponentInChildren<UnityEngine.UI.Text>();
            if (t != null)
            {
                t.fontSize = 22;
                // Only the label rotates; the button's frame stays upright.
                t.rectTransform.localRotation = Quaternion.Euler(0, 0, up ? -90f : 90f);
            }
        }

        // Иконка предмета рядом с кнопкой.
        private void AddIcon(UnityEngine.Sprite sprite, Vector2 pos, float size)
        {
            // A missing sprite or panel simply shows no icon.
            if (sprite == null || _panel == null) return;
            var go = new UnityEngine.GameObject("icon", typeof(RectTransform), typeof(UnityEngine.UI.Image));
            go.transform.SetParent(_panel.transform, false);
            var rt = (RectTransform)go.transform;
            rt.anchorMin = new Vector2(0.5f, 1f);
            rt.anchorMax = new Vector2(0.5f, 1f);
            rt.pivot = new Vector2(0.5f, 0.5f);
            rt.anchoredPosition = pos;
            rt.sizeDelta = new Vector2(size, size);
            UnityEngine.UI.Image img = go.GetComponent<UnityEngine.UI.Image>();
            img.sprite = sprite;
            img.preserveAspect = true;
            // The icon ignores raycasts so it never takes clicks meant for the buttons next to it.
            img.raycastTarget = false;
        }

        // --- Постановка дома ---
        private void StartPlacing(Player p, MoonassHouse.Kind kind)
        {
            // The window is closed first, so placement starts with game input unblocked and the
            // three-frame click guard set.
            CloseWindow();
            _placeKind = kind;
            _ghost = MoonassHouse.CreateGhost(kind);
            if (_ghost == null)
            {
                p.Message(MessageHud.MessageType.Center,
                    kind.Display + L.T(" is unavailable (see the log)", " недоступен (см. лог)"), 0, null);
                return;
            }
            // The ghost stays hidden until PlacingUpdate finds a valid point.
            _ghost.SetActive(false);
            _placing = true;
            // The cost is parsed only to show it in the start message; PlacingUpdate parses it
            // again to check resources.
            System.Collections.Generic.List<System.Collections.Generic.KeyValuePair<ItemDrop, int>> cost
                = MoonassHouse.ParseCost(kind.Cost());
            p.Message(MessageHud.MessageType.Center,
                L.F("{0}: {1}. LMB - place, RMB - cancel", "{0}: {1}. ЛКМ — поставить, ПКМ — отмена", kind.Display, MoonassHouse.CostText(cost)), 0, null);
        }

        /// <summary>
        /// Ends placement. A null message ends it silently.
        /// </summary>
        private void StopPlacing(string msg)
        {
            _placing = false;
            if (_ghost != null) UnityEngine.Object.Destroy(_ghost);
            _ghost = null;
            // The same guard as CloseWindow, so the placing click is not reused.
            _ignoreClicksUntil = UnityEngine.Time.frameCount + 3; 
            Player p = Player.m_localPlayer;
            if (msg != null && p != null)
                p.Message(MessageHud.MessageType.Center, msg, 0, null);
        }

        /// <summary>
        /// Runs every frame during placement. It moves the ghost to the aim, colours the ring by
        /// whether the house can be placed, and places on click.
        /// </summary>
        private void PlacingUpdate(Player p, bool canAct)
        {
            // A ghost destroyed by other means ends placement.
            if (_ghost == null) { StopPlacing(null); return; }
            // Меню игры отменяет постановку и без canAct.
            if (Menu.IsVisible() || (canAct && ZInput.GetButtonDown("Block")))
            { StopPlacing(L.T("House building cancelled", "Постройка дома отменена")); _rings.Begin(); _rings.End(); return; }

            // true means a point was found; why can still hold a reason that blocks placing there.
            bool onGround = PlacePoint(p, out Vector3 pos, out string why);

            _rings.Begin();
            if (onGround)
            {
                // Дом смотрит на игрока.
                Vector3 toMoon = p.transform.position - pos;
                // Flattening to the ground plane keeps the house upright whatever the height
                // difference.
                toMoon.y = 0f;
                // Within 0.1 m of the player (squared length 0.01) there is no usable direction,
                // so the default rotation is used.
                Quaternion rot = toMoon.sqrMagnitude > 0.01f
                    ? Quaternion.LookRotation(toMoon.normalized) : Quaternion.identity;
                _ghost.transform.SetPositionAndRotation(pos, rot);
                if (!_ghost.activeSelf) _ghost.SetActive(true);

                // Нет ресурсов - кольцо красное, ставить нельзя.
                if (why == "")
                {
                    // Resources are checked only when the spot itself is fine, so the message
                    // names the first problem found.
                    string lack = MoonassHouse.Missing(p,
                        MoonassHouse.ParseCost(_placeKind.Cost()));
                    if (lack != "") why = L.T("Missing: ", "Не хватает: ") + lack;
                }
                // Кольцо вокруг призрака по размеру дома.
                _rings.Draw(pos, 2f * _placeKind.Scale(), why == "" ? OkColor : BadColor);

                // A click with a problem only repeats the reason; placement continues.
                if (canAct && ZInput.GetButtonDown("Attack"))
                {
                    if (why != "")
                        p.Message(MessageHud.MessageType.Center, why, 0, null);
                    else
                    {
                        // Placement ends only when Place reports done; otherwise its message is
                        // shown and the ghost stays.
                        string result = MoonassHouse.Place(_placeKind, p, pos, rot, out bool done);
                        if (done) StopPlacing(result);
                        else p.Message(MessageHud.MessageType.Center, result, 0, null);
                    }
                }
            }
            else
            {
                // Without a point the ghost is hidden, and a click only explains why.
                if (_ghost.activeSelf) _ghost.SetActive(false);
                if (canAct && ZInput.GetButtonDown("Attack"))
                    p.Message(MessageHud.MessageType.Center, why, 0, null);
            }
            _rings.End();
        }

        // Точка для дома: ближайшее попадание луча из камеры (кроме игрока), не дальше
        // PlaceDistance от игрока. Существо, предмет или крутой склон мешают постановке.
        private static int _placeMask;
        /// <summary>
        /// Limit measured from the player, while the ray itself reaches 25 from the camera.
        /// </summary>
        private const float PlaceDistance = 10f;
        /// <summary>
        /// Finds the ground point for a house. false means no usable point; true can still come
        /// with a blocking reason, so the ghost is shown with a red ring.
        /// </summary>
        private static bool PlacePoint(Player p, out Vector3 pos, out string why)
        {
            pos = Vector3.zero;
            why = "";
            GameCamera cam = GameCamera.instance;
            if (cam == null) { why = L.T("No camera", "Нет камеры"); return false; }
            // Unlike the Aim mask, this one includes items, so dropped items are hit and can block
            // placement.
            if (_placeMask == 0)
                _placeMask = UnityEngine.LayerMask.GetMask(
                    "Default", "static_solid", "Default_small", "piece", "terrain",
                    "character", "character_net", "character_ghost", "character_noenv", "item");
            Transform cam2 = cam.transform;
            RaycastHit hit = default(RaycastHit);
            float best = float.MaxValue;
            // Same nearest-hit loop as Aim, skipping the local player.
            foreach (RaycastHit h in Physics.RaycastAll(cam2.position, cam2.forward,
                25f, _placeMask, QueryTriggerInteraction.Ignore))
            {
                if (h.collider == null || h.distance >= best) continue;
                Player hp = h.collider.GetComponentInParent<Player>();
                if (hp != null && hp == p) continue;
                best = h.distance;
                hit = h;
            }
            if (hit.collider == null) { why = L.T("Aim at the ground", "Наведите прицел на землю"); return false; }
            pos = hit.point;
            // Example: a hit 18 m from the player is refused even though the ray reached it.
            if (Vector3.Distance(p.transform.position, pos) > PlaceDistance)
            {
                why = L.F("Too far (up to {0:0} m)", "Слишком далеко (до {0:0} м)", PlaceDistance);
                return false;
            }
            // A creature or item under the aim blocks the spot; otherwise a surface normal with y
            // below 0.6, steeper than about 53 degrees, is too steep.
            if (hit.collider.GetComponentInParent<Character>() != null
                || hit.collider.GetComponentInParent<ItemDrop>() != null)
                why = L.T("A creature or an item is in the way", "Мешает существо или предмет");
            else if (hit.normal.y < 0.6f)
                why = L.T("Too steep", "Слишком круто");
            // true with a reason lets PlacingUpdate show the ghost in red at the blocked spot.
            return true;
        }

        // Надписи кнопок режима по коду ячейки.
        private readonly Dictionary<int, UnityEngine.UI.Text> _modeTexts
            = new Dictionary<int, UnityEngine.UI.Text>();

        /// <summary>
        /// The last logged candidate line; Candidates compares against it to avoid repeating the
        /// log.
        /// </summary>
        private string _lastCandLog = "";
    }
}
