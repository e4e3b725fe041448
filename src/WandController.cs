/*
 * Handles the wand for the local player every frame while it is equipped: clicks on workers and
 * houses, a window for editing task chains, picking objects or ground zones for chain cells, and
 * placing a house with a preview ghost. Update is the only entry point, and it handles one mode
 * per frame: an open window (_panel), picking (_pickActive), placing (_placing), or idle clicks.
 * The window edits _tasks, a list taken from the selected worker, and every change is written back
 * through SaveCells. A Ref names one cell by its task and slot. Dropdown events only set _rebuild,
 * and Update rebuilds the current view on the next frame. Favourite items and saved chains are
 * stored in the player's custom data.
 */
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Managers;
using Jotunn.Utils;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UI;

namespace Zenvidex {
    /// <summary>
    /// Only one mode is handled per frame because Update returns after the first branch that
    /// applies, so an open window, picking and placing never run together. Selected and WheelBusy
    /// are the only static public state, and both are set here.
    /// </summary>
    internal class WandController : MonoBehaviour {
        /// <summary>
        /// The worker whose chain the window edits and whose markers are drawn; a left click on a
        /// worker sets it. If it becomes null while a chain view is open, Update closes the window.
        /// Picking then ends without reopening the window.
        /// </summary>
        public static MoonassWorker Selected;
        private readonly RingPool _rings = new RingPool();
        /// <summary>
        /// Length in metres of the aim ray used by Aim; the hint shown after a missed click also
        /// displays it.
        /// </summary>
        private const float AimDistance = 60f;
        /// <summary>
        /// Found once by name through AccessTools; it can be null. CanAct calls it only when it
        /// takes no parameters.
        /// </summary>
        private static readonly MethodInfo TakeInputMethod =
            AccessTools.Method(typeof(Player), "TakeInput");
        /// <summary>
        /// Marker colours: Sel rings the selected worker; Src, Dst and Guard mark a task's source,
        /// destinations and check; Aim marks what is under the crosshair while picking; Ok and Bad
        /// colour the house ring. Src, Dst and Guard have different green channels, and DrawEnd
        /// puts that channel in its duplicate key, so the same spot drawn in two roles keeps both
        /// rings.
        /// </summary>
        private static readonly Color SelColor = new Color(1f, 0.9f, 0.3f, 0.9f);
        private static readonly Color SrcColor = new Color(1f, 0.45f, 0.8f, 0.9f);
        private static readonly Color DstColor = new Color(0.35f, 0.8f, 1f, 0.9f);
        private static readonly Color GuardColor = new Color(0.6f, 1f, 0.5f, 0.9f);
        private static readonly Color AimColor = new Color(1f, 1f, 1f, 0.7f);
        private static readonly Color OkColor = new Color(0.4f, 1f, 0.4f, 0.9f);
        private static readonly Color BadColor = new Color(1f, 0.3f, 0.3f, 0.9f);
        private static readonly Color NoPairColor = new Color(1f, 0.4f, 0.35f);

        /// <summary>
        /// Layer mask for Aim, built on first use; 0 means it has not been built yet.
        /// </summary>
        private static int _aimMask;
        /// <summary>
        /// Which content the open panel shows. RebuildView switches on it, and Update checks it to
        /// decide whether leaving should say the accept phrase.
        /// </summary>
        private View _view;
        /// <summary>
        /// The single open panel; null means no window. Every Build method replaces it through
        /// NewPanel.
        /// </summary>
        private GameObject _panel;
        /// <summary>
        /// Set by dropdown and search events. Update clears it and calls RebuildView on the next
        /// frame.
        /// </summary>
        private bool _rebuild;
        /// <summary>
        /// Frame number until which clicks are ignored. Setting it three frames ahead keeps the
        /// press that closed a window, ended a pick or stopped placing from also counting as a
        /// world click.
        /// </summary>
        private int _ignoreClicksUntil;

        // Окно цепочки задач (Chain): до [Chain] Max cells задач; у каждой — источник,
        // условие, до MaxRoutes приёмников и необязательная проверка Guard. Slot:
        // -1 источник, -2 проверка, 0..5 приёмник.
        private const int SlotSrc = -1;
        private const int SlotGuard = -2;
        /// <summary>
        /// Index of the task shown in the right-hand panel. It can become -1 after the last task is
        /// removed, and BuildChain then shows the "No tasks" text.
        /// </summary>
        private int _sel;
        /// <summary>
        /// Working list the window edits. Every change calls SaveCells, which hands the whole list
        /// to the selected worker.
        /// </summary>
        private List<ChainTask> _tasks = new List<ChainTask>();
        /// <summary>
        /// Six destinations per task give route slots 0..5, which Ref.Code encodes as 200..700 plus
        /// the task index.
        /// </summary>
        private const int MaxRoutes = 6;
        // цепочка на момент открытия окна (для фразы согласия при выходе)
        private string _openRaw = "";
        // тексты кнопок объекта по коду ячейки (обновляются колесом мыши)
        private readonly Dictionary<int, Text> _objTexts = new Dictionary<int, Text>();
        // окно выбора условия
        private Ref _condRef;
        // режим отметки объекта / зоны на земле
        private bool _pickActive;
        /// <summary>
        /// The cell being picked. PickingUpdate rechecks it with ValidRef every frame, because the
        /// list can change while the window is closed.
        /// </summary>
        private Ref _pickRef;
        // окно выбора предметов
        private ItemMode _itemMode;
        private Ref _itemRef;       // цепочка + (приёмник Route или проверка Guard)
        /// <summary>
        /// Current page of the item window. BuildItems clamps it to the page count, so ItemsPage
        /// can step past either end safely.
        /// </summary>
        private int _itemPage;
        private string _browse = "";   // предмет на просмотр в окне условия
        private string _condFilter = "";   // поиск в окне условия
        private string _itemFilter = "";   // поиск в окне выбора предметов
        /// <summary>
        /// Full candidate list for the item window, built when the window opens. Searching only
        /// filters it for display.
        /// </summary>
        private List<string> _itemList = new List<string>();
        private const int ItemsPerPage = 14;
        /// <summary>
        /// Update resets it to false at the start of every frame, and PickingUpdate sets it back to
        /// true only while a zone is being picked, so the wheel changes zone size in that frame.
        /// </summary>
        public static bool WheelBusy;

        // избранные предметы игрока
        private const string FavKey = "moonass_fav_items";
        /// <summary>
        /// ToggleFav keeps the newest 40 favourites; the list is front-inserted, so the oldest
        /// entries are dropped.
        /// </summary>
        private const int MaxFavs = 40;
        /// <summary>
        /// Rich-text star put in front of a favourite item's label in every list.
        /// </summary>
        private const string FavMark = "<color=#FFD54A>*</color> ";

        // Постройка дома: прицел на землю, призрак дома, ЛКМ ставит за предметы
        private bool _placing;
        /// <summary>
        /// The house kind the ghost shows; PlacingUpdate reads its cost, scale and placement from
        /// it.
        /// </summary>
        private MoonassHouse.Kind _placeKind = MoonassHouse.MoonassKind;
        /// <summary>
        /// Preview object that follows the aim while placing. It is hidden while there is no valid
        /// point, and StopPlacing destroys it.
        /// </summary>
        private GameObject _ghost;
        /// <summary>
        /// Farthest distance in metres from the player at which a house may be placed; PlacePoint
        /// rejects points beyond it.
        /// </summary>
        private const float PlaceDistance = 10f;
        /// <summary>
        /// Layer mask for PlacePoint, built on first use. Unlike the aim mask it includes items, so
        /// a dropped item under the aim can block placement.
        /// </summary>
        private static int _placeMask;

        // radii of zones
        private const float MinRadius = 2f;
        /// <summary>
        /// Radius given when a Target cell is turned into a zone; it is capped by MaxRadius.
        /// </summary>
        private const float DefaultRadius = 10f;

        // окно жезла: деревянная панель
        private const float WinW = 1260f;
        private const float WinH = 790f;
        private const float LeftShift = -80f;

        // chain window: a table with fixed columns - label / mode / shape / object / condition / remove
        private const float ColLabelX = -135f;
        private const float ColLabelW = 160f;
        private const float ColModeX = 35f;      // mode
        private const float ColModeW = 168f;
        private const float ColShapeX = 180f;    // zones only: zone shape
        private const float ColShapeW = 114f;
        private const float ColObjX = 317f;
        private const float ColObjW = 152f;
        private const float ColCondX = 490f;
        private const float ColCondW = 186f;
        private const float ColSpanW = 442f;     // check/items button spans object + condition
        private const float ColSpanX = 172f;
        private const float ColDelX = 602f;
        private const float ColDelW = 30f;
        private const float RowH = 40f;

        /// <summary>
        /// Runs in a fixed order: unequip cleanup, the open window, picking, placing, and then idle
        /// clicks. Each earlier mode returns, so only one runs per frame. Markers are redrawn on
        /// every path except the picking and placing branches, which draw their own.
        /// </summary>
        private void Update() {
            Player player = Player.m_localPlayer;
            // Reset every frame so that only PickingUpdate, later in this same frame, can claim
            // the wheel.
            WheelBusy = false;
            // Dropping, dying or unequipping the wand closes any window, cancels placing and
            // picking, and clears all rings.
            bool armed = player != null && !player.IsDead() && MoonassWand.HasWandEquipped(player);
            if (!armed) {
                if (_panel != null) {
                    CloseWindow();
                }
                if (_placing) {
                    StopPlacing(null);
                }
                _pickActive = false;
                // Begin followed by End with nothing drawn between them clears every ring drawn
                // before.
                _rings.Begin(); _rings.End(); // clear rings
                return;
            }
            // ввод игры ещё не готов
            if (ZInput.instance == null) return;

            // With a window open, only closing, the deferred rebuild and the radius wheel are
            // handled; world clicks are not.
            if (_panel != null) {
                // Окно открыто: ПКМ, меню игры или пропавший работник — закрываем окно.
                bool cleared = _view != View.Menu && Selected == null;
                // Operators group as: the game menu is open, or Block is pressed while
                // RightClickItem.Busy is false, or the worker is gone.
                if (Menu.IsVisible() || ZInput.GetButtonDown("Block") && !RightClickItem.Busy || cleared) {
                    // Only chain-related views say the phrase, and only if the worker still
                    // exists; closing the wand menu says nothing.
                    if (!cleared && (_view == View.Chain || _view == View.Cond || _view == View.Items || _view == View.Tpl)) {
                        AcceptPhrase();   // "so be it" when leaving the window after changing the chain
                    }
                    CloseWindow();
                } else {
                    // Dropdown and search events only raise the flag; the view is rebuilt here,
                    // after their event has finished.
                    if (_rebuild) {
                        _rebuild = false;
                        RebuildView();
                    }
                    if (_view == View.Chain) {
                        WheelRadius();   // radius of a zone: wheel over its mode list = like the picking mode
                    }
                }
                DrawMarkers(player, false);
                return;
            }
            // Both checks gate clicks: the short ignore window after a close, and whether the game
            // lets the player act.
            bool canAct = Time.frameCount > _ignoreClicksUntil && CanAct(player);
            // Picking comes before placing and before idle clicks, so the pick and cancel buttons
            // are not read as world actions.
            if (_pickActive) {
                PickingUpdate(player, canAct);
                return;
            }
            if (_placing) {
                PlacingUpdate(player, canAct);
                return;
            }
            // RMB on the aim at a Moonass house: recall the nearest one instead of opening the menu
            if (canAct && ZInput.GetButtonDown("Block")) {
                if (Aim(player, out var hit)) {
                    MoonassHouse house = hit.collider.GetComponentInParent<MoonassHouse>();
                    if (house != null) {
                        player.Message(MessageHud.MessageType.Center, house.RecallNearest());
                        return;
                    }
                }
                OpenMenu();
                return;
            }
            // LMB on a worker or a house (Shift - the alternative action)
            if (canAct && ZInput.GetButtonDown("Attack")) {
                // AltPlace is read as the Shift modifier: on a worker it resets the chain, and on
                // a house it dismantles.
                OnClick(player, ZInput.GetButton("AltPlace"));
            } else if (canAct && ZInput.GetButtonDown("SecondaryAttack")) {
                OnMiddleClick(player);
            }
            DrawMarkers(player, false);
        }

        // MMB on a worker -- toggle follow / release
        private void OnMiddleClick(Player p) {
            // Shows a hint if the aim hits something that is not a worker; if nothing is hit at
            // all, it returns silently.
            if (!Aim(p, out var hit)) {
                return;
            }
            MoonassWorker worker = hit.collider.GetComponentInParent<MoonassWorker>();
            if (worker == null) {
                p.Message(MessageHud.MessageType.Center, L.T("MMB on a worker: follow you", "СКМ на работнике: следовать за вами"));
                return;
            }
            p.Message(MessageHud.MessageType.Center, worker.ToggleFollow(p));
        }

        /// <summary>
        /// A worker click selects the worker and opens the chain window on the first task. It also
        /// records the chain text in _openRaw, which AcceptPhrase later compares against.
        /// </summary>
        private void OnClick(Player p, bool shift) {
            if (!Aim(p, out var hit)) {
                p.Message(MessageHud.MessageType.Center,
                    L.F("Aim at a worker or a house (up to {0:0} m)", "Наведите прицел на работника или дом (до {0:0} м)", AimDistance));
                return;
            }
            Collider col = hit.collider;
            MoonassWorker worker = col.GetComponentInParent<MoonassWorker>();
            if (worker != null) {
                Selected = worker;
                if (shift) {
                    worker.ClearChain();
                    p.Message(MessageHud.MessageType.Center,
                        L.F("{0}: chain reset", "{0}: цепочка сброшена", worker.Tag));
                } else {
                    // Snapshot taken before any edit; AcceptPhrase speaks only if the chain text
                    // has changed from this snapshot.
                    _openRaw = MoonassChain.FormatTasks(worker.GetTasks());
                    _sel = 0;
                    OpenChain();
                }
                return;
            }
            // A house is checked only after a worker, so a worker standing inside a house collider
            // still wins.
            MoonassHouse house = col.GetComponentInParent<MoonassHouse>();
            if (house != null) {
                p.Message(MessageHud.MessageType.Center, shift ? house.Dismantle(p) : house.Summon(p));
                return;
            }
            p.Message(MessageHud.MessageType.Center,
                L.T("LMB on a worker opens the task chain window", "ЛКМ на работнике — окно цепочки задач"));
        }

