/*
 * Registers a tool item cloned from a prefab named in the config, strips its build, damage and
 * equip data, and gives it a new icon with a coloured glow blended behind the drawing. RingPool
 * keeps pooled LineRenderers for straight lines and ground-following rings; each pass needs the
 * call order Begin, then any DrawLine and Draw calls, then End. Harmony patches make the wand's
 * recipe known to the local player and block the local player's attacks while a wand is equipped.
 * Another patch turns camera zoom off for an update while WandController.WheelBusy is set.
 * RadiusHover writes the hovered element's Index into one static Code shared by every instance.
 */
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Extensions;
using Jotunn.Managers;
using Jotunn.Utils;
using System.Collections.Generic;
using System.Reflection;
using UnityEngine;
using HarmonyLib;
using Object = UnityEngine.Object;

namespace Zenvidex
{
    // Item for commanding the workers. The model is cloned from a prefab set in the config;
    // a tool with no attack, crafted at the workbench.
    internal static class MoonassWand
    {
        /// <summary>
        /// IsWand compares the drop prefab's name against this value, so changing it changes how an
        /// equipped wand is recognised.
        /// </summary>
        public const string PrefabName = "MoonassWand";

        public static void Register()
        {
            // DisplayName is set first because the item name, IsWand's fallback match and the
            // known-recipe patch all compare against it.
            DisplayName = L.T("Moon Wand", "Лунный жезл");
            var config = new ItemConfig
            {
                Name = DisplayName,
                Description = L.T(
                    "Controls Zenvidex and Karlans. LMB on a worker opens the task chain window. Shift+LMB resets the chain. MMB on a worker makes it follow you. RMB opens the menu (houses).",
                    "Управляет Лунопопиками и Карланами. ЛКМ на работнике — окно цепочки задач. Shift+ЛКМ — сбросить цепочку. СКМ на работнике — следовать за вами. ПКМ — меню (дома)."),
                CraftingStation = "piece_workbench"
            };
            // The amount per level is 0, so upgrades add no cost, and the last argument sets
            // Jotunn's recover flag.
            config.AddRequirement(new RequirementConfig("Wood", 5, 0, true));
            config.AddRequirement(new RequirementConfig("Resin", 2, 0, true));
            config.AddRequirement(new RequirementConfig("Thistle", 1, 0, true));

            // Model prefab from the config; falls back to the hammer if it is empty or missing.
            string model = ZenvidexPlugin.WandModel.Value.Trim();
            // The empty check short-circuits, so GetPrefab is never asked for an empty name; a
            // config value of "  " trims to "" and goes straight to the hammer.
            if (model == "" || PrefabManager.Instance.GetPrefab(model) == null)
            {
                ZenvidexPlugin.Log.LogWarning(L.F("Moon Wand: prefab \"{0}\" not found, using the hammer", "Лунный жезл: префаб «{0}» не найден, беру молот", model));
                model = "Hammer";
            }
            var item = new CustomItem(PrefabName, model, config);
            // If cloning fails, Register returns before AddItem, so no item is registered.
            if (item.ItemDrop == null)
            {
                ZenvidexPlugin.Log.LogError(L.F("Moon Wand: could not clone {0}", "Лунный жезл: не удалось клонировать {0}", model));
                return;
            }

            // Strip the clone: no build pieces, no damage, no movement penalty, no equip effect.
            var shared = item.ItemDrop.m_itemData.m_shared;
            // Clearing the piece table stops the clone, for example the hammer, from carrying its
            // build pieces.
            shared.m_buildPieces = null;
            shared.m_damages = new HitData.DamageTypes();
            shared.m_movementModifier = 0f;
            shared.m_equipStatusEffect = null;

            // Coloured glow behind the first icon.
            if (!GUIManager.IsHeadless() && shared.m_icons != null && shared.m_icons.Length > 0)
            {
                // Only the first icon is replaced, and the original icons stay when
                // IconWithBackground returns null; the headless check skips texture work when
                // there is no graphics device.
                var bg = IconWithBackground(shared.m_icons[0], ZenvidexPlugin.ParseVec(ZenvidexPlugin.WandIconColor.Value));
                if (bg != null)
                    shared.m_icons = new Sprite[1] { bg };
            }

            ItemManager.Instance.AddItem(item);
            ZenvidexPlugin.Log.LogInfo(L.F("Item MoonassWand ({0}) created, model: {1}", "Предмет MoonassWand ({0}) создан, модель: {1}", DisplayName, model));
        }

