using System;
using System.Collections.Generic;
using UnityEngine;

namespace Zenvidex
{
    /// <summary>
    /// The item is shown as it is held: the "attach" mesh from the item prefab is taken.
    /// Its pivot is set at the handle by the item maker, so it lands in the hand. If there is no ready
    /// "attach", the meshes of the LOD0 object are gathered into a model. The model is then scaled by the
    /// grip settings and, where needed, shrunk to the maximum held size.
    /// </summary>
    internal static class HandVisual
    {
        /// <summary>
        /// Grows by one key per distinct (kind, prefab) pair and is never cleared.
        /// </summary>
        private static readonly HashSet<string> _logged = new HashSet<string>();

        // Messages about sizes and the model source nag once per (prefab, action).
        private static bool FirstLog(string kind, string prefabName)
        {
            // Because of short-circuiting, nothing is recorded while Verbose is off, so turning it
            // on later still logs each first message.
            return ZenvidexPlugin.Verbose.Value && _logged.Add(kind + ":" + prefabName);
        }

        /// <summary>
        /// Builds the item's model in the hand. Scale order: first the grip composition (size and grip),
        /// then — if the model needs fitting and there is no per-item grip — the model is additionally fit
        /// to MaxHeldSize. The glow config (if any) adds a light, which sits in the hand with the item.
        /// </summary>
        public static GameObject Attach(string prefabName, Transform hand, float bodyScale = 1f)
        {
            if (hand == null || string.IsNullOrEmpty(prefabName) || ZNetScene.instance == null)
            {
                return null;
            }

            GameObject prefab = ZNetScene.instance.GetPrefab(prefabName);
            if (prefab == null)
            {
                return null;
            }

            Transform attach = prefab.transform.Find("attach");

            // Renderers of the lower LODs are collected here so that they are skipped when meshes are copied.
            HashSet<Renderer> skip = new HashSet<Renderer>();
            foreach (LODGroup group in prefab.GetComponentsInChildren<LODGroup>(true))
            {
                LOD[] lods = group.GetLODs();
                // Starts at 1 so LOD0 renderers are still copied. Lower LODs would draw as
                // overlapping duplicates of the same model.
                for (int i = 1; i < lods.Length; i++)
                {
                    foreach (Renderer renderer in lods[i].renderers)
                    {
                        if (renderer != null)
                        {
                            skip.Add(renderer);
                        }
                    }
                }
            }

            // The hand's layer is reused so the item is rendered and culled like the hand.
            int layer = hand.gameObject.layer;
            // Composition: model → grip → hand. The grip offset and rotation are from items.cfg
            // (default — from the config), and everything is multiplied by the size.
            ZenvidexPlugin.Grip grip = ZenvidexPlugin.GetGrip(prefabName);
            // It is the owner's body scale that drives the size; beyond that — only the held-size control.
            float bs = Mathf.Max(0.05f, bodyScale);
            // The 0.05 floor keeps the scale positive and keeps the divisions by size and bs away
            // from zero.
            float size = Mathf.Max(0.05f, grip.Scale) * bs;

            GameObject held = new GameObject("MoonassHeld_" + prefabName) {layer = layer};
            held.transform.SetParent(hand, false);
            // Compensate for the hand's scale so that the composition gives an absolute size.
            Vector3 handScale = hand.lossyScale;
            // The hand's lossy scale is divided out so held ends up with an absolute scale of
            // size. Example: hand lossyScale 0.01 and size 1.2 give localScale 120. The signed
            // value is used, so a mirrored hand stays mirrored. Axes near zero fall back to 1 to
            // avoid dividing by zero.
            held.transform.localScale = new Vector3(
                size / (Mathf.Abs(handScale.x) > 0.0001f ? handScale.x : 1f),
                size / (Mathf.Abs(handScale.y) > 0.0001f ? handScale.y : 1f),
                size / (Mathf.Abs(handScale.z) > 0.0001f ? handScale.z : 1f));

            GameObject aligned = new GameObject("grip") {layer = layer};
            aligned.transform.SetParent(held.transform, false);
            // The offset is divided by 'size' because 'grip' itself is scaled by 'size'.
            aligned.transform.localPosition = grip.Offset * bs / size;
            aligned.transform.localRotation = Quaternion.Euler(grip.Rotation);

            int count = 0;
            bool fromGround = false;
            if (attach != null)
            {
                count = CopyAttach(attach, aligned.transform, prefabName);
            }

            // Fallback when there is no attach, its copy failed, or the copy has no renderers.
            if (count == 0)
            {
                CopyMeshes(prefab.transform, aligned.transform, true, skip, layer, ref count);
                fromGround = true;
            }

            if (count == 0)
            {
                // Destroy takes effect at the end of the frame. Returning null tells the caller
                // there is nothing to show.
                UnityEngine.Object.Destroy(held);
                ZenvidexPlugin.Log.LogWarning(L.F(
                    "[hands] {0} has no model for the hand",
                    "[hands] У {0} нет модели для руки", prefabName));
                return null;
            }

            // With an explicit per-item grip the model is drawn as-is. A model lying on the ground is a whole
            // world scene — it always needs fitting; small pickups (materials, food, trophies, ammo) are fit
            // to MaxHeldSize as well. Weapons and tools keep their attach size.
            bool fitModel = fromGround || IsSmallItem(prefab);
            if (FirstLog("model", prefabName))
            {
                ZenvidexPlugin.Log.LogInfo(L.F(
                    "[hands] {0}: model from {1}, shrunk to Max held size: {2}",
                    "[hands] {0}: модель из {1}, уменьшение до Max held size: {2}",
                    prefabName,
                    fromGround ? L.T("the item on the ground", "предмета на земле") : "attach",
                    fitModel && !ZenvidexPlugin.HasItemGrip(prefabName) ? L.T("yes", "да") : L.T("no", "нет")));
            }

            if (fitModel && !ZenvidexPlugin.HasItemGrip(prefabName))
            {
                // The maximum grows with the owner's body scale, in step with the grip
                // composition.
                FitSize(aligned.transform, ZenvidexPlugin.MaxHeldSize.Value * bs, prefabName);
            }

            // A glow (if the config has one) is a point light in the item, on top of the 1st-person light.
            ZenvidexPlugin.Glow glow;
            if (ZenvidexPlugin.TryGetGlow(prefabName, out glow))
            {
                AddGlow(aligned.transform, layer, glow);
            }

            return held;
        }