        /// <summary>
        /// Casts one ray from the camera along its forward axis, up to AimDistance, ignoring
        /// triggers. Returns the nearest hit that does not belong to the local player; hit stays
        /// default and false is returned when nothing qualifies.
        /// </summary>
        private static bool Aim(Player p, out RaycastHit hit) {
            hit = default;
            GameCamera cam = GameCamera.instance;
            if (cam == null) {
                return false;
            }
            // Zero means the mask has not been built yet. The layers cover terrain, pieces and
            // every character layer, so workers can be clicked.
            if (_aimMask == 0) {
                _aimMask = LayerMask.GetMask("Default", "static_solid", "Default_small", "piece", "piece_nonsolid",
                    "terrain", "vehicle", "character", "character_net", "character_ghost", "character_noenv");
            }
            Transform t = cam.transform;
            bool found = false;
            float best = float.MaxValue;
            // RaycastAll: among everything along the ray the nearest not-our-own wins
            foreach (RaycastHit h in Physics.RaycastAll(t.position, t.forward, AimDistance, _aimMask,
                QueryTriggerInteraction.Ignore)) {
                // RaycastAll returns hits in no set order, so each hit is compared with the best
                // distance so far. A hit at the same distance as the current best is skipped, so
                // the earlier one stays.
                if (h.collider == null || h.distance >= best) {
                    continue;
                }
                var owner = h.collider.GetComponentInParent<Player>();
                if (owner != null && owner == p) {
                    continue; // do not hit ourselves
                }
                best = h.distance;
                hit = h;
                found = true;
            }
            return found;
        }

        /// <summary>
        /// Asks the game's own input check first; if that call is missing, has parameters, or
        /// throws, it falls back to requiring that neither the inventory nor the game menu is open.
        /// </summary>
        private static bool CanAct(Player p) {
            // Player.TakeInput: the game's own check whether the player may act now.
            if (TakeInputMethod != null && TakeInputMethod.GetParameters().Length == 0) {
                try {
                    return (bool)TakeInputMethod.Invoke(p, null);
                } catch {
                }
            }
            return !InventoryGui.IsVisible() && !Menu.IsVisible();
        }

        // ---------------- окно цепочки задач ----------------

        private bool ValidRef(Ref r) {
            if (r.Task < 0 || r.Task >= _tasks.Count || r.Slot < SlotGuard) {
                return false;
            }
            return r.Slot < 0 || r.Slot < _tasks[r.Task].Routes.Count;
        }

        /// <summary>
        /// Callers must check ValidRef first: the slot chooses the source, the check, or the Dst of
        /// a route.
        /// </summary>
        private ChainCell GetCell(Ref r) {
            ChainTask t = _tasks[r.Task];
            if (r.Slot == SlotSrc) {
                return t.Src;
            }
            if (r.Slot == SlotGuard) {
                return t.Guard;
            }
            return t.Routes[r.Slot].Dst;
        }

        /// <summary>
        /// Counterpart of GetCell. Callers read a cell, change it, and write it back here; for a
        /// route, its Dst is replaced and the route is stored back at the same index.
        /// </summary>
        private void SetCell(Ref r, ChainCell c) {
            ChainTask t = _tasks[r.Task];
            if (r.Slot == SlotSrc) {
                t.Src = c;
            } else if (r.Slot == SlotGuard) {
                t.Guard = c;
            } else {
                ChainRoute route = t.Routes[r.Slot];
                route.Dst = c;
                t.Routes[r.Slot] = route;
            }
        }

        /// <summary>
        /// Closes the window so the next Update enters PickingUpdate, then tells the player what to
        /// click. Zones accept any ground point; objects need a chest, station or, for a source, a
        /// plant.
        /// </summary>
        private void StartPicking(Ref r) {
            if (!ValidRef(r)) {
                return;
            }
            _pickRef = r;
            // Set before CloseWindow, which leaves this flag alone, so picking mode survives the
            // window closing.
            _pickActive = true;
            CloseWindow();
            Player p = Player.m_localPlayer;
            if (p == null) {
                _pickActive = false;
                return;
            }
            ChainCell cell = GetCell(r);
            string what = r.Slot == SlotSrc ? L.T("source", "источник")
                : r.Slot == SlotGuard ? L.T("check", "проверка")
                : L.T("destination", "приёмник");
            string text;
            if (cell.IsArea) {
                text = L.F("Task {0}, {1}: LMB - zone center ({2}) on an object or on the ground. ", "Задача {0}, {1}: ЛКМ — центр зоны ({2}) на объекте или на земле. ",
                    r.Task + 1, what, MoonassChain.KindName(cell.Kind, true).ToLower())
                    + L.T("Mouse wheel - zone size (Shift - by 5 m). RMB - back", "Колесо мыши — размер зоны (Shift — по 5 м). ПКМ — назад");
            } else {
                string need = r.Slot == SlotSrc
                    ? L.T("chest, station or plant", "сундук, станок или растение")
                    : L.T("chest or station", "сундук или станок");
                text = L.F("Task {0}, {1}: LMB on an object ({2}). RMB - cancel", "Задача {0}, {1}: ЛКМ на объекте ({2}). ПКМ — отмена",
                    r.Task + 1, what, need);
            }
            p.Message(MessageHud.MessageType.Center, text);
        }

        /// <summary>
        /// Clicks are ignored for three frames so the click that ended picking is not reused. The
        /// chain window reopens only if asked and the worker still exists.
        /// </summary>
        private void EndPicking(bool reopen) {
            _pickActive = false;
            _ignoreClicksUntil = Time.frameCount + 3;
            if (reopen && Selected != null) {
                OpenChain();
            }
        }

        /// <summary>
        /// These helpers let marker drawing return neutral values once _pickRef no longer points at
        /// a cell.
        /// </summary>
        private bool PickIsZone() {
            return ValidRef(_pickRef) && GetCell(_pickRef).IsArea;
        }

        private CellKind PickZoneKind() {
            return ValidRef(_pickRef) ? GetCell(_pickRef).Kind : CellKind.None;
        }

        private float PickRadius() {
            return ValidRef(_pickRef) ? GetCell(_pickRef).Radius : 0f;
        }

        /// <summary>
        /// Ends picking if the worker is gone, the Ref became invalid, the game menu opened, or
        /// Block was pressed. The chain window reopens only when the worker still exists. Otherwise
        /// it handles the radius wheel for zones, draws markers with aim, and tries a pick on
        /// Attack.
        /// </summary>
        private void PickingUpdate(Player p, bool canAct) {
            if (Selected == null || !ValidRef(_pickRef) || Menu.IsVisible()
                || canAct && ZInput.GetButtonDown("Block")) {
                EndPicking(Selected != null);
                return;
            }
            // while the zone size is changed with the wheel, other code must not use the wheel
            if (PickIsZone()) {
                WheelBusy = true;
                // The wheel is ignored while the game does not accept input, but WheelBusy is
                // still claimed for zone picking.
                float wheel = canAct ? ZInput.GetMouseScrollWheel() : 0f;
                if (Mathf.Abs(wheel) > 0.001f && StepPickRadius(wheel)) {
                    p.Message(MessageHud.MessageType.Center, L.T("Zone size: ", "Размер зоны: ") + ZoneSize(GetCell(_pickRef)));
                }
            }
            DrawMarkers(p, true);
            if (canAct && ZInput.GetButtonDown("Attack")) {
                TryPick(p);
            }
        }

        private bool StepPickRadius(float wheel) {
            return StepRadius(_pickRef, wheel);
        }

        // what is aimed at: a container/station/bush (or null for the bare ground)
        private static void AimThing(RaycastHit hit, out Component obj, out CellKind kind) {
            obj = null;
            kind = CellKind.None;
            Collider col = hit.collider;
            Container c = col.GetComponentInParent<Container>();
            if (c != null && MoonassWorker.IsUsableChest(c, true)) {
                obj = c;
                kind = CellKind.Chest;
                return;
            }
            Smelter s = col.GetComponentInParent<Smelter>();
            if (s != null) {
                obj = s;
                kind = CellKind.Station;
                return;
            }
            Pickable b = col.GetComponentInParent<Pickable>();
            if (b != null && b.m_itemPrefab != null) {
                obj = b;
                kind = CellKind.Bush;
            }
        }

        /// <summary>
        /// Sets the picked cell from the aim. For a zone, the centre snaps to an aimed object of
        /// the zone's kind, or else uses the hit point, and the old radius is kept within the size
        /// limits. For an object cell, the whole cell is reset from the picked object. The result
        /// is saved, picking ends, and for a check the condition window opens at once.
        /// </summary>
        private void TryPick(Player p) {
            ChainCell wanted = GetCell(_pickRef);
            bool area = wanted.IsArea;
            CellKind wantedKind = wanted.Kind;
            bool forSrc = _pickRef.Slot == SlotSrc;
            // Read before the cell is changed, so a zone moved to a new spot keeps the size the
            // wheel set.
            float keepRadius = wanted.Radius;

            if (!Aim(p, out RaycastHit hit)) {
                Say(area
                    ? L.T("Aim at the ground or an object", "Наведите прицел на землю или объект")
                    : L.T("Aim at a chest, station or plant", "Наведите прицел на сундук, станок или растение"));
                return;
            }
            AimThing(hit, out Component picked, out CellKind pickedKind);

            string why = "";
            ChainCell c = wanted;
            if (area) {
                // The centre snaps to an object only when its kind matches the zone's kind. A
                // station under the aim while placing a chest zone leaves the centre at the hit
                // point.
                bool onThing = picked != null && pickedKind == wantedKind;
                Vector3 pos = onThing ? picked.transform.position : hit.point;
                // An object is checked for player access. A ground point is checked against
                // protected areas at that spot with radius zero.
                bool ok = onThing ? MoonassWorker.PlayerHasAccess(picked, out why)
                    : PrivateArea.CheckAccess(pos, 0f, true, false);
                if (!ok) {
                    // The ground check gives no reason, so a generic "someone else's area" text is
                    // used.
                    if (why == "") {
                        why = L.T("No access: someone else's protected area is here", "Нет доступа: здесь чужая защищённая зона");
                    }
                    Say(why);
                    ZenvidexPlugin.Log.LogInfo(L.F("[window] zone not placed. {0}", "[окно] зона не поставлена. {0}", why));
                    return;
                }
                c.Kind = wantedKind;
                c.Pos = pos;
                c.Id = "";
                // Example: a square zone with radius 0.8 left over from earlier is raised to 1, a
                // 2x2 side; a circle's radius is raised to at least 2.
                c.Radius = Mathf.Clamp(keepRadius, MinRadiusOf(c), MaxRadius);
            } else {
                // A missed object click only shows a hint and keeps picking active, so the player
                // can try again.
                if (picked == null) {
                    Say(forSrc
                        ? L.T("Aim at a chest, station or plant", "Наведите прицел на сундук, станок или растение")
                        : L.T("Aim at a chest or station", "Наведите прицел на сундук или станок"));
                    return;
                }
                // Plants are accepted only as a task's source; a destination or a check has to be
                // a chest or a station.
                if (pickedKind == CellKind.Bush && !forSrc) {
                    Say(L.T("A plant can only be a source. Pick a chest or a station", "Растение может быть только источником. Укажите сундук или станок"));
                    return;
                }
                if (!MoonassWorker.PlayerHasAccess(picked, out why)) {
                    Say(why);
                    ZenvidexPlugin.Log.LogInfo(L.F("[window] object not picked. {0}", "[окно] объект не выбран. {0}", why));
                    return;
                }
                Pickable pickable = picked as Pickable;
                c.Kind = pickedKind;
                c.Pos = picked.transform.position;
                c.Id = MoonassWorker.TagOf(picked);
                // An object cell carries no radius or shape, and its item, count 10 and default
                // condition are set again. Picking a new object therefore drops the old condition
                // settings.
                c.Radius = 0f;
                c.Square = false;
                // A plant stores its produce as the cell's item, and ObjectText shows it when the
                // plant can no longer be found.
                c.Item = pickable != null ? pickable.m_itemPrefab.name : "";
                c.Count = 10;
                c.Cond = MoonassChain.DefaultCond(pickedKind, forSrc);
                c.Items = "";
                c.Not = "";
            }
            // only the task's source is marked as a source
            c.Source = forSrc;
            // Kept in a local because the log line and the check below still need it after
            // EndPicking reopens the window.
            Ref pickRef = _pickRef;
            SetCell(pickRef, c);
            SaveCells();
            ZenvidexPlugin.Log.LogInfo(L.F("[window] task {0}, {1}: {2}{3}", "[окно] задача {0}, {1}: {2}{3}", pickRef.Task + 1,
                pickRef.Slot == SlotSrc ? L.T("source", "источник") : pickRef.Slot == SlotGuard ? L.T("check", "проверка") : L.T("destination ", "приёмник ") + (pickRef.Slot + 1),
                c.Kind, c.IsArea ? L.T(", zone ", ", зона ") + ZoneSize(c) : ", id " + c.Id));
            Say(c.IsArea ? L.T("Zone placed", "Зона поставлена") : L.T("Object picked", "Объект выбран"));
            EndPicking(true);
            // EndPicking has just rebuilt the chain view, and OpenCond replaces it with the
            // condition view for the new check.
            if (pickRef.Slot == SlotGuard) {
                OpenCond(pickRef); // сразу выбираем условие проверки
            }
        }