        // The sprite's texture may be a whole atlas; we copy the sprite's rect into a readable texture,
        // blend a glow of the given colour behind the drawing, and build a new Sprite from it.
        private static Sprite IconWithBackground(Sprite src, Vector3 rgb)
        {
            // A null result tells the caller to keep the original icon.
            if (src == null || src.texture == null) return null;
            RenderTexture rt = null;
            // The previous render target is saved so that finally can restore it even when an
            // exception is thrown partway through.
            RenderTexture prev = RenderTexture.active;
            try
            {
                var tex = src.texture;
                var r = src.textureRect;
                int w = Mathf.RoundToInt(r.width), h = Mathf.RoundToInt(r.height);
                if (w <= 0 || h <= 0) return null;
                // The whole texture is blitted because the sprite may sit inside an atlas whose
                // texture is not readable. For example, a 64x64 sprite at (128,0) in a 512x512
                // atlas gives a 512x512 rt, and ReadPixels copies just that 64x64 block to the
                // copy's origin.
                rt = RenderTexture.GetTemporary(tex.width, tex.height, 0, RenderTextureFormat.ARGB32, RenderTextureReadWrite.sRGB);
                Graphics.Blit(tex, rt);
                RenderTexture.active = rt;
                var copy = new Texture2D(w, h, TextureFormat.RGBA32, false);
                copy.ReadPixels(new Rect(r.x, r.y, w, h), 0, 0);
                copy.Apply();
                RenderTexture.active = prev;

                // Rounded-square glow behind the drawing, brighter toward the centre.
                var pix = copy.GetPixels();
                var glowC = new Color(Mathf.Clamp01(rgb.x), Mathf.Clamp01(rgb.y), Mathf.Clamp01(rgb.z), 1f);
                for (int y = 0; y < h; y++)
                for (int x = 0; x < w; x++)
                {
                    // Pixel centres map to -1..1: with w=64, x=0 gives about -0.984 and x=63 gives
                    // about 0.984.
                    float u = (x + 0.5f) / w * 2f - 1f;
                    float v = (y + 0.5f) / h * 2f - 1f;
                    // This computes a signed distance to a rounded square with half-size 0.66 and
                    // corner radius 0.28, which reaches 0.94 along the axes; at the centre it is
                    // -0.94, and it is positive outside the shape.
                    float ax = Mathf.Abs(u) - 0.66f, ay = Mathf.Abs(v) - 0.66f;
                    float outside = new Vector2(Mathf.Max(ax, 0f), Mathf.Max(ay, 0f)).magnitude + Mathf.Min(Mathf.Max(ax, ay), 0f) - 0.28f;
                    // Multiplying by w*0.5 turns -1..1 units into pixels, so alpha ramps over
                    // about one pixel at the border. At the centre with w=64, 0.5+30.08 clamps to
                    // 1, giving an alpha of 0.9.
                    float edge = Mathf.Clamp01(0.5f - outside * w * 0.5f) * 0.9f; // opaque inside, soft at the border
                    // Brightness runs from 1.25 at the centre to 0.7 at distance 1 and beyond, in
                    // the corners.
                    float falloff = 1.25f - 0.55f * Mathf.Clamp01(new Vector2(u, v).magnitude);
                    Color glow = new Color(glowC.r * falloff, glowC.g * falloff, glowC.b * falloff, edge);
                    var bg = pix[y * w + x];
                    // The icon pixel is composited over the glow. With bg.a=0.5 and glow.a=0.9, oa
                    // is 0.95, and each colour is an alpha-weighted sum divided by oa so the
                    // result stays non-premultiplied; oa of 0 is handled apart so nothing is
                    // divided by zero.
                    float oa = bg.a + glow.a * (1f - bg.a);
                    pix[y * w + x] = oa <= 0f ? new Color(0, 0, 0, 0)
                        : new Color((bg.r * bg.a + glow.r * glow.a * (1f - bg.a)) / oa,
                                    (bg.g * bg.a + glow.g * glow.a * (1f - bg.a)) / oa,
                                    (bg.b * bg.a + glow.b * glow.a * (1f - bg.a)) / oa, oa);
                }
                copy.SetPixels(pix);
                copy.Apply();
                copy.name = "MoonassWandIcon";
                // The new sprite covers the whole copied texture, with a centred pivot and the
                // source's pixelsPerUnit.
                return Sprite.Create(copy, new Rect(0, 0, w, h), new Vector2(0.5f, 0.5f), src.pixelsPerUnit);
            }
            catch (System.Exception e)
            {
                ZenvidexPlugin.Log.LogWarning(L.T("Moon Wand: could not make the icon with a background: ", "Лунный жезл: не удалось сделать иконку с фоном: ") + e.Message);
                return null;
            }
            finally
            {
                RenderTexture.active = prev;
                // This runs on every path, including the early return for a zero-size rect, where
                // rt is still null.
                if (rt != null) RenderTexture.ReleaseTemporary(rt);
            }
        }

