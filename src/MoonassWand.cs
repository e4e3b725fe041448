/*
 * Sets up a tool item that is cloned from a configurable prefab and crafted at the workbench. Its
 * damage and build table are stripped, its icon is redrawn over a coloured rounded square, and
 * helpers report whether a humanoid has it equipped. Harmony patches use that check to block the
 * local player's attacks, add the item's name to the known recipes after each refresh, and zero
 * the camera zoom sensitivity during UpdateCamera while WandController.WheelBusy is set. RingPool
 * keeps reusable ground rings and lines, and a caller redraws them every frame between Begin and
 * End. Small UI components store the hovered or right-clicked menu entry in static fields that
 * other code can read.
 */
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Managers;
using UnityEngine;

namespace Zenvidex
{
    // The helper tool. The model is ZenvidexPlugin.WandModel (default Hammer). The
    // name and description are taken from the language at startup. It is crafted at
    // the workbench from wood, resin and thistle.
    internal static class MoonassWand
    {
        /// <summary>
        /// IsWand compares the drop prefab's name with this value.
        /// </summary>
        public const string PrefabName = "MoonassWand";
        /// <summary>
        /// Register overwrites this value, and IsWand and WandRecipeKnownPatch compare item names
        /// against it, so Register has to run before those checks match the configured name.
        /// </summary>
        public static string DisplayName { get; private set; } = "Moon Wand";

        /// <summary>
        /// Builds the recipe, picks the prefab to clone, strips the clone's combat traits, swaps
        /// its icon and registers it with ItemManager. If the clone fails it only logs and returns,
        /// so no wand exists in the game.
        /// </summary>
        public static void Register()
        {
            DisplayName = L.T("Moon Wand", "Лунный жезл");
            var cfg = new ItemConfig();
            cfg.Name = DisplayName;
            cfg.Description = L.T(
                "Controls Zenvidex and Karlans. LMB on a worker opens the task chain window. " +
                "Shift+LMB resets the chain. MMB on a worker makes it follow you. RMB opens the menu (houses).",
                "Управляет Лунопопиками и Карланами. ЛКМ на работнике — окно цепочки задач. " +
                "Shift+ЛКМ — сбросить цепочку. СКМ на работнике — следовать за вами. ПКМ — меню (дома).");
            cfg.CraftingStation = "piece_workbench";
            // Each requirement gives the item and an amount (5 wood here) with 0 extra per upgrade
            // level.
            cfg.AddRequirement(new RequirementConfig("Wood", 5, 0, true));
            cfg.AddRequirement(new RequirementConfig("Resin", 2, 0, true));
            cfg.AddRequirement(new RequirementConfig("Thistle", 1, 0, true));

            // An empty setting or an unknown prefab name falls back to "Hammer", so the clone
            // below always starts from a prefab that exists.
            var model = ZenvidexPlugin.WandModel.Value.Trim();
            if (model == "" || PrefabManager.Instance.GetPrefab(model) == null)
            {
                ZenvidexPlugin.Log.LogWarning(L.F("Moon Wand: prefab \"{0}\" not found, using the hammer", "Лунный жезл: префаб «{0}» не найден, беру молот", model));
                model = "Hammer";
            }
            var item = new CustomItem(PrefabName, model, cfg);
            // A clone without an ItemDrop cannot be configured or added, so registration stops
            // here.
            if (item.ItemDrop == null)
            {
                ZenvidexPlugin.Log.LogError(L.F("Moon Wand: could not clone {0}", "Лунный жезл: не удалось клонировать {0}", model));
                return;
            }
            var shared = item.ItemDrop.m_itemData.m_shared;
            // Removing the build piece table stops the clone from opening the model's build menu
            // when it is equipped.
            shared.m_buildPieces = null;
            shared.m_damages = default; // the wand deals no damage
            // A modifier of 0 means holding the wand does not slow the player.
            shared.m_movementModifier = 0f;
            shared.m_equipStatusEffect = null;
            // The wand icon gets a rounded background in the configured colour.
            if (!Jotunn.Managers.GUIManager.IsHeadless() && shared.m_icons != null && shared.m_icons.Length > 0)
            {
                // The headless check skips the texture work on servers without a GPU. Only the
                // first icon is recoloured, and it replaces the whole icon array. If recolouring
                // fails, the original icons stay.
                var icon = IconWithBackground(shared.m_icons[0], ZenvidexPlugin.ParseVec(ZenvidexPlugin.WandIconColor.Value));
                if (icon != null) { shared.m_icons = new[] { icon }; }
            }

            ItemManager.Instance.AddItem(item);
            ZenvidexPlugin.Log.LogInfo(L.F("Item MoonassWand ({0}) created, model: {1}", "Предмет MoonassWand ({0}) создан, модель: {1}", DisplayName, model));
        }