        /// <summary>
        /// Draws from the worker's stored tasks, not from _tasks: each source, each check that has
        /// a condition, each destination, and a line from the source to every destination. It ends
        /// with a ring on the worker and, when aiming, rings for the thing under the crosshair and
        /// the zone being placed.
        /// </summary>
        private void DrawMarkers(Player p, bool aim) {
            _rings.Begin();
            MoonassWorker w = Selected;
            if (w != null) {
                List<ChainTask> tasks = w.GetTasks();
                var drawn = new HashSet<string>();
                for (int i = 0; i < tasks.Count; i++) {
                    ChainTask task = tasks[i];
                    // With the window open, tasks other than the selected one are drawn faint
                    // (alpha 0.35); with the window closed, all tasks are drawn at full strength.
                    float alpha = _panel != null && i != _sel ? 0.35f : 0.95f;
                    if (task.Src.IsSet) {
                        DrawEnd(task.Src, WithAlpha(SrcColor, alpha), 1.5f, drawn);
                    }
                    // A check is drawn only when it has both a position and a condition, because a
                    // check without a condition does nothing.
                    if (task.Guard.IsSet && task.Guard.Cond != CellCond.None) {
                        DrawEnd(task.Guard, WithAlpha(GuardColor, alpha), 1.2f, drawn);
                    }
                    foreach (ChainRoute rt in task.Routes) {
                        if (!rt.Dst.IsSet) {
                            continue;
                        }
                        DrawEnd(rt.Dst, WithAlpha(DstColor, alpha), 1f, drawn);
                        // The line starts faint at the source and gets stronger toward the
                        // destination, 1.2 m above both ends.
                        if (task.Src.IsSet) {
                            _rings.DrawLine(task.Src.Pos + Vector3.up * 1.2f, rt.Dst.Pos + Vector3.up * 1.2f,
                                WithAlpha(SrcColor, alpha * 0.3f), WithAlpha(DstColor, alpha));
                        }
                    }
                }
                // Ring around the selected worker, drawn after the tasks.
                _rings.Draw(w.transform.position, 0.8f, SelColor);
            }
            if (aim && Aim(p, out RaycastHit hit)) {
                AimThing(hit, out Component thingUnderAim, out CellKind thingKind);
                Vector3 pos = hit.point;
                if (thingUnderAim != null) {
                    pos = thingUnderAim.transform.position;
                    // Stations get a wider ring (1.5 m) than chests and plants (1 m).
                    _rings.Draw(pos, thingKind == CellKind.Station ? 1.5f : 1f, AimColor);
                }
                if (PickIsZone()) {
                    // The zone preview snaps to the object's centre under the same rule TryPick
                    // uses, so the ring shows where the zone will land.
                    bool onObject = thingUnderAim != null && thingKind == PickZoneKind();
                    _rings.Draw(onObject ? pos : hit.point, PickRadius(), AimColor,
                        GetCell(_pickRef).Square);
                }
            }
            _rings.End();
        }

        /// <summary>
        /// Draws the end marker once per frame for each key. The key rounds the position to 0.1 m
        /// and adds the radius, the shape and the colour's green and alpha. A chest used as a
        /// destination by two tasks at the same alpha is drawn once. The same chest as a source and
        /// as a destination differs in green, so both rings appear.
        /// </summary>
        private void DrawEnd(ChainCell c, Color col, float size, HashSet<string> drawn) {
            string key = string.Format("{0:0.0}|{1:0.0}|{2:0.0}|{3:0.#}|{4}|{5:0.00}|{6:0.00}",
                c.Pos.x, c.Pos.y, c.Pos.z, c.Radius, c.Square, col.g, col.a);
            if (!drawn.Add(key)) {
                return;
            }
            _rings.Draw(c.Pos, size, col);
            // A zone also gets its outline ring, at its full radius and shape.
            if (c.IsArea) {
                _rings.Draw(c.Pos, c.Radius, col, c.Square);
            }
        }

        private static Color WithAlpha(Color c, float a) {
            c.a = a;
            return c;
        }

        /// <summary>
        /// Destroys the panel and clears the window state, including the hover code that
        /// WheelRadius reads. It also releases the input block and ignores clicks for three frames.
        /// </summary>
        private void CloseWindow() {
            if (_panel != null) {
                Destroy(_panel);
            }
            _panel = null;
            _view = View.None;
            _rebuild = false;
            RadiusHover.HoveredCode = -1;
            RightClickItem.Over = 0;
            GUIManager.BlockInput(false);
            _ignoreClicksUntil = Time.frameCount + 3;
        }

        /// <summary>
        /// Every view calls this before adding its controls, so only one panel exists at a time.
        /// Returns false, and no window, while the Jötunn GUI front is not ready.
        /// </summary>
        private bool NewPanel(float w, float h) {
            if (_panel != null) {
                Destroy(_panel);
            }
            _panel = null;
            GUIManager gm = GUIManager.Instance;
            if (gm == null || GUIManager.CustomGUIFront == null) {
                ZenvidexPlugin.Log.LogWarning(L.T("Wand window: the Jotunn interface is not ready yet",
                    "Окно жезла: интерфейс Jotunn ещё не готов"));
                return false;
            }
            _panel = gm.CreateWoodpanel(GUIManager.CustomGUIFront.transform, new Vector2(0.5f, 0.5f),
                new Vector2(0.5f, 0.5f), Vector2.zero, w, h, false);
            return _panel != null;
        }

        private static void Say(string msg) {
            Player p = Player.m_localPlayer;
            if (p != null) {
                p.Message(MessageHud.MessageType.Center, msg);
            }
        }

        // Phrase on leaving the window: "so be it" -- is spoken once after the chain changed
        private void AcceptPhrase() {
            MoonassWorker w = Selected;
            if (w == null) {
                return;
            }
            string now = MoonassChain.FormatTasks(w.GetTasks());
            if (now != _openRaw && w.PairCount != 0) {
                _openRaw = now;
                w.Say(MoonassPhrase.Accept);
            }
        }

        /// <summary>
        /// Writes the whole working list to the selected worker; if there is no worker, the edit
        /// stays only in _tasks.
        /// </summary>
        private void SaveCells() {
            if (Selected != null) {
                Selected.SaveChain(_tasks);
            }
        }

        /// <summary>
        /// Loads the selected worker's tasks through CloneTasks into _tasks, so there is always at
        /// least one task to show. It keeps _sel when it is still in range and blocks game input
        /// only if the panel was actually created.
        /// </summary>
        private void OpenChain() {
            MoonassWorker w = Selected;
            if (w == null) {
                return;
            }
            _tasks = MoonassChain.CloneTasks(w.GetTasks());
            if (_tasks.Count == 0) {
                _tasks.Add(ChainTask.New());
            }
            if (_sel < 0 || _sel >= _tasks.Count) {
                _sel = 0;
            }
            _view = View.Chain;
            BuildChain();
            if (_panel != null) {
                GUIManager.BlockInput(true);
            }
        }

        // object button: filled in becomes a specific thing with the distance, or a zone with its size
        private string ObjectText(ChainCell c, Player p) {
            if (!c.IsSet) {
                return c.IsArea
                    ? L.T("Pick the center: ", "Указать центр: ") + ZoneSize(c)
                    : L.T("Pick an object", "Указать объект");
            }
            float dist = Vector3.Distance(p.transform.position, c.Pos);
            if (c.IsArea) {
                return L.F("{0}, {1:0} m away", "{0}, {1:0} м от вас", ZoneSize(c), dist);
            }
            // The plant kind name is set up front but used only in the default branch, which
            // covers plants.
            string thing, kind = MoonassChain.KindName(CellKind.Bush, false);
            switch (c.Kind) {
                case CellKind.Chest: thing = MoonassChain.KindName(CellKind.Chest, false); break;
                case CellKind.Station: {
                    Smelter s = MoonassWorker.FindSmelter(c);
                    thing = s != null ? Localization.instance.Localize(s.m_name) : MoonassChain.KindName(CellKind.Station, false);
                    break;
                }
                default: {
                    Pickable b = MoonassWorker.FindBush(c);
                    thing = b != null && b.m_itemPrefab != null
                        ? kind + ": " + MoonassChain.ItemLabel(b.m_itemPrefab.name)
                        : (!string.IsNullOrEmpty(c.Item) ? kind + ": " + MoonassChain.ItemLabel(c.Item) : kind);
                    break;
                }
            }
            return L.F("{0} - {1:0} m", "{0} - {1:0} м", thing, dist);
        }

        // Заголовок строки задачи — "N. Источник -> Приёмник".
        private string TaskTitle(int i) {
            return TaskTitleOf(_tasks[i], i);
        }

        /// <summary>
        /// Builds "N. source -&gt; destinations", with the index counted from 1. The destination
        /// kind names are listed once each and joined with "/", and "?" stands in for an unset
        /// source or no set destination. Saved chains use it for previews with their own task list.
        /// </summary>
        private static string TaskTitleOf(ChainTask t, int i) {
            string src = t.Src.Kind == CellKind.None ? "?" : MoonassChain.KindName(t.Src.Kind, t.Src.IsArea);
            var names = new List<string>();
            foreach (ChainRoute rt in t.Routes) {
                if (rt.Dst.Kind != CellKind.None) {
                    string nm = MoonassChain.KindName(rt.Dst.Kind, rt.Dst.IsArea);
                    if (!names.Contains(nm)) {
                        names.Add(nm);
                    }
                }
            }
            string dst = names.Count == 0 ? "?" : string.Join("/", names.ToArray());
            return string.Format("{0}. {1} -> {2}", i + 1, src, dst);
        }

        // maximum radius: the [Chain] Max radius setting, but not less than 2 m
        private static float MaxRadius => Mathf.Max(MinRadius, ZenvidexPlugin.ChainMaxRadius.Value);

        // Наименьший размер зоны: круг — радиус от 2 м, квадрат — сторона от 2 м (радиус = половина стороны).
        private static float MinRadiusOf(ChainCell c) {
            return c.Square ? 1f : MinRadius;
        }

        /// <summary>
        /// The radius is half the side, so a square with radius 3.5 shows as "7x7 m", while a
        /// circle shows the radius itself.
        /// </summary>
        private static string ZoneSize(ChainCell c) {
            // square = side; circle shows the radius
            return c.Square
                ? L.F("{0:0.#}x{0:0.#} m", "{0:0.#}x{0:0.#} м", c.Radius * 2f)
                : L.F("radius {0:0.#} m", "радиус {0:0.#} м", c.Radius);
        }

        // типы зон ячейки по порядку списка (после «Цель»)
        private static CellKind[] ZoneKinds(bool src) {
            return new[] { CellKind.Chest, CellKind.Station, src ? CellKind.Bush : CellKind.Field };
        }

        private static List<string> TypeOptions(bool src) {
            var names = new List<string> { L.T("Target", "Цель") };
            foreach (CellKind k in ZoneKinds(src)) {
                names.Add(MoonassChain.KindName(k, true));
            }
            return names;
        }

        private static List<string> ShapeOptions() {
            return new List<string> { L.T("Circle", "Круг"), L.T("Square", "Квадрат") };
        }

        /// <summary>
        /// Maps a cell to its dropdown index. A zone whose kind is not in this role's list, such as
        /// a field shown as a source, falls back to 0, Target.
        /// </summary>
        private static int TypeIndex(ChainCell c, bool src) {
            if (!c.IsArea) {
                return 0;
            }
            CellKind[] kinds = ZoneKinds(src);
            for (int i = 0; i < kinds.Length; i++) {
                if (kinds[i] == c.Kind) {
                    return i + 1;
                }
            }
            return 0;
        }

        /// <summary>
        /// Index 0, or an index out of range, turns a zone back into an empty single-object cell,
        /// which loses its position; a cell that is already a single object is left alone. Picking
        /// a zone kind keeps the position. A Target cell that becomes a zone gets radius min(10,
        /// max), no followed object, and a circle shape; an existing zone keeps its radius, clamped
        /// to the limits.
        /// </summary>
        private void SetType(Ref r, int index) {
            if (!ValidRef(r)) {
                return;
            }
            ChainCell c = GetCell(r);
            bool src = r.Slot == SlotSrc;
            CellKind[] kinds = ZoneKinds(src);
            if (index <= 0 || index > kinds.Length) {
                if (!c.IsArea) {
                    return;
                }
                c = ChainCell.Empty(src); // "Target" - the aimed object again
            } else {
                CellKind kind = kinds[index - 1];
                // Choosing the zone kind the cell already has changes nothing and saves nothing.
                if (c.IsArea && c.Kind == kind) {
                    return;
                }
                bool wasArea = c.IsArea;
                ChangeKind(ref c, kind, src);
                if (!wasArea) {
                    c.Radius = Mathf.Min(DefaultRadius, MaxRadius);
                    c.Id = ""; // the zone no longer has the object it followed
                    c.Square = false; // a new zone is always round
                }
                c.Radius = Mathf.Clamp(c.Radius, MinRadiusOf(c), MaxRadius);
            }
            c.Source = src;
            SetCell(r, c);
            SaveCells();
        }

        /// <summary>
        /// Changes only the shape of an existing zone; the radius stays the same, so a circle of
        /// radius 10 becomes a 20x20 square. The minimum is then applied: a square with radius 1
        /// becomes a circle with radius 2.
        /// </summary>
        private void SetShape(Ref r, int index) {
            if (!ValidRef(r)) {
                return;
            }
            ChainCell c = GetCell(r);
            bool square = index == 1;
            if (!c.IsArea || c.Square == square) {
                return;
            }
            c.Square = square;
            c.Radius = Mathf.Clamp(c.Radius, MinRadiusOf(c), MaxRadius);
            SetCell(r, c);
            SaveCells();
        }

        // смена типа ячейки ставит условие по умолчанию и сбрасывает предметы
        private static void ChangeKind(ref ChainCell c, CellKind kind, bool source) {
            // If the kind is unchanged, the item and condition stay as they are.
            if (c.Kind == kind) {
                return;
            }
            c.Kind = kind;
            c.Cond = MoonassChain.DefaultCond(kind, source);
            c.Item = "";
            c.Items = "";
            c.Not = "";
        }

        // размер зоны = колесо мыши над списком режима ячейки зоны
        private void WheelRadius() {
            // The hover code uses Ref.Code's format: code 103 gives task 103 % 100 = 3 and slot
            // 103 / 100 - 2 = -1, the source. -1 means nothing is hovered, and CloseWindow sets
            // it.
            int code = RadiusHover.HoveredCode;
            if (code < 0) {
                return;
            }
            var r = new Ref(code % 100, code / 100 - 2);
            if (!ValidRef(r) || !GetCell(r).IsArea) {
                return;
            }
            float wheel = ZInput.GetMouseScrollWheel();
            if (Mathf.Abs(wheel) < 0.001f || !StepRadius(r, wheel)) {
                return;
            }
            // Only the text of that cell's object button is updated in place, so the window is not
            // rebuilt while the player scrolls.
            if (Player.m_localPlayer == null
                || !_objTexts.TryGetValue(code, out Text t) || t == null) {
                return;
            }
            t.text = ObjectText(GetCell(r), Player.m_localPlayer);
        }