        /// <summary>
        /// The display-name check also matches item data whose m_dropPrefab is null.
        /// </summary>
        public static bool IsWand(ItemDrop.ItemData i)
            => i != null && ((i.m_dropPrefab != null && i.m_dropPrefab.name == PrefabName) || i.m_shared.m_name == DisplayName);

        public static bool HasWandEquipped(Humanoid h)
        {
            // A null humanoid or inventory counts as having no wand.
            var inv = h != null ? h.GetInventory() : null;
            if (inv == null) return false;
            foreach (var it in inv.GetAllItems())
                if (it.m_equipped && IsWand(it)) return true;
            return false;
        }

        /// <summary>
        /// This starts at the default and Register replaces it; only this class can change it.
        /// </summary>
        public static string DisplayName { get; private set; } = "Moon Wand";
    }

    // Pool of LineRenderers: straight coloured lines and rings on the ground.
    // Begin resets the counters, End hides whatever was not drawn since Begin.
    // Ring positions are cached by centre and radius so they aren't rebuilt every frame.
    internal class RingPool
    {
        /// <summary>
        /// _rings and _keys are parallel lists: _keys[i] holds the centre and radius last written
        /// into _rings[i].
        /// </summary>
        private readonly List<LineRenderer> _rings = new List<LineRenderer>();
        private readonly List<Vector4> _keys = new List<Vector4>(); // centre x,y,z + radius
        /// <summary>
        /// This sets both the point count and the angle step of 7.5 degrees.
        /// </summary>
        private const int Segments = 48;
        /// <summary>
        /// _used and _linesUsed count the ring and line slots taken since Begin; End hides the
        /// slots past them.
        /// </summary>
        private int _used;
        private readonly List<LineRenderer> _lines = new List<LineRenderer>();
        private Material _mat;
        /// <summary>
        /// This latches when the shader is missing, so later calls return at once and the warning
        /// is not repeated.
        /// </summary>
        private bool _failed;
        private Transform _root;
        /// <summary>
        /// The mask is static and computed lazily, with 0 meaning not yet looked up.
        /// </summary>
        private static int _groundMask;
        private int _linesUsed;

        /// <summary>
        /// Without Begin the counters keep growing, and each call creates a new LineRenderer
        /// instead of reusing one.
        /// </summary>
        public void Begin() { _used = 0; _linesUsed = 0; }