        /// <summary>A small pickup — a material, consumable, trophy, misc item or ammo; items without data count too.</summary>
        private static bool IsSmallItem(GameObject prefab)
        {
            ItemDrop drop = prefab.GetComponent<ItemDrop>();
            // Prefabs without item data are treated as small and get fitted.
            if (drop == null || drop.m_itemData == null || drop.m_itemData.m_shared == null)
            {
                return true;
            }

            ItemDrop.ItemData.ItemType type = drop.m_itemData.m_shared.m_itemType;
            return type == ItemDrop.ItemData.ItemType.Material
                || type == ItemDrop.ItemData.ItemType.Consumable
                || type == ItemDrop.ItemData.ItemType.Trophy
                || type == ItemDrop.ItemData.ItemType.Misc
                || type == ItemDrop.ItemData.ItemType.Ammo;
        }

        /// <summary>
        /// Adds a point light to the held item. The light is separate (its own object with a flicker script),
        /// so it works on the copied attach and on the copied ground model alike. No shadows — holding the
        /// light must not make the torso cast a shadow.
        /// </summary>
        private static void AddGlow(Transform parent, int layer, ZenvidexPlugin.Glow g)
        {
            GameObject go = new GameObject("MoonassGlow") {layer = layer};
            go.transform.SetParent(parent, false);
            Light l = go.AddComponent<Light>();
            l.type = LightType.Point;
            l.color = new Color(g.Color.x, g.Color.y, g.Color.z);
            // The range is at least 0.5 and the intensity is never negative.
            l.range = Mathf.Max(0.5f, g.Range);
            l.intensity = Mathf.Max(0f, g.Intensity);
            l.shadows = LightShadows.None;
            // Init reads the intensity as its base, so it must run after the intensity is set.
            go.AddComponent<GlowFlicker>().Init(l);
        }