        // The tool icon on a rounded-square background in colour rgb, brighter in
        // the middle, with the tool drawn on top. The original sprite is read
        // through a temporary RenderTexture, because the texture may be
        // non-readable. Null, if the icon cannot be made.
        static Sprite IconWithBackground(Sprite src, Vector3 rgb)
        {
            // A null sprite or texture gives null, and the caller then keeps the original icon.
            if (src == null || src.texture == null) { return null; }
            RenderTexture tmp = null;
            var prev = RenderTexture.active;
            try
            {
                var tex = src.texture;
                var rect = src.textureRect;
                int w = Mathf.RoundToInt(rect.width), h = Mathf.RoundToInt(rect.height);
                if (w <= 0 || h <= 0) { return null; }
                // The whole source texture is blitted because the sprite may be only a region of
                // it. ReadPixels then copies just the sprite's textureRect from the active render
                // texture.
                tmp = RenderTexture.GetTemporary(tex.width, tex.height, 0, RenderTextureFormat.ARGB32, RenderTextureReadWrite.sRGB);
                Graphics.Blit(tex, tmp);
                RenderTexture.active = tmp;
                var read = new Texture2D(w, h, TextureFormat.RGBA32, false);
                read.ReadPixels(new Rect(rect.x, rect.y, w, h), 0, 0);
                read.Apply();
                // ReadPixels has already read from the active target, so the previous target can
                // be restored now. The finally block restores it again in case an exception fired
                // before this point.
                RenderTexture.active = prev;
                var pixels = read.GetPixels();
                // Config values outside 0..1 are clamped, so a value like (2, 0.5, -1) becomes (1,
                // 0.5, 0).
                var baseColor = new Color(Mathf.Clamp01(rgb.x), Mathf.Clamp01(rgb.y), Mathf.Clamp01(rgb.z), 1f);
                for (int yy = 0; yy < h; yy++)
                {
                    for (int xx = 0; xx < w; xx++)
                    {
                        // signed distance to a rounded square, with a soft edge
                        float nx = (xx + 0.5f) / w * 2f - 1f, ny = (yy + 0.5f) / h * 2f - 1f;
                        // Pixel centres map to -1..1 across the icon. The square's flat part
                        // reaches 0.66 and the corner radius is 0.28, so the shape's edge lies at
                        // 0.94. At the centre, q = -0.66, so sd = -0.66 - 0.28 = -0.94 (inside).
                        // Positive sd means outside.
                        float qx = Mathf.Abs(nx) - 0.66f, qy = Mathf.Abs(ny) - 0.66f;
                        float sd = new Vector2(Mathf.Max(qx, 0f), Mathf.Max(qy, 0f)).magnitude
                            + Mathf.Min(Mathf.Max(qx, qy), 0f) - 0.28f;
                        // sd is in half-icon units, so multiplying by w*0.5 turns it into pixels.
                        // That gives a fade about one pixel wide at the edge, and 0.9 caps the
                        // background's opacity. At the centre, 0.5 + 0.94*w/2 clamps to 1, so alpha =
                        // 0.9.
                        float alpha = Mathf.Clamp01(0.5f - sd * w * 0.5f) * 0.9f;
                        // Brightness falls from 1.25 at the centre to 0.7 at distance 1 from it,
                        // and stays 0.7 out in the corners.
                        float lum = 1.25f - 0.55f * Mathf.Clamp01(new Vector2(nx, ny).magnitude);
                        var bg = new Color(baseColor.r * lum, baseColor.g * lum, baseColor.b * lum, alpha);
                        var tool = pixels[yy * w + xx];
                        // the background behind the tool, the "over" formula
                        float oa = tool.a + bg.a * (1f - tool.a);
                        // The result is stored with straight alpha, so the summed premultiplied
                        // colour is divided by the combined alpha. Where both layers are fully
                        // transparent (oa = 0), the pixel stays clear and no division by zero
                        // happens.
                        pixels[yy * w + xx] = oa <= 0f ? new Color(0f, 0f, 0f, 0f) : new Color(
                            (tool.r * tool.a + bg.r * bg.a * (1f - tool.a)) / oa,
                            (tool.g * tool.a + bg.g * bg.a * (1f - tool.a)) / oa,
                            (tool.b * tool.a + bg.b * bg.a * (1f - tool.a)) / oa, oa);
                    }
                }
                read.SetPixels(pixels);
                read.Apply();
                read.name = "MoonassWandIcon";
                // The new sprite covers the whole new texture, is centred and keeps the source's
                // pixels per unit, so it displays at the same size.
                return Sprite.Create(read, new Rect(0, 0, w, h), new Vector2(0.5f, 0.5f), src.pixelsPerUnit);
            }
            catch (System.Exception e)
            {
                ZenvidexPlugin.Log.LogWarning(L.T("Moon Wand: could not make the icon with a background: ", "Лунный жезл: не удалось сделать иконку с фоном: ") + e.Message);
                return null;
            }
            finally { RenderTexture.active = prev; if (tmp != null) { RenderTexture.ReleaseTemporary(tmp); } }
        }