        public void DrawLine(Vector3 a, Vector3 b, Color from, Color to)
        {
            if (_failed)
            {
                return;
            }
            if (_mat == null)
            {
                Shader sh = Shader.Find("Sprites/Default");
                if (sh == null)
                {
                    _failed = true;
                    ZenvidexPlugin.Log.LogWarning(L.T("Wand: shader Sprites/Default not found, lines and rings are not drawn", "Жезл: шейдер Sprites/Default не найден, линии и круги не рисуются"));
                    return;
                }
                _mat = new Material(sh);
            }
            if (_root == null)
            {
                // The holder survives scene loads, but if it is destroyed, Unity's == makes _root
                // null; the pooled renderers were its children, so the lists are cleared.
                GameObject holder = new GameObject("MoonassRings"); Object.DontDestroyOnLoad(holder); _root = holder.transform;
                _rings.Clear(); _keys.Clear();
                _lines.Clear();
            }
            LineRenderer lr;
            // A null entry means its object was destroyed; the slot is refilled in place so the
            // indexes stay aligned.
            if (_linesUsed < _lines.Count && _lines[_linesUsed] != null)
            {
                lr = _lines[_linesUsed];
            }
            else
            {
                GameObject go = new GameObject("line");
                go.transform.SetParent(_root, false);
                lr = go.AddComponent<LineRenderer>();
                lr.material = _mat;
                lr.loop = false;
                lr.useWorldSpace = true;
                lr.positionCount = 2;
                lr.widthMultiplier = 0.09f;
                lr.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
                lr.receiveShadows = false;
                if (_linesUsed < _lines.Count)
                {
                    _lines[_linesUsed] = lr;
                }
                else
                {
                    _lines.Add(lr);
                }
            }
            lr.startColor = from;
            lr.endColor = to;
            lr.SetPosition(0, a);
            lr.SetPosition(1, b);
            if (!lr.gameObject.activeSelf)
            {
                lr.gameObject.SetActive(true);
            }
            _linesUsed++;
        }
        public void Draw(Vector3 c, float r, Color col)
        {
            if (_failed)
            {
                return;
            }
            if (_mat == null)
            {
                Shader sh = Shader.Find("Sprites/Default");
                if (sh == null)
                {
                    _failed = true;
                    ZenvidexPlugin.Log.LogWarning(L.T("Wand: shader Sprites/Default not found, rings on the ground are not drawn", "Жезл: шейдер Sprites/Default не найден, круги на земле не рисуются"));
                    return;
                }
                _mat = new Material(sh);
            }
            if (_root == null)
            {
                GameObject holder = new GameObject("MoonassRings"); Object.DontDestroyOnLoad(holder); _root = holder.transform;
                _rings.Clear(); _keys.Clear();
            }
            LineRenderer lr;
            if (_used < _rings.Count && _rings[_used] != null)
            {
                lr = _rings[_used];
            }
            else
            {
                GameObject go = new GameObject("ring");
                go.transform.SetParent(_root, false);
                lr = go.AddComponent<LineRenderer>();
                lr.material = _mat;
                lr.loop = true;
                lr.useWorldSpace = true;
                lr.positionCount = Segments;
                lr.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
                lr.receiveShadows = false;
                // A NaN x makes the key differ from any real key, so the first Draw in a new slot
                // always computes positions.
                if (_used < _rings.Count) { _rings[_used] = lr; _keys[_used] = new Vector4(float.NaN, 0, 0, 0); }
                else { _rings.Add(lr); _keys.Add(new Vector4(float.NaN, 0, 0, 0)); }
            }
            lr.startColor = col; lr.endColor = col;
            // Width grows with the radius: r=10 gives 0.09, and width is capped at 0.25 from r=50
            // upward.
            lr.widthMultiplier = Mathf.Clamp(0.05f + r * 0.004f, 0.05f, 0.25f);
            Vector4 key = new Vector4(c.x, c.y, c.z, r);
            // Positions, and their raycasts, are rebuilt only when this slot's centre or radius
            // changed, so drawing rings in a different order makes the slots recompute.
            if (_keys[_used] != key) { SetPositions(lr, c, r); _keys[_used] = key; }
            if (!lr.gameObject.activeSelf) lr.gameObject.SetActive(true);
            _used++;
        }
        // Hides the lines and rings not used since Begin.
        public void End()
        {
            // Hidden renderers stay in the pool for reuse by later passes.
            for (int i = _linesUsed; i < _lines.Count; i++)
            {
                if (_lines[i] != null && _lines[i].gameObject.activeSelf) _lines[i].gameObject.SetActive(false);
            }
            EndRings();
        }

