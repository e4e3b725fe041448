// Stand-in for the Unity engine (colliders, rigidbodies, layers and physics queries): a plain replacement so the
// plug-in's code runs here; not the real engine. Queries test each enabled collider's world bounds.
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    public enum QueryTriggerInteraction { UseGlobal, Ignore, Collide }

    public class Collider : Component
    {
        public bool enabled = true;
        public Vector3 center;
        public virtual Bounds bounds => Box(center, Vector3.zero);
        protected Bounds Box(Vector3 c, Vector3 size) {
            // The world AABB of a local box: its eight corners through the transform.
            var b = new Bounds(transform.TransformPoint(c), Vector3.zero);
            for (int i = 0; i < 8; i++)
                b.Encapsulate(transform.TransformPoint(c + Vector3.Scale(size * 0.5f, new Vector3(i % 2 * 2 - 1, i / 2 % 2 * 2 - 1, i / 4 * 2 - 1))));
            return b;
        }
        internal bool Live => enabled && !Destroyed && gameObject.activeInHierarchy;
    }

    public class BoxCollider : Collider
    {
        public Vector3 size = Vector3.one;
        public override Bounds bounds => Box(center, size);
    }

    public class CapsuleCollider : Collider
    {
        public float radius = 0.5f, height = 2f;
        /// <summary>
        /// Unlike Unity's capsule, which has a direction setting, this one always lies along local
        /// Y.
        /// </summary>
        public override Bounds bounds => Box(center, new Vector3(radius * 2f, Mathf.Max(height, radius * 2f), radius * 2f));
    }

    public class Rigidbody : Component
    {
        public Vector3 linearVelocity;
        public Vector3 position { get => transform.position; set => transform.position = value; }
    }

    public struct RaycastHit
    {
        public Collider collider { get; internal set; }
        public Vector3 point { get; internal set; }
        public Vector3 normal { get; internal set; }
        public float distance { get; internal set; }
        public Transform transform => collider?.transform;
    }

    public struct LayerMask
    {
        private static readonly string[] Names = new string[32];
        static LayerMask() {
            // Layer names come from this fixed table, unlike Unity, which reads them from the
            // project's tag and layer settings.
            string[] named = { "Default", "TransparentFX", "Ignore Raycast", null, "Water", "UI", null, null, null, "character", "piece",
                "terrain", "item", "ghost", "character_trigger", "static_solid", "piece_nonsolid", "character_ghost", "hitbox", "skybox",
                "Default_small", "WaterVolume", "weapon", "blocker", "pathblocker", "viewblock", "character_net", "character_noenv",
                "vehicle", null, "smoke", "effect" };
            named.CopyTo(Names, 0);
        }
        public int value;
        public static int NameToLayer(string name) => System.Array.IndexOf(Names, name);
        public static int GetMask(params string[] names) => names.Select(NameToLayer).Where(l => l >= 0).Aggregate(0, (m, l) => m | 1 << l);
        public static implicit operator int(LayerMask m) => m.value;
    }

    public static class Physics
    {
        public const int DefaultRaycastLayers = ~(1 << 2);

        /// <summary>
        /// Every query below tests colliders by their axis-aligned world bounds, unlike Unity,
        /// which uses each collider's true shape.
        /// </summary>
        private static IEnumerable<Collider> All(int mask) =>
            Object.FindObjectsByType<Collider>(FindObjectsSortMode.None)
                .Where(c => c.Live && (mask & 1 << c.gameObject.layer) != 0);

        /// <summary>
        /// The QueryTriggerInteraction argument is ignored, and a ray that starts inside a box hits
        /// it at distance 0, where Unity reports no hit for a collider around the origin.
        /// </summary>
        public static RaycastHit[] RaycastAll(Vector3 origin, Vector3 dir, float maxDistance = Mathf.Infinity, int mask = DefaultRaycastLayers,
            QueryTriggerInteraction q = QueryTriggerInteraction.UseGlobal) {
            dir = dir.normalized;
            var hits = new List<RaycastHit>();
            foreach (Collider c in All(mask))
                if (RayBox(origin, dir, c.bounds, out float d, out Vector3 n) && d <= maxDistance)
                    hits.Add(new RaycastHit { collider = c, distance = d, point = origin + dir * d, normal = n });
            return hits.ToArray();
        }

        public static bool Raycast(Vector3 origin, Vector3 dir, out RaycastHit hit, float maxDistance = Mathf.Infinity, int mask = DefaultRaycastLayers,
            QueryTriggerInteraction q = QueryTriggerInteraction.UseGlobal) {
            RaycastHit[] all = RaycastAll(origin, dir, maxDistance, mask, q);
            hit = all.OrderBy(h => h.distance).FirstOrDefault();
            return all.Length > 0;
        }

        public static Collider[] OverlapSphere(Vector3 p, float r, int mask = -1, QueryTriggerInteraction q = QueryTriggerInteraction.UseGlobal) =>
            All(mask).Where(c => (c.bounds.ClosestPoint(p) - p).sqrMagnitude <= r * r).ToArray();

        public static bool CheckSphere(Vector3 p, float r, int mask = DefaultRaycastLayers, QueryTriggerInteraction q = QueryTriggerInteraction.UseGlobal) =>
            OverlapSphere(p, r, mask, q).Length > 0;

        // Slab test of a ray against a box; a ray starting inside hits at distance 0.
        private static bool RayBox(Vector3 o, Vector3 d, Bounds b, out float dist, out Vector3 normal) {
            float tmin = 0f, tmax = float.MaxValue;
            dist = 0f; normal = -d;
            for (int i = 0; i < 3; i++) {
                float lo = b.min[i], hi = b.max[i];
                if (Mathf.Abs(d[i]) < 1e-8f) {
                    if (o[i] < lo || o[i] > hi) return false;
                    continue;
                }
                float t1 = (lo - o[i]) / d[i], t2 = (hi - o[i]) / d[i];
                var n = new Vector3();
                n[i] = t1 < t2 ? -1f : 1f;
                if (t1 > t2) { float t = t1; t1 = t2; t2 = t; }
                if (t1 > tmin) { tmin = t1; normal = n; }
                tmax = Mathf.Min(tmax, t2);
                if (tmin > tmax) return false;
            }
            dist = tmin;
            return true;
        }
    }
}