        public static bool IsWand(ItemDrop.ItemData item)
        {
            // && binds tighter than ||, so an item counts as the wand if its drop prefab has the
            // wand's prefab name, or, failing that, if its shared name equals DisplayName.
            return item != null && (item.m_dropPrefab != null && item.m_dropPrefab.name == PrefabName || item.m_shared.m_name == DisplayName);
        }

        public static bool HasWandEquipped(Humanoid h)
        {
            // A null humanoid or a missing inventory counts as not equipped. Otherwise every
            // inventory item is scanned for an equipped wand.
            var inv = h != null ? h.GetInventory() : null;
            if (inv == null) { return false; }
            foreach (var item in inv.GetAllItems())
            {
                if (item.m_equipped && IsWand(item)) { return true; }
            }
            return false;
        }
    }

    // A pool of flat rings on the ground and of straight lines, one LineRenderer
    // each, reused from frame to frame. The material is asset-free, the
    // Sprites/Default shader. SetPositions places a ring (a circle of radius r, or a
    // square with half side r) at the height of the ground, by raycasting onto the terrain.
    internal class RingPool
    {
        /// <summary>
        /// Number of points per ring. A square uses Segments / 4 points per side, so this should
        /// stay divisible by 4.
        /// </summary>
        const int Segments = 48;
        readonly System.Collections.Generic.List<UnityEngine.LineRenderer> _rings = new System.Collections.Generic.List<UnityEngine.LineRenderer>();
        readonly System.Collections.Generic.List<UnityEngine.Vector4> _keys = new System.Collections.Generic.List<UnityEngine.Vector4>(); // the geometry of the last frame
        readonly System.Collections.Generic.List<UnityEngine.LineRenderer> _lines = new System.Collections.Generic.List<UnityEngine.LineRenderer>();
        /// <summary>
        /// How many rings and lines have been handed out since the last Begin. End hides every
        /// pooled renderer past these counts.
        /// </summary>
        int _ringsUsed, _linesUsed;
        UnityEngine.Material _mat;
        /// <summary>
        /// Set once when the shader is missing. After that, every Draw and DrawLine returns at once
        /// and logs nothing more.
        /// </summary>
        bool _failed;
        UnityEngine.Transform _root;
        static int _groundMask;

        /// <summary>
        /// A frame's drawing must go Begin, then any number of Draw and DrawLine calls, then End.
        /// Anything not redrawn in between is hidden by End.
        /// </summary>
        public void Begin() { _ringsUsed = 0; _linesUsed = 0; }
        // a straight line from a to b in world space, coloured from..to
        public void DrawLine(Vector3 a, Vector3 b, Color from, Color to)
        {
            // DrawLine and Draw each create the shared material and root lazily, so either one may
            // be called first.
            if (_failed) { return; }
            if (_mat == null)
            {
                var sh = Shader.Find("Sprites/Default");
                if (sh == null) { _failed = true; ZenvidexPlugin.Log.LogWarning(L.T("Wand: shader Sprites/Default not found, lines and rings are not drawn", "Жезл: шейдер Sprites/Default не найден, линии и круги не рисуются")); return; }
                _mat = new Material(sh);
            }
            if (_root == null)
            {
                var go = new GameObject("MoonassRings");
                UnityEngine.Object.DontDestroyOnLoad(go);
                _root = go.transform;
            _rings.Clear(); _keys.Clear(); _lines.Clear();
            }
            LineRenderer lr;
            // destroyed renderers (e.g. after a scene change) compare equal to null and are replaced
            if (_linesUsed < _lines.Count && _lines[_linesUsed] != null) { lr = _lines[_linesUsed]; }
            else
            {
                var go = new GameObject("line");
                go.transform.SetParent(_root, false);
                lr = go.AddComponent<LineRenderer>(); // the material and the fixed geometry are configured once, DrawLine changes only the points and the colours
                lr.material = _mat; lr.loop = false; lr.useWorldSpace = true; lr.positionCount = 2;
                lr.widthMultiplier = 0.09f;
                lr.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off; lr.receiveShadows = false;
                // A destroyed renderer's slot is overwritten in place, keeping slot indices in
                // step with _linesUsed.
                if (_linesUsed < _lines.Count) { _lines[_linesUsed] = lr; } else { _lines.Add(lr); }
            }
            lr.startColor = from; lr.endColor = to;
            lr.SetPosition(0, a); lr.SetPosition(1, b);
            if (!lr.gameObject.activeSelf) { lr.gameObject.SetActive(true); }
            // The next DrawLine call in this frame takes the next pooled line.
            _linesUsed++;
        }