        /// <summary>
        /// Rounds the current size to the grid, then steps it and clamps. A circle moves 1 m of
        /// radius, or 5 m with AltPlace held. A square moves half a metre of radius, one metre of
        /// side, or 2.5 of radius with AltPlace held. Example: a square with radius 3.2 rounds to
        /// 3, then wheel up gives 3.5, a 7x7 side. Returns false when the clamp leaves the size
        /// unchanged, so nothing is saved.
        /// </summary>
        private bool StepRadius(Ref r, float wheel) {
            if (!ValidRef(r)) {
                return false;
            }
            ChainCell c = GetCell(r);
            float step = (ZInput.GetButton("AltPlace") ? 5f : 1f) * (c.Square ? 0.5f : 1f);
            float newRadius = Mathf.Clamp((c.Square ? Mathf.Round(c.Radius * 2f) / 2f : Mathf.Round(c.Radius)) + (wheel > 0f ? step : -step), MinRadiusOf(c), MaxRadius);
            if (Mathf.Approximately(newRadius, c.Radius)) {
                return false;
            }
            c.Radius = newRadius;
            SetCell(r, c);
            SaveCells();
            return true;
        }

        /// <summary>
        /// Rebuilds the whole chain window: the task list on the left with move and remove buttons,
        /// the selected task's panel, and the bottom buttons. It keeps _sel inside the list or at
        /// -1 when the list is empty.
        /// </summary>
        private void BuildChain() {
            MoonassWorker w = Selected;
            Player p = Player.m_localPlayer;
            GUIManager gm = GUIManager.Instance;
            if (w == null || p == null || gm == null) {
                return;
            }
            if (_sel >= _tasks.Count) {
                _sel = _tasks.Count - 1;
            }
            if (_sel < 0 && _tasks.Count > 0) {
                _sel = 0;
            }
            if (!NewPanel(WinW, WinH)) {
                return;
            }
            _objTexts.Clear();
            AddText(gm, L.T("Chain: ", "Цепочка: ") + w.Tag, new Vector2(0f, -40f), 28, gm.ValheimOrange, 700, 44);
            // список задач в левом столбце; у каждой — стрелки перемещения и ×
            int n = _tasks.Count;
            // Up to ten tasks use 48 px rows; beyond that, 480 px is shared. For 16 tasks each row
            // is 30 px with 24 px buttons, so the list ends at the same height.
            float step = n <= 10 ? 48f : 480f / n;
            float listH = step - 6f;
            for (int i = 0; i < n; i++) {
                int ti = i;
                float y = -105f - i * step;
                Text tbtn = AddButton(gm, (i == _sel ? "> " : "") + TaskTitle(i), new Vector2(-505f, y), 200f, listH, () => SelectTask(ti));
                // A task that is not Ready, with no source or no destination, is drawn in the
                // warning colour.
                if (tbtn != null && !_tasks[i].Ready) {
                    tbtn.color = NoPairColor;
                }
                // The up arrow is disabled on the first row and the down arrow on the last;
                // MoveTask also checks the same bounds.
                AddArrow(gm, true, new Vector2(-385f, y), listH, i > 0, () => MoveTask(ti, -1), ColDelW);
                AddArrow(gm, false, new Vector2(-350f, y), listH, i < n - 1, () => MoveTask(ti, 1), ColDelW);
                AddButton(gm, "×", new Vector2(-315f, y), ColDelW, listH, () => RemoveTask(ti));
            }
            if (_sel >= 0 && _sel < _tasks.Count) {
                BuildTaskPanel(gm, p, _sel);
            } else {
                AddText(gm, L.T("No tasks. Press \"+ Task\" or \"My chains\".", "Задач нет. Нажмите «+ Задача» или «Мои цепочки»."),
                    new Vector2(200f, -300f), 22, Color.white, 700, RowH);
            }
            int maxTasks = ZenvidexPlugin.ChainMaxCells.Value;
            AddButton(gm, L.F("+ Task ({0}/{1})", "+ Задача ({0}/{1})", n, maxTasks), new Vector2(-510f, -735f), 200f, 46f,
                () => AddTask());
            AddButton(gm, L.T("Save chain", "Сохранить цепочку"), new Vector2(-110f, -735f), 230f, 46f,
                () => SaveMyChain());
            Text tTemplates = AddButton(gm, L.T("My chains", "Мои цепочки"), new Vector2(-320f, -735f), 170f, 46f,
                () => OpenTemplates());
            // HasSaved reads the player's data on every rebuild, so the button turns on as soon as
            // a chain is saved.
            if (tTemplates != null && !HasSaved()) {
                Button tbtn = tTemplates.GetComponentInParent<Button>();
                if (tbtn != null) {
                    tbtn.interactable = false;
                }
                tTemplates.color = new Color(0.6f, 0.6f, 0.6f, 0.7f);
            }
            AddButton(gm, L.T("Close", "Закрыть"), new Vector2(500f, -735f), 200f, 46f, () => {
                AcceptPhrase(); // leaving the window acknowledges the changes
                CloseWindow();
            });
            AddText(gm, L.T("Type: \"Target\" - one object; \"Chests / Stations / Harvest / Planting field\" - a zone, its shape (circle or square) is the next list: the object button, then LMB anywhere, mouse wheel - size (Shift - by 5 m; over the mode list it works too), RMB - back. A square has its sides along the world axes. \"Planting field\" (destination only): it plants seeds on cultivated ground; \"Harvest\" (source only) picks what is ripe. Destination item: it receives only that item (\"Everything else\" - the rest). \"While\" - a check in another chest or station (for example, ingots less than 100).",
                    "Тип: «Цель» — один объект; «Сундуки / Станки / Сбор урожая / Посадка (поле)» — зона, её форма (круг или квадрат) — в соседнем списке: кнопка объекта, затем ЛКМ в любом месте, колесо мыши — размер (Shift — по 5 м; работает и над списком режима), ПКМ — назад. Стороны квадрата идут по осям мира. «Посадка (поле)» (только приёмник): сажает семена на окультуренной земле; «Сбор урожая» (только источник) собирает созревшее. Предмет приёмника: он получает только его («Всё остальное» — прочие). «Пока» — проверка в другом сундуке или станке (например, слитков меньше 100)."),
                new Vector2(0f, -670f), 15, Color.white, 1160, 64);
        }

        // Панель задачи `ti` (её источник, условие, приёмники и проверка).
        private void BuildTaskPanel(GUIManager gm, Player p, int ti) {
            ChainTask t = _tasks[ti];
            var src = new Ref(ti, SlotSrc);
            var guard = new Ref(ti, SlotGuard);
            AddText(gm, L.F("Task {0}", "Задача {0}", ti + 1) + (t.Ready
                    ? "" : L.T(": a source and at least one destination are needed", ": нужны источник и хотя бы один приёмник")),
                new Vector2(200f, -88f), 22,
                t.Ready ? Color.white : NoPairColor, 800, 36);
            float row = -140f;
            // источник
            AddText(gm, L.T("From", "Откуда"), new Vector2(ColLabelX, row), 22, gm.ValheimOrange, ColLabelW, RowH);
            AddModeDropdown(gm, src, row);
            // Stored under the cell's code so WheelRadius can update this button's text while the
            // wheel changes the size.
            _objTexts[src.Code] = AddButton(gm, ObjectText(t.Src, p), new Vector2(ColObjX, row), ColObjW, RowH, () => StartPicking(src));
            AddButton(gm, MoonassChain.CondText(t.Src), new Vector2(ColCondX, row), ColCondW, RowH, () => OpenCond(src));
            // which items to take from the source
            row = -190f;
            AddText(gm, L.T("Items", "Предметы"), new Vector2(ColLabelX, row), 20, Color.white, ColLabelW, RowH);
            AddButton(gm, t.Src.IsSet ? MoonassChain.ItemsText(t.Src.Items) : L.T("Pick the source first", "Сначала укажите источник"),
                new Vector2(ColSpanX, row), ColSpanW, RowH, () => OpenItems(ItemMode.Filter, src));
            // приёмники задачи (по порядку)
            row = -245f;
            AddText(gm, L.T("To", "Куда"), new Vector2(ColLabelX, row), 22, gm.ValheimOrange, ColLabelW, RowH);
            string cols = L.T("item  /  mode  /  object  /  condition", "предмет  /  режим  /  объект  /  условие");
            AddText(gm, cols, new Vector2(257f, row), 16, Color.white, 560, RowH);
            AddButton(gm, L.F("+ Destination ({0}/{1})", "+ Приёмник ({0}/{1})", t.Routes.Count, MaxRoutes),
                new Vector2(ColCondX, row), ColCondW, RowH, () => AddRoute(ti));
            // with routes for specific items, an empty item means "everything else"
            bool haveSpecific = false;
            foreach (ChainRoute route in t.Routes) {
                if (!string.IsNullOrEmpty(route.Item)) {
                    haveSpecific = true;
                }
            }
            for (int k = 0; k < t.Routes.Count; k++) {
                int rk = k;
                Ref dstRef = new Ref(ti, rk);
                ChainRoute route = t.Routes[rk];
                // Example: with three destinations the rows sit at -295, -345 and -395, and the
                // check row at -450.
                float y = -295f - k * 50f;
                // the text of the dropdown's "any" entry (the route's own item is an entry of its own)
                string itemText = haveSpecific ? L.T("Everything else", "Всё остальное") : L.T("Any item", "Любой предмет");
                AddRouteItemDropdown(gm, t, rk, itemText, new Vector2(ColLabelX, y));
                AddModeDropdown(gm, dstRef, y);
                _objTexts[dstRef.Code] = AddButton(gm, ObjectText(route.Dst, p), new Vector2(ColObjX, y), ColObjW, RowH,
                    () => StartPicking(dstRef));
                AddButton(gm, MoonassChain.CondText(route.Dst), new Vector2(ColCondX, y), ColCondW, RowH, () => OpenCond(dstRef));
                AddButton(gm, "×", new Vector2(ColDelX, y), ColDelW, RowH, () => RemoveRoute(ti, rk));
            }
            // проверка задачи
            row = -295f - t.Routes.Count * 50f - 5f;
            AddText(gm, L.T("While", "Пока"), new Vector2(ColLabelX, row), 22, gm.ValheimOrange, ColLabelW, RowH);
            AddButton(gm, t.Guard.IsSet ? L.T("Check: ", "Проверять: ") + ObjectText(t.Guard, p) : L.T("Pick a chest or station to check", "Указать сундук или станок для проверки"),
                new Vector2(ColSpanX, row), ColSpanW, RowH, () => StartPicking(guard));
            AddButton(gm, MoonassChain.GuardText(t.Guard), new Vector2(ColCondX, row), ColCondW, RowH, () => OpenCond(guard));
            AddButton(gm, "×", new Vector2(ColDelX, row), ColDelW, RowH, () => ClearGuard(ti));
        }

        // mode column + a second dropdown for the zone shape
        private void AddModeDropdown(GUIManager gm, Ref r, float y) {
            ChainCell c = GetCell(r);
            bool src = r.Slot == SlotSrc;
            Dropdown dd = AddDropdown(gm, TypeOptions(src), TypeIndex(c, src), new Vector2(ColModeX, y), ColModeW, RowH, 15,
                i => SetType(r, i));
            if (dd != null) {
                dd.gameObject.AddComponent<RadiusHover>().CellCode = r.Code;
            }
            if (!c.IsArea) {
                return;
            }
            Dropdown sd = AddDropdown(gm, ShapeOptions(), c.Square ? 1 : 0, new Vector2(ColShapeX, y), ColShapeW, RowH, 15,
                i => SetShape(r, i));
            if (sd != null) {
                sd.gameObject.AddComponent<RadiusHover>().CellCode = r.Code;
            }
        }

        // Item column of a destination: a dropdown of the items the source gives (or the destination
        // accepts); its first entry opens the item search window.
        private void AddRouteItemDropdown(GUIManager gm, ChainTask t, int slot, string anyText, Vector2 pos) {
            var names = new List<string>();
            foreach (string s in RouteItemList(t, slot)) {
                AddName(names, s);
            }
            string cur = t.Routes[slot].Item;
            // The route's current item is added even if the source no longer gives it, so it stays
            // visible and selectable.
            if (!string.IsNullOrEmpty(cur)) {
                AddName(names, cur);
            }
            names = FavFirst(names);
            var keys = new List<string> { "" };
            keys.AddRange(names);
            var texts = new List<string> { L.T("Search in the list...", "Поиск по списку..."), anyText };
            for (int i = 1; i < keys.Count; i++) {
                texts.Add(FavLabel(keys[i]));
            }
            int value = Mathf.Max(0, keys.IndexOf(cur ?? "")) + 1;
            // Resolved now because the handlers run later; they check the task and slot again
            // before writing.
            int task = _tasks.IndexOf(t);
            AddDropdown(gm, texts, value, pos, ColLabelW, RowH, 15, i => {
                if (task < 0 || task >= _tasks.Count || slot >= _tasks[task].Routes.Count) {
                    return;
                }
                // The search entry sets up the item window without building it; the _rebuild flag
                // raised by AddDropdown builds it on the next frame.
                if (i == 0) {
                    OpenItems(ItemMode.Route, new Ref(task, slot), false);
                    return;
                }
                int idx = i - 1;
                if (idx >= 0 && idx < keys.Count) {
                    ChainRoute row = _tasks[task].Routes[slot];
                    row.Item = keys[idx];
                    _tasks[task].Routes[slot] = row;
                    SaveCells();
                }
            }, i => {
                int idx = i - 1;
                // idx 0 is the empty "any" key, so it can never become a favourite.
                if (idx >= 1 && idx < keys.Count) {
                    ToggleFav(keys[idx]);
                }
            });
        }

        /// <summary>
        /// Favourites are a comma-joined list of prefab names under FavKey in the player's custom
        /// data, so each character has its own list.
        /// </summary>
        private static List<string> Favs() {
            Player p = Player.m_localPlayer;
            if (p != null && p.m_customData != null && p.m_customData.TryGetValue(FavKey, out string raw)) {
                return SplitList(raw);
            }
            return new List<string>();
        }

        private static bool IsFav(string name) {
            return !string.IsNullOrEmpty(name) && Favs().Contains(name);
        }

        /// <summary>
        /// Toggles one name: if it was present it is removed; otherwise it goes to the front and
        /// the list is cut to 40. With 40 stored, a new favourite pushes the oldest one out. An
        /// empty list deletes the key instead of storing an empty string.
        /// </summary>
        private static void ToggleFav(string name) {
            Player p = Player.m_localPlayer;
            if (p == null || p.m_customData == null || string.IsNullOrEmpty(name)) {
                return;
            }
            List<string> favs = Favs();
            if (!favs.Remove(name)) {
                favs.Insert(0, name);
                if (favs.Count > MaxFavs) {
                    favs.RemoveRange(MaxFavs, favs.Count - MaxFavs);
                }
            }
            if (favs.Count == 0) {
                p.m_customData.Remove(FavKey);
            } else {
                p.m_customData[FavKey] = string.Join(",", favs.ToArray());
            }
        }