        /// <summary>
        /// Copies the attach object itself (ItemStand-style attaches keep the mesh one level down:
        /// attach → LODGroup → weapon, so merging meshes by Find would drop it). Colliders and rigidbodies
        /// of the copy are removed, and the 'equiped' objects — the effects of the item drawn in hand —
        /// are enabled: in Valheim they are turned on when equipping the item.
        /// </summary>
        private static int CopyAttach(Transform attach, Transform parent, string prefabName)
        {
            GameObject copy;
            try
            {
                copy = UnityEngine.Object.Instantiate(attach.gameObject, parent, false);
            }
            catch (Exception e)
            {
                ZenvidexPlugin.Log.LogWarning(L.F(
                    "[hands] Could not copy attach: {0}", "[hands] Не удалось скопировать attach: {0}", e.Message));
                // Returning 0 sends the caller to the ground-model fallback.
                return 0;
            }

            copy.name = "attach";
            // The copy is reset to the grip origin so that the attach pivot, the handle, lands on
            // the hand.
            copy.transform.localPosition = Vector3.zero;
            copy.transform.localRotation = Quaternion.identity;
            copy.transform.localScale = Vector3.one;
            // The copy is shown even if the source attach is inactive in the prefab.
            copy.SetActive(true);

            foreach (Collider collider in copy.GetComponentsInChildren<Collider>(true))
            {
                // Colliders on the copy would collide with the world and the character.
                UnityEngine.Object.Destroy(collider);
            }

            foreach (Rigidbody body in copy.GetComponentsInChildren<Rigidbody>(true))
            {
                UnityEngine.Object.Destroy(body);
            }

            // The objects explicitly called 'equiped'/'equipped' are turned on — in Valheim this is exactly the
            // set that is enabled while the item is held. All the particles and lights are left alone.
            int held = 0;
            foreach (Transform t in copy.GetComponentsInChildren<Transform>(true))
            {
                if (t.name == "equiped" || t.name == "equipped")
                {
                    t.gameObject.SetActive(true);
                    held++;
                }
            }

            if (FirstLog("attach", prefabName))
            {
                ZenvidexPlugin.Log.LogInfo(L.F(
                    "[hands] {0}: attach copied, effects in hand (equiped): {1}, particles: {2}, lights: {3}",
                    "[hands] {0}: attach скопирован, эффектов в руке (equiped): {1}, частиц: {2}, света: {3}",
                    prefabName, held,
                    copy.GetComponentsInChildren<ParticleSystem>(true).Length,
                    copy.GetComponentsInChildren<Light>(true).Length));
            }

            int count = copy.GetComponentsInChildren<Renderer>(true).Length;
            if (count == 0)
            {
                // The empty copy is removed so it does not stay under grip next to the ground
                // model.
                UnityEngine.Object.Destroy(copy);
            }

            return count;
        }

        /// <summary>
        /// Fits the model's width, length and height to a single hand-sized box: if the largest side is more
        /// than <paramref name="maxSize"/>, the model is scaled down proportionally for its longest side.
        /// </summary>
        private static void FitSize(Transform root, float maxSize, string prefabName)
        {
            // Zero or negative MaxHeldSize turns fitting off.
            if (maxSize <= 0f)
            {
                return;
            }

            bool found = false;
            Bounds bounds = new Bounds();
            foreach (MeshFilter filter in root.GetComponentsInChildren<MeshFilter>(true))
            {
                if (filter.sharedMesh == null)
                {
                    continue;
                }

                Bounds b = filter.sharedMesh.bounds;
                // Corners are taken to world space, so the measured size already includes size and
                // the grip rotation. This is why maxSize is multiplied by bs at the call.
                Matrix4x4 m = filter.transform.localToWorldMatrix;
                for (int i = 0; i < 8; i++)
                {
                    // Each of bits 0..2 of i picks the minus or plus extent on x, y or z, which
                    // covers all 8 box corners.
                    Vector3 corner = b.center + Vector3.Scale(b.extents,
                        new Vector3(( i & 1) == 0 ? -1 : 1, (i & 2) == 0 ? -1 : 1, (i & 4) == 0 ? -1 : 1));
                    Vector3 point = m.MultiplyPoint3x4(corner);
                    if (!found)
                    {
                        bounds = new Bounds(point, Vector3.zero);
                        found = true;
                    }
                    else
                    {
                        bounds.Encapsulate(point);
                    }
                }
            }

            if (!found)
            {
                ZenvidexPlugin.Log.LogWarning(L.F(
                    "[hands] {0}: no meshes found, size not changed",
                    "[hands] {0}: сеток не найдено, размер не изменён", prefabName));
                return;
            }

            float longest = Mathf.Max(bounds.size.x, Mathf.Max(bounds.size.y, bounds.size.z));
            // The 0.0001 floor avoids a near-zero divisor below.
            if (longest <= maxSize || longest < 0.0001f)
            {
                if (FirstLog("size", prefabName))
                {
                    ZenvidexPlugin.Log.LogInfo(L.F(
                        "[hands] {0}: model {1:0.##} m, not larger than {2:0.##} m, not shrunk",
                        "[hands] {0}: модель {1:0.##} м, не больше {2:0.##} м, не уменьшена",
                        prefabName, longest, maxSize));
                }

                return;
            }

            // Scaling by maxSize / longest makes the longest world side equal maxSize. Example:
            // 0.6 m with max 0.3 halves the scale.
            root.localScale = root.localScale * (maxSize / longest);
            if (FirstLog("size", prefabName))
            {
                ZenvidexPlugin.Log.LogInfo(L.F(
                    "[hands] {0}: model {1:0.##} m, shrunk to {2:0.##} m",
                    "[hands] {0}: модель {1:0.##} м, уменьшена до {2:0.##} м", prefabName, longest, maxSize));
            }
        }