        /// <summary>
        /// Draws the ring in pool slot _ringsUsed. The colour and width are set on every call, but the
        /// costly ground raycasts in SetPositions run only when the centre, radius or shape has
        /// changed since the last time this slot was drawn.
        /// </summary>
        public void Draw(Vector3 c, float r, Color col, bool square = false)
        {
            if (_failed) { return; }
            if (_mat == null)
            {
                var sh = Shader.Find("Sprites/Default");
                if (sh == null) { _failed = true; ZenvidexPlugin.Log.LogWarning(L.T("Wand: shader Sprites/Default not found, rings on the ground are not drawn", "Жезл: шейдер Sprites/Default не найден, круги на земле не рисуются")); return; }
                _mat = new Material(sh);
            }
            if (_root == null)
            {
                var go = new GameObject("MoonassRings");
                UnityEngine.Object.DontDestroyOnLoad(go);
                _root = go.transform;
            _rings.Clear(); _keys.Clear();
            }
            LineRenderer lr;
            // destroyed renderers (e.g. after a scene change) compare equal to null and are replaced
            if (_ringsUsed < _rings.Count && _rings[_ringsUsed] != null) { lr = _rings[_ringsUsed]; }
            else
            {
                var go = new GameObject("ring");
                go.transform.SetParent(_root, false);
                lr = go.AddComponent<LineRenderer>();
                lr.material = _mat; lr.loop = true; lr.useWorldSpace = true;
                lr.positionCount = Segments;
                lr.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off; lr.receiveShadows = false;
                // A NaN x makes the cached key unequal to any real key, so a new renderer always
                // gets its points computed on first use.
                if (_ringsUsed < _rings.Count) { _rings[_ringsUsed] = lr; _keys[_ringsUsed] = new Vector4(float.NaN, 0, 0, 0); } else { _rings.Add(lr); _keys.Add(new Vector4(float.NaN, 0, 0, 0)); }
            }
            lr.startColor = col; lr.endColor = col;
            // Width is 0.05 + 0.004 per unit of radius, kept within 0.05..0.25. For example, r =
            // 10 gives 0.09 and r = 60 is capped at 0.25.
            lr.widthMultiplier = Mathf.Clamp(0.05f + r * 0.004f, 0.05f, 0.25f); // scale with size
            // The sign of w tells a square from a circle of the same radius, so changing only the
            // shape still forces a redraw.
            var key = new Vector4(c.x, c.y, c.z, square ? -r : r);
            // Slots are reused in call order, so the cache helps only when the caller draws the
            // same rings in the same order each frame.
            if (_keys[_ringsUsed] != key) { SetPositions(lr, c, r, square); _keys[_ringsUsed] = key; }
            if (!lr.gameObject.activeSelf) { lr.gameObject.SetActive(true); }
            _ringsUsed++;
        }

        /// <summary>
        /// Renderers beyond this frame's counts are hidden rather than destroyed, so the next frame
        /// can reuse them.
        /// </summary>
        public void End()
        {
            for (int i = _linesUsed; i < _lines.Count; i++)
            {
                if (_lines[i] != null && _lines[i].gameObject.activeSelf) { _lines[i].gameObject.SetActive(false); }
            }
            EndRings();
        }

        void EndRings()
        {
            for (int i = _ringsUsed; i < _rings.Count; i++)
            {
                if (_rings[i] != null && _rings[i].gameObject.activeSelf) { _rings[i].gameObject.SetActive(false); }
            }
        }