        // Избранные предметы — в начало списка предметов (в их порядке).
        private static List<string> FavFirst(List<string> list) {
            List<string> favs = Favs();
            if (favs.Count == 0) {
                return list;
            }
            var res = new List<string>();
            foreach (string f in favs) {
                if (list.Contains(f)) {
                    res.Add(f);
                }
            }
            foreach (string it in list) {
                if (!favs.Contains(it)) {
                    res.Add(it);
                }
            }
            return res;
        }

        private static string FavLabel(string name) {
            return (IsFav(name) ? FavMark : "") + MoonassChain.ItemLabel(name);
        }

        /// <summary>
        /// Creates a dropdown on the panel with the given options and clamps the initial index into
        /// range. It styles the popup and adds a right-click hook only when a handler is given.
        /// Every change runs the handler and then raises _rebuild instead of rebuilding inside the
        /// event.
        /// </summary>
        private Dropdown AddDropdown(GUIManager gm, List<string> options, int value, Vector2 pos, float w, float h,
            int fontSize, Action<int> onChange, Action<int> onRightClick = null) {
            if (_panel == null) {
                return null;
            }
            GameObject go = gm.CreateDropDown(_panel.transform, new Vector2(0.5f, 1f), new Vector2(0.5f, 1f),
                pos, fontSize, w, h);
            Dropdown dd = go != null ? go.GetComponent<Dropdown>() : null;
            if (dd == null) {
                ZenvidexPlugin.Log.LogWarning(L.T("Wand window: could not create a dropdown list", "Окно жезла: не удалось создать выпадающий список"));
                return null;
            }
            dd.ClearOptions();
            dd.AddOptions(options);
            // An empty option list gives index 0.
            dd.value = Mathf.Clamp(value, 0, Mathf.Max(0, options.Count - 1));
            dd.RefreshShownValue();
            if (dd.captionText != null) {
                dd.captionText.resizeTextForBestFit = true;
                dd.captionText.resizeTextMinSize = 9;
                dd.captionText.resizeTextMaxSize = fontSize;
            }
            StyleDropdownList(dd, options, w, fontSize);
            if (onRightClick != null) {
                // The right-click handler also raises _rebuild, so star marks appear on the next
                // frame.
                dd.gameObject.AddComponent<DropdownRightClick>().OnRight = i => { onRightClick(i); _rebuild = true; };
                GameObject itemRoot = dd.itemText != null && dd.itemText.transform.parent != null
                    ? dd.itemText.transform.parent.gameObject : null;
                // RightClickItem is added once to the row template, so every popup row gets it.
                if (itemRoot != null && itemRoot.GetComponent<RightClickItem>() == null) {
                    itemRoot.AddComponent<RightClickItem>();
                }
            }
            dd.onValueChanged.AddListener(i => {
                onChange(i);
                _rebuild = true; // меняем вид окна уже после события списка
            });
            return dd;
        }

        // Выпадающий список растягивается до самой длинной подписи, но не шире 560
        // (шаблон GUIManager.CreateDropDown оставляет список ровно по ширину кнопки и длинные строки обрезает).
        private static void StyleDropdownList(Dropdown dd, List<string> options, float controlW, int fontSize) {
            const int ItemMax = 18;
            Text itemText = dd.itemText;
            if (itemText != null) {
                itemText.resizeTextForBestFit = false;
                itemText.fontSize = Mathf.Min(fontSize, ItemMax);
                itemText.horizontalOverflow = HorizontalWrapMode.Overflow;
                itemText.verticalOverflow = VerticalWrapMode.Truncate;
                itemText.alignment = TextAnchor.MiddleLeft;
            }
            float rowH = Mathf.Max(30f, Mathf.Min(fontSize, ItemMax) + 14f);
            int longest = 0;
            foreach (string s in options) {
                if (s != null && s.Length > longest) {
                    longest = s.Length;
                }
            }
            float needW = longest * Mathf.Min(fontSize, ItemMax) * 0.6f + 50f;
            float listW = Mathf.Clamp(Mathf.Max(controlW, needW), controlW, 560f);
            RectTransform itemRow = itemText != null && itemText.transform.parent != null
                ? itemText.transform.parent.GetComponent<RectTransform>() : null;
            if (itemRow != null) {
                itemRow.sizeDelta = new Vector2(itemRow.sizeDelta.x, rowH);
            }
            RectTransform list = dd.template;
            if (list != null) {
                float height = Mathf.Min(10, options.Count) * rowH + 10f;
                list.sizeDelta = new Vector2(listW - controlW, height);
            }
        }

        // отложенная перестройка открытого окна после событий его элементов
        private void RebuildView() {
            switch (_view) {
                case View.Chain:
                    BuildChain();
                    break;
                case View.Cond:
                    BuildCond();
                    break;
                case View.Items:
                    BuildItems();
                    break;
            }
        }

        /// <summary>
        /// Out-of-range indexes are ignored; otherwise the window is rebuilt with the new task
        /// selected.
        /// </summary>
        private void SelectTask(int i) {
            if (i < 0 || i >= _tasks.Count) {
                return;
            }
            _sel = i;
            BuildChain();
        }

        /// <summary>
        /// The limit comes from the config, so it is read at each call; the new task becomes the
        /// selected one.
        /// </summary>
        private void AddTask() {
            int maxTasks = ZenvidexPlugin.ChainMaxCells.Value;
            if (_tasks.Count >= maxTasks) {
                Say(L.F("No more than {0} tasks (setting [Chain] Max cells)", "Не больше {0} задач (настройка [Chain] Max cells)", maxTasks));
                return;
            }
            _tasks.Add(ChainTask.New());
            _sel = _tasks.Count - 1;
            SaveCells();
            BuildChain();
        }

        /// <summary>
        /// Swaps two neighbouring tasks; selection follows the moved task, so the same task stays
        /// shown.
        /// </summary>
        private void MoveTask(int i, int dir) {
            int j = i + dir;
            if (i < 0 || i >= _tasks.Count || j < 0 || j >= _tasks.Count) {
                return;
            }
            ChainTask tp = _tasks[i];
            _tasks[i] = _tasks[j];
            _tasks[j] = tp;
            if (_sel == i) {
                _sel = j;
            } else if (_sel == j) {
                _sel = i;
            }
            SaveCells();
            BuildChain();
        }

        /// <summary>
        /// Removing the last task leaves an empty list with _sel at -1, and BuildChain shows the
        /// empty-list hint.
        /// </summary>
        private void RemoveTask(int i) {
            if (i < 0 || i >= _tasks.Count) {
                return;
            }
            _tasks.RemoveAt(i);
            if (_sel >= _tasks.Count) {
                _sel = _tasks.Count - 1;
            }
            SaveCells();
            BuildChain();
        }

        private void AddRoute(int ti) {
            if (ti < 0 || ti >= _tasks.Count) {
                return;
            }
            ChainTask t = _tasks[ti];
            if (t.Routes.Count >= MaxRoutes) {
                Say(L.F("No more than {0} destinations in a task", "Не больше {0} приёмников в задаче", MaxRoutes));
                return;
            }
            t.Routes.Add(ChainTask.NewRoute());
            SaveCells();
            BuildChain();
        }

        /// <summary>
        /// A task always keeps at least one destination: removing the only one replaces it with a
        /// fresh empty route.
        /// </summary>
        private void RemoveRoute(int ti, int k) {
            if (ti < 0 || ti >= _tasks.Count) {
                return;
            }
            ChainTask t = _tasks[ti];
            if (k < 0 || k >= t.Routes.Count) {
                return;
            }
            if (t.Routes.Count <= 1) {
                t.Routes[0] = ChainTask.NewRoute();
            } else {
                t.Routes.RemoveAt(k);
            }
            SaveCells();
            BuildChain();
        }

        /// <summary>
        /// Resets the check to an empty non-source cell, which also drops its condition.
        /// </summary>
        private void ClearGuard(int ti) {
            if (ti < 0 || ti >= _tasks.Count) {
                return;
            }
            _tasks[ti].Guard = ChainCell.Empty(false);
            SaveCells();
            BuildChain();
        }

        // ---------------- окно условия ----------------

        // окно условия ячейки: slot >= 0 — получатель, SlotSrc — условие источника, SlotGuard — проверка
        private void OpenCond(Ref r) {
            if (!ValidRef(r)) {
                return;
            }
            ChainCell c = GetCell(r);
            if (!c.IsSet) {
                Say(r.Slot == SlotGuard ? L.T("Pick the object to check first", "Сначала укажите объект проверки")
                    : L.T("Pick an object or a zone first", "Сначала укажите объект или зону"));
                return;
            }
            _condRef = r;
            _condFilter = "";
            _browse = c.Item;
            _view = View.Cond;
            BuildCond();
        }

        /// <summary>
        /// These conditions compare an item count, so they need an item; None and Space do not.
        /// </summary>
        private static bool UsesItem(CellCond cond) {
            return cond == CellCond.Has || cond == CellCond.More || cond == CellCond.Less;
        }

        // условия, уместные ячейке: Has/More/Less — у сундуков и у проверки сундука или станка,
        // Space — только у станка-приёмника.
        private static List<CellCond> CondOptions(ChainCell c, int slot) {
            var opts = new List<CellCond>();
            bool chest = c.Kind == CellKind.Chest;
            bool station = c.Kind == CellKind.Station;
            if (slot == SlotGuard) {
                if (chest || station) {
                    opts.AddRange(new[] { CellCond.None, CellCond.Has, CellCond.More, CellCond.Less });
                }
            } else if (chest) {
                opts.AddRange(new[] { CellCond.None, CellCond.Has, CellCond.More, CellCond.Less });
            } else if (station && slot != SlotSrc) {
                opts.AddRange(new[] { CellCond.None, CellCond.Space, CellCond.Less });
            }
            return opts;
        }

        /// <summary>
        /// The no-condition label depends on the role: "No check" for a check and "No condition"
        /// for other cells.
        /// </summary>
        private static string CondLabel(CellCond cond, int slot) {
            switch (cond) {
                case CellCond.Has: return L.T("While has", "Пока есть");
                case CellCond.More: return L.T("While more", "Пока больше");
                case CellCond.Less: return L.T("While less", "Пока меньше");
                case CellCond.Space: return L.T("While there is room", "Пока есть место");
                default: return slot == SlotGuard ? L.T("No check", "Без проверки") : L.T("No condition", "Без условия");
            }
        }

        // все предметы объекта ячейки в точных prefab-именах: контейнер (перенос — только стакающиеся),
        // станок (выход при source, вход при получателе), заросли — растущий предмет + записанный в ячейке
        private static List<string> CollectItems(ChainCell c, bool asSource, bool portableOnly, bool addPlayer) {
            var names = new List<string>();
            if (c.IsSet) {
                if (c.Kind == CellKind.Chest) {
                    foreach (Container con in ChestsOf(c)) {
                        AddStackables(names, con.GetInventory(), portableOnly);
                    }
                } else if (c.Kind == CellKind.Station) {
                    foreach (Smelter s in StationsOf(c)) {
                        if (s.m_conversion != null) {
                            foreach (Smelter.ItemConversion con in s.m_conversion) {
                                if (con == null) continue;
                                if (asSource && con.m_to != null && con.m_to.gameObject != null) {
                                    AddName(names, con.m_to.gameObject.name);
                                }
                                if (!asSource && con.m_from != null && con.m_from.gameObject != null) {
                                    AddName(names, con.m_from.gameObject.name);
                                }
                            }
                        }
                        if (!asSource && s.m_fuelItem != null && s.m_fuelItem.gameObject != null) {
                            AddName(names, s.m_fuelItem.gameObject.name);
                        }
                    }
                } else if (c.Kind == CellKind.Bush) {
                    foreach (Pickable b in BushesOf(c)) {
                        if (b.m_itemPrefab != null) {
                            AddName(names, b.m_itemPrefab.name);
                        }
                    }
                    if (!string.IsNullOrEmpty(c.Item)) {
                        AddName(names, c.Item);
                    }
                }
            }
            Player p = Player.m_localPlayer;
            if (addPlayer && p != null && c.Kind == CellKind.Chest) {
                AddStackables(names, p.GetInventory(), true);
            }
            return names;
        }

        private static void AddName(List<string> list, string n) {
            if (!string.IsNullOrEmpty(n) && !list.Contains(n)) {
                list.Add(n);
            }
        }

        /// <summary>
        /// A zone yields every chest that AreaObjects finds in it; an object cell yields its one
        /// chest or nothing. The sequence is lazy, so the search runs as the caller iterates.
        /// </summary>
        private static IEnumerable<Container> ChestsOf(ChainCell c) {
            if (c.IsArea) {
                foreach (Component o in MoonassWorker.AreaObjects(c)) {
                    if (o is Container con) {
                        yield return con;
                    }
                }
            } else {
                Container con = MoonassWorker.FindChest(c);
                if (con != null) {
                    yield return con;
                }
            }
        }

        private static IEnumerable<Smelter> StationsOf(ChainCell c) {
            if (c.IsArea) {
                foreach (Component o in MoonassWorker.AreaObjects(c)) {
                    if (o is Smelter s) {
                        yield return s;
                    }
                }
            } else {
                Smelter s = MoonassWorker.FindSmelter(c);
                if (s != null) {
                    yield return s;
                }
            }
        }

        private static IEnumerable<Pickable> BushesOf(ChainCell c) {
            if (c.IsArea) {
                foreach (Component o in MoonassWorker.AreaObjects(c)) {
                    if (o is Pickable b) {
                        yield return b;
                    }
                }
            } else {
                Pickable b = MoonassWorker.FindBush(c);
                if (b != null) {
                    yield return b;
                }
            }
        }

        // кандидаты для окна условия: предметы объекта ячейки + каталог предметов
        private List<string> Candidates(ChainCell c, int slot) {
            List<string> names = CollectItems(c, false, false, slot != SlotSrc);
            if (c.IsSet && c.Kind != CellKind.Field) {
                // каталог добавляет то, чего сейчас в объекте нет
                foreach (string cat in CatalogFor(c, false)) {
                    AddName(names, cat);
                }
                if (c.Kind == CellKind.Station) {
                    foreach (string cat in CatalogFor(c, true)) {
                        AddName(names, cat);
                    }
                }
            }
            // The cell's current item is always offered, even if neither the object nor a
            // catalogue has it.
            if (c.Item != "" && !names.Contains(c.Item)) {
                names.Add(c.Item);
            }
            names = FavFirst(names);
            string log = L.F("[window] item list for the condition: {0}{1}, {2} in the list, first: {3}", "[окно] список предметов для условия: {0}{1}, в списке {2}, первые: {3}", c.Kind,
                c.IsArea ? L.T(" (zone)", " (зона)") : "", names.Count, string.Join(", ", names.Take(15).ToArray()));
            if (log != _lastCandLog) {
                _lastCandLog = log;
                ZenvidexPlugin.Log.LogInfo(log);
            }
            return names;
        }