        /// <summary>The hand bone by common names, searched through the whole tree; null if none is found.</summary>
        public static Transform FindHand(Transform root, bool right)
        {
            // The array order is the priority: each name is searched through the whole tree before
            // the next is tried.
            string[] names = right
                ? new[] {"r_hand", "RightHand", "Hand_R", "hand_r"}
                : new[] {"l_hand", "LeftHand", "Hand_L", "hand_l"};

            foreach (string name in names)
            {
                Transform t = FindDeep(root, name);
                if (t != null)
                {
                    return t;
                }
            }

            return null;
        }

        public static Transform FindDeep(Transform t, string name)
        {
            // Depth-first and pre-order: the root itself is checked first, and the first match
            // wins.
            if (t.name == name)
            {
                return t;
            }

            foreach (Transform child in t)
            {
                Transform found = FindDeep(child, name);
                if (found != null)
                {
                    return found;
                }
            }

            return null;
        }

        private static void CopyMeshes(Transform src, Transform parent, bool isRoot, HashSet<Renderer> skip, int layer, ref int count)
        {
            GameObject go = new GameObject(src.name) {layer = layer};
            go.transform.SetParent(parent, false);
            // The root's own transform is not copied, so the prefab's placement does not shift the
            // model off the grip. Children keep their local transforms.
            if (!isRoot)
            {
                go.transform.localPosition = src.localPosition;
                go.transform.localRotation = src.localRotation;
                go.transform.localScale = src.localScale;
            }

            MeshFilter filter = src.GetComponent<MeshFilter>();
            MeshRenderer renderer = src.GetComponent<MeshRenderer>();
            // Only MeshFilter with MeshRenderer is copied. Skinned meshes, disabled renderers and
            // lower-LOD renderers are left out.
            if (filter != null && renderer != null && filter.sharedMesh != null && renderer.enabled && !skip.Contains(renderer))
            {
                go.AddComponent<MeshFilter>().sharedMesh = filter.sharedMesh;
                MeshRenderer copy = go.AddComponent<MeshRenderer>();
                copy.sharedMaterials = renderer.sharedMaterials;
                count++;
            }

            foreach (Transform child in src)
            {
                // Inactive children are skipped together with their whole subtree.
                if (child.gameObject.activeSelf)
                {
                    CopyMeshes(child, go.transform, false, skip, layer, ref count);
                }
            }
        }
    }

    /// <summary>
    /// Gentle brightness flicker for the held glow. Perlin noise around the configured base intensity,
    /// so the light pulses subtly without strobing. The flicker object lives and dies with the held visual.
    /// </summary>
    internal class GlowFlicker : MonoBehaviour
    {
        private Light _light;
        private float _base;
        private float _seed;

        public void Init(Light light)
        {
            _light = light;
            _base = light.intensity;
            // A random offset keeps several lights from flickering in step.
            _seed = UnityEngine.Random.Range(0f, 100f);
        }

        private void Update()
        {
            // The light goes away together with the held object.
            if (_light == null)
            {
                return;
            }

            float n = Mathf.PerlinNoise(Time.time * 2.5f, _seed);   // 0..1, ~2.5 Hz wander
            // n in 0..1 maps to 0.85..1.15 of base. Example: base 2 wanders between 1.7 and 2.3.
            _light.intensity = _base * (0.85f + 0.3f * n);           // ±15 % around base
        }
    }
}