        static void SetPositions(LineRenderer lr, Vector3 c, float r, bool square)
        {
            // The terrain layer mask is looked up once and cached in a static field that all pools
            // share.
            if (_groundMask == 0) { _groundMask = LayerMask.GetMask("terrain"); }
            // With 48 segments, each side of a square gets 12 points. Point i lies on side i / 12,
            // so points 0–11 form side 0, points 12–23 side 1, and so on.
            int perSide = Segments / 4;
            for (int i = 0; i < Segments; i++)
            {
                Vector3 p;
                if (square)
                {
                    int side = i / perSide;
                    // t runs from -1 up to 10/12: index 0 gives -1 and index 11 gives 0.833. The
                    // next side's first point supplies the corner, and the looping renderer closes
                    // the last side.
                    float t = (i % perSide) / (float)perSide * 2f - 1f;
                    float dx, dz;
                    switch (side)
                    {
                        case 0: dx = t * r; dz = -r; break;
                        case 1: dx = r; dz = t * r; break;
                        case 2: dx = -t * r; dz = r; break;
                        default: dx = -r; dz = -t * r; break;
                    }
                    p = c + new Vector3(dx, 0f, dz);
                }
                else
                {
                    // Points are spaced 7.5 degrees apart (360 / 48) around the centre in the XZ
                    // plane.
                    float a = i * Mathf.PI * 2f / Segments;
                    p = c + new Vector3(Mathf.Cos(a) * r, 0f, Mathf.Sin(a) * r);
                }
                // on the real ground under the point, not at the worker's height
                float y = c.y;
                // The ray starts 20 units above the centre's height and travels 40 units down, so
                // it finds terrain within 20 units either way. Taking the max with c.y keeps the
                // ring from dropping below the centre. With no hit, the centre's height is used.
                if (Physics.Raycast(new Vector3(p.x, c.y + 20f, p.z), Vector3.down, out var hit, 40f, _groundMask))
                    y = Mathf.Max(y, hit.point.y);
                // The 0.2 lift keeps the line above the ground so it is not hidden by it.
                p.y = y + 0.2f;
                lr.SetPosition(i, p);
            }
        }
    }

    // While the local player has the wand equipped, Humanoid.StartAttack does nothing.
    [HarmonyLib.HarmonyPatch(typeof(Humanoid), "StartAttack")]
    internal static class WandNoAttackPatch
    {
        static bool Prefix(Humanoid __instance, ref bool __result)
        {
            // Other characters, and the local player without the wand, run the original method as
            // usual.
            if (__instance != Player.m_localPlayer || !MoonassWand.HasWandEquipped(__instance)) { return true; }
            // Returning false skips the original, and StartAttack then reports false, meaning no
            // attack began.
            __result = false;
            return false;
        }
    }

    // Adds the wand's name to the local player's known recipes after every
    // refresh of the list, so the wand shows up among the craftable items.
    [HarmonyLib.HarmonyPatch(typeof(Player), "UpdateKnownRecipesList")]
    internal static class WandRecipeKnownPatch
    {
        static void Postfix(Player __instance)
        {
            if (__instance != Player.m_localPlayer) { return; }
            // m_knownRecipes is read through Harmony's Traverse. The wand is added by the same
            // name set in cfg.Name, which lists it as known without the usual discovery.
            var known = HarmonyLib.Traverse.Create(__instance).Field("m_knownRecipes").GetValue<System.Collections.Generic.HashSet<string>>();
            if (known != null && !known.Contains(MoonassWand.DisplayName)) { known.Add(MoonassWand.DisplayName); }
        }
    }

    // Hovering the mouse over a zone cell's mode dropdown: HoveredCode holds the
    // Ref.Code of the cell under the cursor.
    internal class RadiusHover : UnityEngine.MonoBehaviour, UnityEngine.EventSystems.IPointerEnterHandler, UnityEngine.EventSystems.IPointerExitHandler
    {
        public int CellCode;
        public static int HoveredCode = -1; // the cell under the cursor, -1 = none
        public void OnPointerEnter(UnityEngine.EventSystems.PointerEventData e) { HoveredCode = CellCode; }
        /// <summary>
        /// The pointer can enter the next dropdown before leaving the previous one. Resetting only
        /// when HoveredCode still holds this cell's code keeps the newer cell's value.
        /// </summary>
        public void OnPointerExit(UnityEngine.EventSystems.PointerEventData e) { if (HoveredCode == CellCode) { HoveredCode = -1; } }
    }