        /// <summary>
        /// Items without a drop prefab are named through PrefabBySharedName; an empty result is
        /// dropped by AddName.
        /// </summary>
        private static void AddStackables(List<string> list, Inventory inv, bool stackableOnly) {
            if (inv == null) {
                return;
            }
            foreach (ItemDrop.ItemData item in inv.GetAllItems()) {
                if (!stackableOnly || item.m_shared.m_maxStackSize > 1) {
                    string n = item.m_dropPrefab != null ? item.m_dropPrefab.name : PrefabBySharedName(item);
                    AddName(list, n);
                }
            }
        }

        /// <summary>
        /// Returns the first ObjectDB prefab whose shared item name matches, or "" when the
        /// database is not loaded or nothing matches.
        /// </summary>
        private static string PrefabBySharedName(ItemDrop.ItemData item) {
            if (ObjectDB.instance == null) {
                return "";
            }
            foreach (GameObject prefab in ObjectDB.instance.m_items) {
                var drop = prefab != null ? prefab.GetComponent<ItemDrop>() : null;
                if (drop != null && drop.m_itemData.m_shared.m_name == item.m_shared.m_name) {
                    return prefab.name;
                }
            }
            return "";
        }

        /// <summary>
        /// Builds the condition view: a dropdown of allowed conditions or an explanation, an item
        /// picker for item conditions, buttons for the count, and Done. It rebuilds on every
        /// change, so it always reflects the cell's current values.
        /// </summary>
        private void BuildCond() {
            GUIManager gm = GUIManager.Instance;
            if (gm == null || !ValidRef(_condRef)) {
                return;
            }
            ChainCell c = GetCell(_condRef);
            int slot = _condRef.Slot;
            if (!NewPanel(720f, 440f)) {
                return;
            }
            string who = slot == SlotGuard ? L.T("\"while\" check", "проверка «пока»")
                : slot == SlotSrc ? L.T("source condition", "условие источника") : L.T("destination condition", "условие приёмника");
            AddText(gm, L.F("Task {0}: {1}", "Задача {0}: {1}", _condRef.Task + 1, who), new Vector2(0f, -40f), 26, gm.ValheimOrange, 640, 44);
            List<CellCond> opts = CondOptions(c, slot);
            if (opts.Count == 0) {
                string why = c.Kind == CellKind.Field
                    ? L.T("A field accepts seeds while it has free spots on cultivated ground. The ground must be cultivated first (cultivator or hoe). Which seed goes here is chosen with the item button in the task window.",
                        "Поле принимает семена, пока на окультуренной земле есть свободные места. Землю нужно сначала обработать (культиватор или мотыга). Какие семена нести, выбирается кнопкой предмета в окне задачи.")
                    : L.T("This cell has no conditions: a station or plants as a source give everything it has. Which items to take is chosen in the task window (the \"Items\" button).",
                        "Для этой ячейки условий нет: станок или растения в роли источника отдают всё, что у него есть. Какие предметы брать, выбирается в окне задачи (кнопка «Предметы»).");
                AddText(gm, why, new Vector2(0f, -150f), 20, Color.white, 620, 100);
            } else {
                var names = new List<string>();
                foreach (CellCond cd in opts) {
                    names.Add(CondLabel(cd, slot));
                }
                AddDropdown(gm, names, Mathf.Max(0, opts.IndexOf(c.Cond)), new Vector2(0f, -105f), 320f, 48f, 20, i => {
                    if (i >= 0 && i < opts.Count) {
                        SetCond(opts[i]);
                    }
                });
            }
            if (opts.Count > 0 && UsesItem(c.Cond)) {
                // the item is chosen only for conditions that use one
                List<string> cands = Candidates(c, slot);
                if (cands.Count == 0) {
                    AddText(gm, L.T("No items: put an item into the object or take it into your inventory.",
                        "Нет предметов: положите предмет в объект или возьмите его в инвентарь."),
                        new Vector2(0f, -200f), 20, Color.white, 620, 60);
                } else {
                    // поиск по названию (как в окне предметов): выпадающий список длинный
                    string filter = (_condFilter ?? "").Trim();
                    // An item matches when its shown label contains the search text (culture
                    // rules, case-insensitive) or its prefab name contains it (ordinal,
                    // case-insensitive).
                    List<string> view = filter == ""
                        ? cands
                        : cands.Where(n => MoonassChain.ItemLabel(n).IndexOf(filter, StringComparison.CurrentCultureIgnoreCase) >= 0
                            || n.IndexOf(filter, StringComparison.OrdinalIgnoreCase) >= 0).ToList();
                    AddSearch(gm, new Vector2(40f, -152f), 380f, 36f, _condFilter ?? "", s => { _condFilter = s ?? ""; _rebuild = true; });
                    AddText(gm, L.F("Found: {0} of {1}", "Найдено: {0} из {1}", view.Count, cands.Count), new Vector2(-245f, -152f), 16, Color.white, 150, 36);
                    if (view.Count == 0) {
                        AddText(gm, L.T("Nothing matches the search.", "По поиску ничего нет."),
                            new Vector2(0f, -205f), 20, Color.white, 620, RowH);
                    } else {
                        // the item shown: the one browsed last, else the condition's item
                        string keep = view.Contains(_browse) ? _browse : c.Item;
                        // True when a search hides the item to show. The list then opens on a
                        // "choose" placeholder while the icon still shows the hidden item.
                        bool hidden = filter != "" && !view.Contains(keep);
                        int index = Mathf.Max(0, view.IndexOf(keep));
                        string preview = hidden && !string.IsNullOrEmpty(keep) ? keep : view[index];
                        // A hidden item skips the non-stackable warning, because no list entry is
                        // selected.
                        bool goOn = hidden || MoonassWorker.MaxStackOf(preview) > 1;
                        // icon to the left of the list
                        AddIcon(MoonassChain.ItemIcon(preview), new Vector2(-215f, -200f), 48f);
                        var itemLabels = new List<string>();
                        if (hidden) {
                            itemLabels.Add(L.T("Choose from the found items...", "Выберите из найденных..."));
                        }
                        foreach (string x in view) {
                            itemLabels.Add(FavLabel(x));
                        }
                        // Placeholder offset: with it, option 1 is view[0]; without it, option 0
                        // is view[0].
                        int shift = hidden ? 1 : 0;
                        AddDropdown(gm, itemLabels, hidden ? 0 : index, new Vector2(30f, -200), 400f, 50f, 20,
                            i => { if (i - shift >= 0) PickBrowseItem(view, i - shift); },
                            i => { if (i - shift >= 0 && i - shift < view.Count) ToggleFav(view[i - shift]); });
                        // The warning appears when the shown item does not stack. It also says
                        // whether the condition keeps its earlier item or has none.
                        if (!goOn) {
                            string stays = c.Item == preview ? L.T("Pick another item.", "Выберите другой предмет.")
                                : L.T("The condition keeps: ", "В условии остаётся: ") + (c.Item != "" ? MoonassChain.ItemLabel(c.Item) : L.T("nothing", "ничего")) + ".";
                            AddText(gm, L.T("Cannot be carried: this item does not stack. ", "Не переносит: этот предмет не складывается в стопку. ") + stays,
                                new Vector2(0f, -238f), 15, new Color(1f, 0.55f, 0.45f), 640, 26);
                        }
                    }
                }
            }
            if (opts.Count > 0) {
                // the count is changed with steps ±1 / ±10
                if (c.Cond == CellCond.More || c.Cond == CellCond.Less) {
                    AddButton(gm, "-10", new Vector2(-260f, -275f), 80f, 46f, () => ChangeCount(-10));
                    AddButton(gm, "-1", new Vector2(-165f, -275f), 70f, 46f, () => ChangeCount(-1));
                    AddText(gm, c.Count.ToString(), new Vector2(0f, -275f), 26, Color.white, 140, 44);
                    AddButton(gm, "+1", new Vector2(165f, -275f), 70f, 46f, () => ChangeCount(1));
                    AddButton(gm, "+10", new Vector2(260f, -275f), 80f, 46f, () => ChangeCount(10));
                }
            }
            // Done returns to the chain view; every change is already saved, so nothing else needs
            // to be stored here.
            AddButton(gm, L.T("Done", "Готово"), new Vector2(0f, -375f), 220f, 48f, BackToChain);
        }

        private void BackToChain() {
            _view = View.Chain;
            BuildChain();
        }

        /// <summary>
        /// Choosing an item condition on a cell with no item fills in the first stackable
        /// candidate, favourites first, and shows it as the browsed item. If none stacks, the item
        /// stays empty.
        /// </summary>
        private void SetCond(CellCond cond) {
            ChainCell c = GetCell(_condRef);
            c.Cond = cond;
            if (UsesItem(cond) && c.Item == "") {
                foreach (string n in Candidates(c, _condRef.Slot)) {
                    if (MoonassWorker.MaxStackOf(n) > 1) {
                        c.Item = n; // the first stackable candidate
                        break;
                    }
                }
                _browse = c.Item;
            }
            // On a source, an item condition and an item list cannot both be set; PickItem clears
            // the condition in the opposite case.
            if (_condRef.Slot == SlotSrc && UsesItem(cond) && c.Item != "") {
                c.Items = ""; // the condition's item replaces the item list
            }
            SetCell(_condRef, c);
            SaveCells();
        }

        // choosing an item in the condition window: only a stackable item goes into the condition
        private void PickBrowseItem(List<string> cands, int idx) {
            // A non-stackable choice only changes the browsed item, so the preview moves but the
            // condition keeps its old item.
            if (idx < 0 || idx >= cands.Count || !ValidRef(_condRef)) {
                return;
            }
            ChainCell c = GetCell(_condRef);
            _browse = cands[idx];
            if (MoonassWorker.MaxStackOf(_browse) > 1) {
                c.Item = _browse;
                if (_condRef.Slot == SlotSrc) {
                    c.Items = "";
                }
            }
            SetCell(_condRef, c);
            SaveCells();
        }

        /// <summary>
        /// Example: count 5 with -10 gives 0, and 9995 with +10 gives 9999. A button triggers this,
        /// not a dropdown, so the view is rebuilt at once.
        /// </summary>
        private void ChangeCount(int delta) {
            ChainCell c = GetCell(_condRef);
            c.Count = Mathf.Clamp(c.Count + delta, 0, 9999);
            SetCell(_condRef, c);
            SaveCells();
            BuildCond();
        }

        // ---------------- окно выбора предметов ----------------

        private static List<string> SplitList(string s) {
            return string.IsNullOrEmpty(s)
                ? new List<string>()
                : s.Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries).ToList();
        }

        /// <summary>
        /// Needs a placed source, because both modes list items from it. The filter mode lists the
        /// source's items plus its catalogue and keeps already checked items. The route mode uses
        /// the items that fit the destination and keeps its current item. With build false, only
        /// the view is switched, for callers inside a dropdown event that rely on _rebuild.
        /// </summary>
        private void OpenItems(ItemMode mode, Ref r, bool build = true) {
            if (!ValidRef(r)) {
                return;
            }
            ChainCell src = _tasks[r.Task].Src;
            if (!src.IsSet) {
                Say(L.T("Pick the source first", "Сначала укажите источник"));
                return;
            }
            _itemMode = mode;
            _itemRef = r;
            _itemPage = 0;
            _itemFilter = "";
            // already chosen items stay in the list even if the source no longer has them
            if (mode == ItemMode.Filter) {
                _itemList = FullList(src, true, true);
                foreach (string n in SplitList(src.Items)) {
                    AddName(_itemList, n);
                }
            } else {
                _itemList = RouteItemList(_tasks[r.Task], r.Slot);
                string cur = _tasks[r.Task].Routes[r.Slot].Item;
                if (!string.IsNullOrEmpty(cur)) {
                    AddName(_itemList, cur);
                }
            }
            _view = View.Items;
            if (build) {
                BuildItems();
            }
        }

        // --- item catalogs: the full lists of item prefabs, from the game data ---

        private static ZNetScene _catScene;
        private static List<string> _catPortable;     // stackables for transfer
        private static List<string> _catHarvest;      // growing things (bush/plant)
        private static List<string> _catStationOut;   // station output (what it makes)
        private static List<string> _catStationIn;    // station input (what it accepts)

        // Каталоги предметов по имени префаба (ObjectDB-предметы + ZNetScene-префабы),
        // строятся заново для новой сцены.
        private static void BuildCatalogs() {
            // Skipped only when the catalogues exist and the scene is the same live instance;
            // while there is no scene, every call rebuilds.
            if (_catPortable != null && _catScene == ZNetScene.instance && ZNetScene.instance != null) {
                return;
            }
            _catScene = ZNetScene.instance;
            var portable = new List<string>();
            var harvest = new List<string>();
            var stOut = new List<string>();
            var stIn = new List<string>();
            if (ObjectDB.instance != null) {
                foreach (GameObject prefab in ObjectDB.instance.m_items) {
                    var drop = prefab != null ? prefab.GetComponent<ItemDrop>() : null;
                    if (drop != null && drop.m_itemData != null && drop.m_itemData.m_shared != null
                        && drop.m_itemData.m_shared.m_maxStackSize > 1) {
                        AddName(portable, prefab.name);
                    }
                }
            }
            if (ZNetScene.instance != null) {
                foreach (GameObject prefab in ZNetScene.instance.m_prefabs) {
                    if (prefab == null) continue;
                    Pickable bush = prefab.GetComponent<Pickable>();
                    if (bush != null && bush.m_itemPrefab != null) {
                        AddName(harvest, bush.m_itemPrefab.name);
                    }
                    Plant plant = prefab.GetComponent<Plant>();
                    if (plant != null && plant.m_grownPrefabs != null) {
                        foreach (GameObject t in plant.m_grownPrefabs) {
                            Pickable pickable = t != null ? t.GetComponent<Pickable>() : null;
                            if (pickable != null && pickable.m_itemPrefab != null) {
                                AddName(harvest, pickable.m_itemPrefab.name);
                            }
                        }
                    }
                    Smelter s = prefab.GetComponent<Smelter>();
                    if (s != null) {
                        if (s.m_conversion != null) {
                            foreach (Smelter.ItemConversion con in s.m_conversion) {
                                if (con == null) continue;
                                if (con.m_to != null && con.m_to.gameObject != null) {
                                    AddName(stOut, con.m_to.gameObject.name);
                                }
                                if (con.m_from != null && con.m_from.gameObject != null) {
                                    AddName(stIn, con.m_from.gameObject.name);
                                }
                            }
                        }
                        if (s.m_fuelItem != null && s.m_fuelItem.gameObject != null) {
                            AddName(stIn, s.m_fuelItem.gameObject.name);
                        }
                    }
                }
            }
            _catPortable = SortedByLabel(portable);
            _catHarvest = SortedByLabel(harvest);
            _catStationOut = SortedByLabel(stOut);
            _catStationIn = SortedByLabel(stIn);
        }