        private void EndRings()
        {
            for (int i = _used; i < _rings.Count; i++) if (_rings[i] != null && _rings[i].gameObject.activeSelf) _rings[i].gameObject.SetActive(false);
        }

        // Ring along the ground: each point is raised to the terrain under it, never below the centre's height.
        private static void SetPositions(LineRenderer lr, Vector3 c, float r)
        {
            // If no "terrain" layer exists, GetMask returns 0 and the lookup repeats on the next
            // call.
            if (_groundMask == 0) _groundMask = LayerMask.GetMask(new[] { "terrain" });
            for (int i = 0; i < Segments; i++)
            {
                // For example, i=12 gives π/2, which places the point at c + (0, 0, r).
                float ang = i * Mathf.PI * 2f / Segments;
                Vector3 p = c + new Vector3(Mathf.Cos(ang) * r, 0f, Mathf.Sin(ang) * r);
                float gy = c.y;
                // The ray starts 20 above the centre's height and runs 40 down, so it finds ground
                // within 20 of c.y; with no hit, the point stays at c.y.
                if (Physics.Raycast(new Vector3(p.x, c.y + 20f, p.z), Vector3.down, out RaycastHit h, 40f, _groundMask))
                    gy = Mathf.Max(gy, h.point.y);
                p.y = gy + 0.2f;
                lr.SetPosition(i, p);
            }
        }
    }

    [HarmonyPatch(typeof(Player), "UpdateKnownRecipesList")]
    internal static class WandRecipeKnownPatch
    {
        // The wand's recipe is always known to the local player.
        private static void Postfix(Player __instance)
        {
            // Only the local player is changed; the private m_knownRecipes set is read after the
            // original method has rebuilt it.
            if (__instance != Player.m_localPlayer) return;
            var known = Traverse.Create(__instance).Field("m_knownRecipes").GetValue<HashSet<string>>();
            if (known != null && !known.Contains(MoonassWand.DisplayName)) known.Add(MoonassWand.DisplayName);
        }
    }

    [HarmonyPatch(typeof(Humanoid), "StartAttack")]
    internal static class WandNoAttackPatch
    {
        // The local player never attacks while the wand is equipped.
        private static bool Prefix(Humanoid __instance, ref bool __result)
        {
            // For other humanoids, or without a wand, returning true lets the original StartAttack
            // run; otherwise it is skipped and reports false.
            if (__instance != Player.m_localPlayer || !MoonassWand.HasWandEquipped(__instance)) return true;
            __result = false;
            return false;
        }
    }

    // Stores the Index of the element under the pointer in Code; -1 when none.
    internal class RadiusHover : MonoBehaviour, UnityEngine.EventSystems.IPointerEnterHandler, UnityEngine.EventSystems.IPointerExitHandler
    {
        public int Index;
        public static int Code = -1;
        /// <summary>
        /// Entering B before leaving A leaves Code at B, because exit clears Code only while it
        /// still holds this Index.
        /// </summary>
        public void OnPointerEnter(UnityEngine.EventSystems.PointerEventData e) { Code = Index; }
        public void OnPointerExit(UnityEngine.EventSystems.PointerEventData e) { if (Code == Index) Code = -1; }
    }

    // While the wand's wheel is busy, camera zoom is switched off for the update.
    [HarmonyPatch(typeof(GameCamera), "UpdateCamera")]
    internal static class WandWheelCameraPatch
    {
        /// <summary>
        /// The field is looked up once; if it is missing, both patch methods do nothing.
        /// </summary>
        private static readonly FieldInfo ZoomSens = AccessTools.Field(typeof(GameCamera), "m_zoomSens");
        private static void Prefix(GameCamera __instance, out float __state)
        {
            // -1 means nothing was changed, so Postfix restores only a value that Prefix saved,
            // which relies on zoom sensitivity not being negative.
            __state = -1f;
            if (!WandController.WheelBusy || ZoomSens == null) return;
            __state = (float)ZoomSens.GetValue(__instance);
            ZoomSens.SetValue(__instance, 0f);
        }
        private static void Postfix(GameCamera __instance, float __state)
        {
            if (__state >= 0f && ZoomSens != null) ZoomSens.SetValue(__instance, __state);
        }
    }
}