    // Put on a dropdown: receives the index of the entry that was right-clicked.
    internal class DropdownRightClick : UnityEngine.MonoBehaviour
    {
        public System.Action<int> OnRight;
    }

    // A right click on a dropdown entry or a button. Direct is called if it is set,
    // otherwise the dropdown is hidden and the parent DropdownRightClick gets the
    // entry index. Busy is true while the pointer is over such an item and for two
    // frames after a right click.
    internal class RightClickItem : UnityEngine.MonoBehaviour, UnityEngine.EventSystems.IPointerClickHandler, UnityEngine.EventSystems.IPointerEnterHandler, UnityEngine.EventSystems.IPointerExitHandler
    {
        public static int Over;
        public static int LastFrame = -10;
        /// <summary>
        /// Busy covers the click frame and the two frames after it (frameCount - LastFrame of 0, 1
        /// or 2). Starting LastFrame at -10 keeps Busy false at startup.
        /// </summary>
        public static bool Busy { get { return Over > 0 || UnityEngine.Time.frameCount - LastFrame <= 2; } }
        public System.Action Direct;
        bool _in;

        public void OnPointerClick(UnityEngine.EventSystems.PointerEventData e)
        {
            if (e.button != UnityEngine.EventSystems.PointerEventData.InputButton.Right) { return; }
            // The frame is recorded before dispatch, so Busy is true even if the handler below
            // does nothing.
            LastFrame = UnityEngine.Time.frameCount;
            if (Direct != null) { Direct(); return; }
            var rightClick = GetComponentInParent<DropdownRightClick>();
            if (rightClick == null || rightClick.OnRight == null) { return; }
            // The index is read before Hide, which takes the dropdown's item list down.
            int i = EntryIndex();
            var dropdown = GetComponentInParent<UnityEngine.UI.Dropdown>();
            if (dropdown != null) { dropdown.Hide(); }
            rightClick.OnRight(i);
        }

        int EntryIndex()
        {
            string n = gameObject.name;
            if (n.StartsWith("Item "))
            {
                int colon = n.IndexOf(':'), index;
                // The name format "Item N: text" is what Unity's Dropdown gives its entries. For
                // "Item 3: Oak", the colon sits at 6, so "3" is parsed and the result is 3.
                // Without a colon, as in "Item 7", everything after the prefix is parsed.
                if (int.TryParse((colon > 5 ? n.Substring(5, colon - 5) : n.Substring(5)).Trim(), out index)) { return index; }
            }
            // If the name does not parse, the sibling position minus one is used, skipping the
            // first child.
            return transform.GetSiblingIndex() - 1;
        }

        /// <summary>
        /// _in stops a repeated enter from counting twice, so Over counts distinct items under the
        /// pointer.
        /// </summary>
        public void OnPointerEnter(UnityEngine.EventSystems.PointerEventData e) { if (_in) { return; } _in = true; Over++; }
        public void OnPointerExit(UnityEngine.EventSystems.PointerEventData e) { Leave(); }
        void OnDisable() { Leave(); }
        void OnDestroy() { Leave(); }
        /// <summary>
        /// Disable and destroy also call Leave, so an item that vanishes under the pointer does not
        /// leave Over stuck above zero. The Max(0, …) keeps the count from going negative.
        /// </summary>
        void Leave() { if (!_in) { return; } _in = false; Over = UnityEngine.Mathf.Max(0, Over - 1); }
    }

    [HarmonyLib.HarmonyPatch(typeof(GameCamera), "UpdateCamera")]
    internal static class WandWheelCameraPatch
    {
        static readonly System.Reflection.FieldInfo ZoomSens = HarmonyLib.AccessTools.Field(typeof(GameCamera), "m_zoomSens");
        static void Prefix(GameCamera __instance, out float __state)
        {
            // -1 means "not changed", and the Postfix then leaves the field alone.
            __state = -1f;
            if (!WandController.WheelBusy || ZoomSens == null) { return; }
            __state = (float)ZoomSens.GetValue(__instance);
            ZoomSens.SetValue(__instance, 0f); // no camera zoom while the wheel is in use
        }
        static void Postfix(GameCamera __instance, float __state)
        {
            // The saved sensitivity is restored after every changed frame, so the zero only ever
            // holds during UpdateCamera.
            if (__state >= 0f && ZoomSens != null) { ZoomSens.SetValue(__instance, __state); }
        }
    }
}