        // сортировка по видимому имени предмета
        private static List<string> SortedByLabel(List<string> names) {
            return names.OrderBy(n => MoonassChain.ItemLabel(n), StringComparer.CurrentCultureIgnoreCase).ToList();
        }

        // Каталог по типу ячейки: сундуки — стакающиеся предметы, станки — выходы (источник)
        // или входы (получатель), растения — урожай, поле — все семена.
        private static List<string> CatalogFor(ChainCell c, bool asSource) {
            BuildCatalogs();
            switch (c.Kind) {
                case CellKind.Chest: return _catPortable;
                case CellKind.Station: return asSource ? _catStationOut : _catStationIn;
                case CellKind.Bush: return _catHarvest;
                case CellKind.Field: return SortedByLabel(MoonassWorker.AllSeeds());
                default: return new List<string>();
            }
        }

        // список окна предметов: предметы объекта + каталог
        private static List<string> FullList(ChainCell c, bool asSource, bool portableOnly) {
            List<string> list = CollectItems(c, asSource, portableOnly, true);
            if (c.IsSet) {
                foreach (string n in CatalogFor(c, asSource)) {
                    AddName(list, n);
                }
            }
            return list;
        }

        // предметы приёмника задачи — по тому, что даёт источник и принимает приёмник
        private static List<string> RouteItemList(ChainTask t, int slot) {
            ChainCell dst = t.Routes[slot].Dst;
            List<string> src = t.Src.IsSet ? FullList(t.Src, true, true) : new List<string>();
            if (!dst.IsSet || dst.Kind == CellKind.Chest) {
                return src;
            }
            List<string> accept = CatalogFor(dst, false);
            List<string> fits = src.Where(accept.Contains).ToList();
            return fits.Count > 0 ? fits : new List<string>(accept);
        }

        /// <summary>
        /// Shows one page of the filtered list, with favourites first, in two columns. Each row
        /// shows an icon, a mark and a button; right-clicking a row toggles it as a favourite and
        /// rebuilds at once. The bottom buttons clear the filter or pick "any", and Done goes back
        /// to the chain.
        /// </summary>
        private void BuildItems() {
            GUIManager gm = GUIManager.Instance;
            if (gm == null || !ValidRef(_itemRef)) {
                return;
            }
            ChainTask t = _tasks[_itemRef.Task];
            bool filter = _itemMode == ItemMode.Filter;
            if (!NewPanel(800f, 640f)) {
                return;
            }
            AddText(gm, filter
                    ? L.F("Task {0}: which items to take", "Задача {0}: какие предметы брать", _itemRef.Task + 1)
                    : L.F("Task {0}: which item goes to this destination", "Задача {0}: какой предмет в этот приёмник", _itemRef.Task + 1),
                new Vector2(0f, -40f), 26, gm.ValheimOrange, 740, 44);
            // marks: the checked items of the source list or the item of the destination
            string cur = filter ? "" : t.Routes[_itemRef.Slot].Item;
            List<string> checks = filter ? SplitList(t.Src.Items) : new List<string>();

            // search by visible name or prefab name
            List<string> shown = string.IsNullOrWhiteSpace(_itemFilter) ? _itemList : _itemList.Where(n => MoonassChain.ItemLabel(n).IndexOf(_itemFilter.Trim(), StringComparison.CurrentCultureIgnoreCase) >= 0 || n.IndexOf(_itemFilter.Trim(), StringComparison.OrdinalIgnoreCase) >= 0).ToList();
            shown = FavFirst(shown);
            // Example: 30 shown items make (30 + 13) / 14 = 3 pages; no items still make one page.
            int pages = Mathf.Max(1, (shown.Count + ItemsPerPage - 1) / ItemsPerPage);
            _itemPage = Mathf.Clamp(_itemPage, 0, pages - 1);
            AddSearch(gm, new Vector2(-150f, -88f), 340f, 36f, _itemFilter, s => {
                _itemFilter = s ?? "";
                _itemPage = 0; // a new search starts from the first page
                _rebuild = true;
            });
            AddText(gm, L.F("Found: {0} of {1}", "Найдено: {0} из {1}", shown.Count, _itemList.Count), new Vector2(160f, -88f), 18, Color.white, 300, 36);
            if (shown.Count == 0) {
                AddText(gm, _itemList.Count == 0
                        ? L.T("No items found: put an item into the source or take it into your inventory.", "Предметов не найдено: положите предмет в источник или возьмите его в инвентарь.")
                        : L.T("Nothing matches the search.", "По поиску ничего нет."),
                    new Vector2(0f, -250f), 20, Color.white, 700, 60);
            }
            for (int k = 0; k < ItemsPerPage; k++) {
                int idx = _itemPage * ItemsPerPage + k;
                if (idx >= shown.Count) {
                    break;
                }
                string name = shown[idx];
                float x = k % 2 == 0 ? -195f : 195f;
                float y = -140f - k / 2 * 48f;
                bool selected = filter ? checks.Contains(name) : cur == name;
                string prefix = filter ? (selected ? "[x] " : "[ ] ") : (selected ? "> " : "");
                AddIcon(MoonassChain.ItemIcon(name), new Vector2(x - 165f, y), 36);
                Text label = AddButton(gm, prefix + FavLabel(name), new Vector2(x + 20f, y), 300f, RowH, () => PickItem(name));
                Button btn = label != null ? label.GetComponentInParent<Button>() : null;
                if (btn != null) {
                    // ПКМ по имени предмета — в избранное (звёздочка в списках)
                    btn.gameObject.AddComponent<RightClickItem>().Direct = () => {
                        ToggleFav(name);
                        BuildItems();
                    };
                }
            }
            AddText(gm, L.T("RMB on an item - add to favorites (*) / remove: favorites go to the top of every list", "ПКМ по предмету — добавить в избранное (*) или убрать: избранное идёт в начало каждого списка"),
                new Vector2(0f, -612f), 15, Color.white, 740, 24);
            // навигация и завершение — внизу
            AddButton(gm, "<", new Vector2(-300f, -485f), 60f, 44f, () => ItemsPage(-1));
            AddText(gm, L.F("Page {0}/{1}", "Стр. {0}/{1}", _itemPage + 1, pages), new Vector2(0f, -485f), 20, Color.white, 200, RowH);
            AddButton(gm, ">", new Vector2(300f, -485f), 60f, 44f, () => ItemsPage(1));
            if (filter) {
                // Clearing the list means the source gives all its items.
                AddButton(gm, L.T("All items", "Все предметы"), new Vector2(-200f, -560f), 300f, 46f, () => {
                    ChainCell src = _tasks[_itemRef.Task].Src;
                    src.Items = "";
                    _tasks[_itemRef.Task].Src = src;
                    SaveCells();
                    BuildItems();
                });
            } else {
                AddButton(gm, L.T("Everything else / any", "Всё остальное / любой"), new Vector2(-200f, -560f), 300f, 46f, () => PickItem(""));
            }
            AddButton(gm, L.T("Done", "Готово"), new Vector2(200f, -560f), 200f, 46f, BackToChain);
        }

        // инпут поиска: по готовности Enter (onEndEdit), без перестройки окна на каждую букву
        private InputField AddSearch(GUIManager gm, Vector2 pos, float w, float h, string text,
            Action<string> onEnd) {
            if (_panel == null) {
                return null;
            }
            GameObject go = gm.CreateInputField(_panel.transform, new Vector2(0.5f, 1f), new Vector2(0.5f, 1f),
                pos, InputField.ContentType.Standard, L.T("Search...", "Поиск..."), 18, w, h);
            InputField s = go != null ? go.GetComponent<InputField>() : null;
            if (s == null) {
                return null;
            }
            s.text = text ?? "";
            string before = s.text;
            s.onEndEdit.AddListener(t => { if (t != before) onEnd(t); });
            return s;
        }

        /// <summary>
        /// Steps without bounds; BuildItems clamps the page into range.
        /// </summary>
        private void ItemsPage(int dir) {
            _itemPage += dir;
            BuildItems();
        }

        // нажатие в окне выбора предметов: переворачивает отметку в списке (для приёмника — выбирает
        // один предмет, "" — любой / всё остальное)
        private void PickItem(string name) {
            if (!ValidRef(_itemRef)) {
                return;
            }
            ChainTask t = _tasks[_itemRef.Task];
            if (_itemMode == ItemMode.Filter) {
                List<string> checks = SplitList(t.Src.Items);
                if (!checks.Remove(name)) {
                    checks.Add(name);
                }
                ChainCell src = t.Src;
                src.Items = string.Join(",", checks.ToArray());
                // an item list replaces an item condition of the source
                if (src.Items != "" && UsesItem(src.Cond)) {
                    src.Cond = CellCond.None;
                    src.Item = "";
                }
                t.Src = src;
                SaveCells();
                BuildItems();
            } else {
                ChainRoute row = t.Routes[_itemRef.Slot];
                row.Item = name;
                t.Routes[_itemRef.Slot] = row;
                SaveCells();
                BackToChain();
            }
        }

        // Имя по умолчанию («Chain N» / «Цепочка N») показывается на текущем языке;
        // сохранённые данные не переименовываются.
        private static string DisplaySavedName(string stored, int id) {
            return stored == "Chain " + id || stored == "Цепочка " + id ? L.T("Chain ", "Цепочка ") + id : stored;
        }

        // --- saved chains (CustomData of the player, per character) ---

        private const string SavedPrefix = "moonass_tpl_";
        private const int MaxSavedChains = 8;

        /// <summary>
        /// Reads every entry with the prefix and a numeric suffix. Entries with no newline, or
        /// whose tasks parse to an empty list, are skipped. The rest are sorted by id.
        /// </summary>
        private static List<SavedChain> LoadSaved() {
            var res = new List<SavedChain>();
            Player p = Player.m_localPlayer;
            if (p == null || p.m_customData == null) {
                return res;
            }
            foreach (var kv in p.m_customData) {
                if (kv.Key.StartsWith(SavedPrefix) && int.TryParse(kv.Key.Substring(SavedPrefix.Length), out int id)) {
                    int nl = kv.Value.IndexOf('\n');
                    if (nl < 0) {
                        continue;
                    }
                    List<ChainTask> tasks = MoonassChain.ParseTasks(kv.Value.Substring(nl + 1));
                    if (tasks.Count > 0) {
                        res.Add(new SavedChain { Id = id, Name = DisplaySavedName(kv.Value.Substring(0, nl), id), Tasks = tasks });
                    }
                }
            }
            res.Sort((a, b) => a.Id.CompareTo(b.Id));
            return res;
        }

        private static bool HasSaved() {
            return LoadSaved().Count > 0;
        }

        /// <summary>
        /// Needs at least one task with a source and fewer than eight saved chains. The new id is
        /// one above the highest existing one: with ids 1 and 4 saved it is 5, and with none it is
        /// 1.
        /// </summary>
        private void SaveMyChain() {
            Player p = Player.m_localPlayer;
            if (p == null || p.m_customData == null) {
                return;
            }
            bool any = false;
            foreach (ChainTask t in _tasks) {
                if (t.Src.IsSet) {
                    any = true;
                }
            }
            if (!any) {
                Say(L.T("Nothing to save: the chain has no tasks with a source", "Нечего сохранять: в цепочке нет задач с источником"));
                return;
            }
            var saved = LoadSaved();
            if (saved.Count >= MaxSavedChains) {
                Say(L.F("You can keep at most {0} chains: delete one in \"My chains\"", "Можно хранить не больше {0} цепочек: удалите лишнюю в «Мои цепочки»", MaxSavedChains));
                return;
            }
            int id = 1;
            foreach (SavedChain s in saved) {
                id = Mathf.Max(id, s.Id + 1);
            }
            string name = L.T("Chain ", "Цепочка ") + id;
            p.m_customData[SavedPrefix + id] = name + "\n" + MoonassChain.FormatTasks(_tasks);
            ZenvidexPlugin.Log.LogInfo(L.F("[window] chain saved: \"{0}\", tasks {1}", "[окно] цепочка сохранена: «{0}», задач {1}", name, _tasks.Count));
            Say(L.F("Saved: \"{0}\"", "Сохранено: «{0}»", name));
            BuildChain();
        }

        /// <summary>
        /// The button is disabled without saved chains, but the check is repeated here.
        /// </summary>
        private void OpenTemplates() {
            if (!HasSaved()) {
                Say(L.T("There are no saved chains", "Сохранённых цепочек нет"));
                return;
            }
            _view = View.Tpl;
            BuildTemplates();
        }

        /// <summary>
        /// Panel height grows with the list: 160 px plus 72 px per chain. Each row previews the
        /// first four task titles and adds "..." when there are more. If the list has become empty,
        /// it goes back to the chain view.
        /// </summary>
        private void BuildTemplates() {
            GUIManager gm = GUIManager.Instance;
            if (gm == null) {
                return;
            }
            List<SavedChain> list = LoadSaved();
            if (list.Count == 0) {
                BackToChain();
                return;
            }
            float h = 160f + list.Count * 72f;
            if (!NewPanel(820f, h)) {
                return;
            }
            AddText(gm, L.T("My chains", "Мои цепочки"), new Vector2(0f, -40f), 28, gm.ValheimOrange, 700, 44);
            for (int i = 0; i < list.Count; i++) {
                SavedChain sc = list[i];
                int id = sc.Id;
                float y = -105f - i * 72f;
                AddButton(gm, L.F("{0} (tasks: {1})", "{0} (задач: {1})", sc.Name, sc.Tasks.Count), new Vector2(-30f, y), 680f, RowH, () => LoadMyChain(id));
                AddButton(gm, "×", new Vector2(345f, y), 50f, RowH, () => DeleteMyChain(id));
                var bits = new List<string>();
                for (int k = 0; k < sc.Tasks.Count && k < 4; k++) {
                    bits.Add(TaskTitleOf(sc.Tasks[k], k));
                }
                string preview = string.Join(";  ", bits.ToArray()) + (sc.Tasks.Count > 4 ? ";  ..." : "");
                AddText(gm, preview, new Vector2(-30f, y - 31f), 15, Color.white, 680, 24);
            }
            AddButton(gm, L.T("Back", "Назад"), new Vector2(0f, -h + 45f), 200f, 46f, BackToChain);
        }

        // добавляет сохранённую цепочку к задачам работника (пустая единственная задача заменяется)
        private void LoadMyChain(int id) {
            List<SavedChain> saved = LoadSaved();
            foreach (SavedChain chain in saved) {
                if (chain.Id != id) {
                    continue;
                }
                int maxTasks = ZenvidexPlugin.ChainMaxCells.Value;
                bool fresh = _tasks.Count == 1 && !_tasks[0].Src.IsSet;
                int keep = fresh ? 0 : _tasks.Count;
                if (keep + chain.Tasks.Count > maxTasks) {
                    Say(L.F("Not enough room: the chain has {0} tasks, and no more than {1} are allowed", "Не хватает места: в цепочке {0} задач, а можно не больше {1}", chain.Tasks.Count, maxTasks));
                    break;
                }
                if (fresh) {
                    _tasks.Clear();
                }
                int at = _tasks.Count;
                _tasks.AddRange(chain.Tasks);
                _sel = at; // the added chain is shown right away
                SaveCells();
                ZenvidexPlugin.Log.LogInfo(L.F("[window] loaded \"{0}\": tasks {1}", "[окно] загружена «{0}»: задач {1}", chain.Name, chain.Tasks.Count));
                Say(L.F("Added: \"{0}\"", "Добавлено: «{0}»", chain.Name));
                BackToChain();
                break;
            }
        }

        /// <summary>
        /// Rebuilding after the last delete finds no chains and goes back to the chain view.
        /// </summary>
        private void DeleteMyChain(int id) {
            Player p = Player.m_localPlayer;
            if (p == null || p.m_customData == null) {
                return;
            }
            p.m_customData.Remove(SavedPrefix + id);
            BuildTemplates();
        }

        // ---------------- окно жезла ----------------

        private void OpenMenu() {
            GUIManager gm = GUIManager.Instance;
            if (!NewPanel(460f, 470f) || gm == null) {
                return;
            }
            _view = View.Menu;
            AddText(gm, MoonassWand.DisplayName, new Vector2(0f, -40f), 30, gm.ValheimOrange, 400, 44);
            AddText(gm, L.T("LMB on a Moonass or Karlan - the chain window\nShift+LMB on them - reset the chain\nMMB on them - follow / let go\nLMB on a house - summon (Zenvidex up to {0}, Karlans up to {1})\nRMB on a house - send the nearest one back into the house\nShift+LMB on a house - dismantle (all residents must be home)",
                        "ЛКМ на Лунопопике или Карлане — окно цепочки\nShift+ЛКМ на них — сбросить цепочку\nСКМ на них — следовать / отпустить\nЛКМ на доме — призвать (Лунопопиков до {0}, Карланов до {1})\nПКМ на доме — вернуть ближайшего в дом\nShift+ЛКМ на доме — разобрать (нужны все дома)")
                    .Replace("{0}", ZenvidexPlugin.HouseCapacity.Value.ToString())
                    .Replace("{1}", ZenvidexPlugin.KarlanCapacity.Value.ToString()),
                new Vector2(0f, -150f), 18, Color.white, 420, 170);
            AddButton(gm, L.T("Build a Moonass House", "Построить дом Лунопопиков"), new Vector2(0f, -285f), 380f, 50f, () => {
                Player p = Player.m_localPlayer;
                if (p != null) {
                    StartPlacing(p, MoonassHouse.MoonassKind);
                }
            });
            AddButton(gm, L.T("Build a Karlan House", "Построить дом Карланов"), new Vector2(0f, -345f), 380f, 50f, () => {
                Player p = Player.m_localPlayer;
                if (p != null) {
                    StartPlacing(p, MoonassHouse.KarlanKind);
                }
            });
            AddButton(gm, L.T("Close", "Закрыть"), new Vector2(0f, -410f), 200f, 45f, CloseWindow);
            GUIManager.BlockInput(true);
        }

        /// <summary>
        /// Needs an existing panel, so views call it only after NewPanel succeeds.
        /// </summary>
        private void AddText(GUIManager gm, string text, Vector2 pos, int size, Color color, float w, float h) {
            Text t = gm.CreateText(text, _panel.transform, new Vector2(0.5f, 1f), new Vector2(0.5f, 1f), pos,
                gm.AveriaSerifBold, size, color, true, Color.black, w, h).GetComponent<Text>();
            if (t != null) {
                t.alignment = TextAnchor.MiddleCenter;
            }
        }

        /// <summary>
        /// Returns the button's label so callers can recolour it, change its text later, or reach
        /// the button through its parent.
        /// </summary>
        private Text AddButton(GUIManager gm, string text, Vector2 pos, float w, float h, UnityAction onClick) {
            GameObject b = gm.CreateButton(text, _panel.transform, new Vector2(0.5f, 1f), new Vector2(0.5f, 1f),
                pos, w, h);
            Button btn = b.GetComponent<Button>();
            if (btn != null) {
                btn.onClick.AddListener(onClick);
            }
            Text label = b.GetComponentInChildren<Text>();
            if (label != null) {
                label.resizeTextForBestFit = true;
                label.resizeTextMinSize = 10;
                label.resizeTextMaxSize = 18;
            }
            return label;
        }

        /// <summary>
        /// Draws a "&lt;" rotated by 90 degrees to point up or down. The button stays visible when
        /// inactive but cannot be clicked.
        /// </summary>
        private void AddArrow(GUIManager gm, bool up, Vector2 pos, float h, bool active, UnityAction onClick, float width = 36f) {
            GameObject b = gm.CreateButton("<", _panel.transform, new Vector2(0.5f, 1f), new Vector2(0.5f, 1f),
                pos, width, h);
            Button btn = b.GetComponent<Button>();
            if (btn != null) {
                btn.onClick.AddListener(onClick);
                btn.interactable = active;
            }
            Text label = b.GetComponentInChildren<Text>();
            if (label != null) {
                label.fontSize = 22;
                label.rectTransform.localRotation = Quaternion.Euler(0f, 0f, up ? -90f : 90f);
            }
        }

        // иконка предмета рядом с кнопкой (Image добавлен в _panel вручную)
        private void AddIcon(Sprite sprite, Vector2 pos, float size) {
            if (sprite == null || _panel == null) {
                return;
            }
            var go = new GameObject("icon", typeof(RectTransform), typeof(Image));
            go.transform.SetParent(_panel.transform, false);
            var rt = (RectTransform)go.transform;
            rt.anchorMin = new Vector2(0.5f, 1f);
            rt.anchorMax = new Vector2(0.5f, 1f);
            rt.pivot = new Vector2(0.5f, 0.5f);
            rt.anchoredPosition = pos;
            rt.sizeDelta = new Vector2(size, size);
            var img = go.GetComponent<Image>();
            img.sprite = sprite;
            img.preserveAspect = true;
            img.raycastTarget = false;
        }

        // ---------------- постройка дома ----------------

        private void StartPlacing(Player p, MoonassHouse.Kind kind) {
            CloseWindow();
            _placeKind = kind;
            _ghost = MoonassHouse.CreateGhost(kind);
            if (_ghost == null) {
                p.Message(MessageHud.MessageType.Center, kind.Display + L.T(" is unavailable (see the log)", " недоступен (см. лог)"));
                return;
            }
            _ghost.SetActive(false);
            _placing = true;
            List<KeyValuePair<ItemDrop, int>> cost = MoonassHouse.ParseCost(kind.Cost());
            p.Message(MessageHud.MessageType.Center,
                L.F("{0}: {1}. LMB - place, RMB - cancel", "{0}: {1}. ЛКМ — поставить, ПКМ — отмена", kind.Display, MoonassHouse.CostText(cost)));
        }

        /// <summary>
        /// Destroys the ghost, ignores clicks for three frames, and shows msg when it is not null.
        /// </summary>
        private void StopPlacing(string msg) {
            _placing = false;
            if (_ghost != null) {
                Destroy(_ghost);
            }
            _ghost = null;
            _ignoreClicksUntil = Time.frameCount + 3;
            Player p = Player.m_localPlayer;
            if (msg != null && p != null) {
                p.Message(MessageHud.MessageType.Center, msg);
            }
        }

        /// <summary>
        /// Each frame it moves the ghost to the aimed point, turns it toward the player, and rings
        /// it green or red. The ring is red for a placement problem or missing materials. A click
        /// either explains the problem or places the house; placing stops only when Place reports
        /// done.
        /// </summary>
        private void PlacingUpdate(Player p, bool canAct) {
            if (_ghost == null) {
                StopPlacing(null);
                return;
            }
            if (Menu.IsVisible() || canAct && ZInput.GetButtonDown("Block")) {
                StopPlacing(L.T("House building cancelled", "Постройка дома отменена"));
                _rings.Begin(); _rings.End();
                return;
            }
            bool found = PlacePoint(p, out Vector3 point, out string why);
            _rings.Begin();
            if (found) {
                // Only the flat direction is used, so the house stays upright. Standing within 0.1
                // m of the point leaves the default rotation.
                Vector3 toPlayer = p.transform.position - point;
                toPlayer.y = 0f;
                Quaternion rot = toPlayer.sqrMagnitude > 0.01f
                    ? Quaternion.LookRotation(toPlayer.normalized) : Quaternion.identity;
                _ghost.transform.SetPositionAndRotation(point, rot);
                if (!_ghost.activeSelf) {
                    _ghost.SetActive(true);
                }
                // Materials are checked only when the spot itself is fine, so the shown reason is
                // the spot problem first.
                if (why == "") {
                    string missing = MoonassHouse.Missing(p, MoonassHouse.ParseCost(_placeKind.Cost()));
                    if (missing != "") {
                        why = L.T("Missing: ", "Не хватает: ") + missing;
                    }
                }
                _rings.Draw(point, 2f * _placeKind.Scale(), why == "" ? OkColor : BadColor);
                if (canAct && ZInput.GetButtonDown("Attack")) {
                    if (why != "") {
                        p.Message(MessageHud.MessageType.Center, why);
                    } else {
                        string msg = MoonassHouse.Place(_placeKind, p, point, rot, out bool done);
                        if (done) {
                            StopPlacing(msg);
                        } else {
                            p.Message(MessageHud.MessageType.Center, msg);
                        }
                    }
                }
            } else {
                if (_ghost.activeSelf) {
                    _ghost.SetActive(false);
                }
                if (canAct && ZInput.GetButtonDown("Attack")) {
                    p.Message(MessageHud.MessageType.Center, why);
                }
            }
            _rings.End();
        }

        // where the house will stand: the ground under the aim, no further than the reach
        private static bool PlacePoint(Player p, out Vector3 pos, out string why) {
            pos = Vector3.zero;
            why = "";
            GameCamera cam = GameCamera.instance;
            if (cam == null) {
                why = L.T("No camera", "Нет камеры");
                return false;
            }
            if (_placeMask == 0) {
                _placeMask = LayerMask.GetMask("Default", "static_solid", "Default_small", "piece", "terrain",
                    "character", "character_net", "character_ghost", "character_noenv", "item");
            }
            Transform t = cam.transform;
            RaycastHit hit = default;
            float best = float.MaxValue;
            // The ray reaches past the placing distance, so far ground gives "too far" instead of
            // "aim at the ground".
            foreach (RaycastHit h in Physics.RaycastAll(t.position, t.forward, 25f, _placeMask,
                QueryTriggerInteraction.Ignore)) {
                if (h.collider == null || h.distance >= best) {
                    continue;
                }
                var owner = h.collider.GetComponentInParent<Player>();
                if (owner != null && owner == p) {
                    continue;
                }
                best = h.distance;
                hit = h;
            }
            if (hit.collider == null) {
                why = L.T("Aim at the ground", "Наведите прицел на землю");
                return false;
            }
            pos = hit.point;
            if (Vector3.Distance(p.transform.position, pos) > PlaceDistance) {
                why = L.F("Too far (up to {0:0} m)", "Слишком далеко (до {0:0} м)", PlaceDistance);
                return false;
            }
            if (hit.collider.GetComponentInParent<Character>() != null
                || hit.collider.GetComponentInParent<ItemDrop>() != null) {
                why = L.T("A creature or an item is in the way", "Мешает существо или предмет");
            } else if (hit.normal.y < 0.6f) {
                why = L.T("Too steep", "Слишком круто");
            }
            return true;
        }

        // последняя запись в лог о списке кандидатов окна условия (без повторов)
        private string _lastCandLog = "";

        // ячейка цепочки: задача + слот (-1 источник, -2 проверка, 0.. приёмник)
        private struct Ref {
            public int Task;
            public int Slot;

            public Ref(int task, int slot) {
                Task = task;
                Slot = slot;
            }

            /// <summary>
            /// Example: task 3 as source gives (-1 + 2) * 100 + 3 = 103, as check it gives 3, and
            /// in destination slot 0 it gives 203. Decoding by % 100 and / 100 works only while the
            /// task index stays below 100.
            /// </summary>
            public int Code => (Slot + 2) * 100 + Task;
        }

        /// <summary>
        /// Filter edits the source's item list; Route picks one item for a destination.
        /// </summary>
        private enum ItemMode {
            Filter = 0,
            Route = 1
        }

        /// <summary>
        /// One saved chain as LoadSaved returns it: the numeric key suffix, the display name, and
        /// the parsed tasks.
        /// </summary>
        private struct SavedChain {
            public int Id;
            public string Name;
            public List<ChainTask> Tasks;
        }

        /// <summary>
        /// None means no window, and Tpl is the saved-chains list. Chain, Cond, Items and Tpl say
        /// the accept phrase on leaving; Menu does not.
        /// </summary>
        private enum View {
            None = 0,
            Chain = 1,
            Cond = 2,
            Items = 3,
            Tpl = 4,
            Menu = 5
        }
    }
}
