// Stand-in for Unity's physics queries and the components they read: LayerMask over a fixed layer
// table, BoxCollider placed, turned and scaled with its object, Rigidbody as the body's state,
// renderers with world bounds (a renderer draws a unit cube under its transform), and
// Physics.Raycast / CheckCapsule computed against the live box colliders.
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    public enum QueryTriggerInteraction { UseGlobal, Ignore, Collide }

    public static class LayerMask
    {
        /// <summary>
        /// Layer names come from this fixed list in the stub, whereas Unity reads them from the
        /// project's layer settings.
        /// </summary>
        private static readonly string[] Layers =
        {
            "Default", "TransparentFX", "Ignore Raycast", "", "Water", "UI", "", "", "effect", "character",
            "piece", "terrain", "static_solid", "Default_small", "vehicle", "item",
        };

        public static int NameToLayer(string name) => Array.IndexOf(Layers, name);

        public static int GetMask(params string[] names) =>
            names.Select(NameToLayer).Where(i => i >= 0).Aggregate(0, (mask, i) => mask | (1 << i));
    }

    public abstract class Collider : Component
    {
        public bool isTrigger { get; set; }
        public bool enabled { get; set; } = true;
        public abstract Bounds bounds { get; }
    }

    public sealed class BoxCollider : Collider
    {
        public Vector3 center { get; set; }
        public Vector3 size { get; set; } = Vector3.one;
        /// <summary>
        /// Always computed from the transform in this stub; Unity gives empty bounds for a disabled
        /// collider or one on an inactive object.
        /// </summary>
        public override Bounds bounds => transform.WorldBounds(center, size);
    }

    public sealed class Rigidbody : Component
    {
        public Vector3 linearVelocity { get; set; }
        public bool isKinematic { get; set; }
        /// <summary>
        /// Setting position here moves the transform at once; in Unity, setting Rigidbody.position
        /// updates the transform only after the next physics step.
        /// </summary>
        public Vector3 position { get => transform.position; set => transform.position = value; }
    }

    public class Renderer : Component
    {
        public bool enabled { get; set; } = true;
        public Rendering.ShadowCastingMode shadowCastingMode { get; set; }
        public bool receiveShadows { get; set; } = true;
        /// <summary>As in the engine, a renderer on an inactive object has empty bounds at the origin.</summary>
        public Bounds bounds => gameObject.activeInHierarchy ? transform.WorldBounds(Vector3.zero, Vector3.one) : default;
    }

    public sealed class MeshRenderer : Renderer { }

    public sealed class SkinnedMeshRenderer : Renderer
    {
        public bool updateWhenOffscreen { get; set; }
    }

    public struct RaycastHit
    {
        public Vector3 point { get; internal set; }
        public Vector3 normal { get; internal set; }
        public float distance { get; internal set; }
    }

    public static class Physics
    {
        /// <summary>Colliders read their transforms live, so there is nothing to sync.</summary>
        public static void SyncTransforms() { }

        public static bool Raycast(Vector3 origin, Vector3 direction, float maxDistance, int layerMask, QueryTriggerInteraction query) =>
            Raycast(origin, direction, out _, maxDistance, layerMask, query);

        public static bool Raycast(Vector3 origin, Vector3 direction, out RaycastHit hitInfo, float maxDistance, int layerMask, QueryTriggerInteraction query)
        {
            hitInfo = default;
            Vector3 dir = direction.normalized;
            bool any = false;
            foreach (BoxCollider box in Live(layerMask, query))
            {
                if (!Hit(box, origin, dir, maxDistance, out RaycastHit hit)) continue;
                if (any && hit.distance >= hitInfo.distance) continue;
                hitInfo = hit;
                any = true;
            }
            return any;
        }

        public static bool CheckCapsule(Vector3 start, Vector3 end, float radius, int layerMask, QueryTriggerInteraction query) =>
            Live(layerMask, query).Any(box => SegmentDistance(box, start, end) <= radius);

        private static IEnumerable<BoxCollider> Live(int mask, QueryTriggerInteraction query) =>
            GameObject.All.ToList()
                .Where(g => g.activeInHierarchy && (mask & (1 << g.layer)) != 0)
                .SelectMany(g => g.Components.OfType<BoxCollider>())
                .Where(c => c.enabled && !c.destroyed && !(c.isTrigger && query == QueryTriggerInteraction.Ignore));

        /// <summary>The ray in the box's own space, where it is an axis-aligned slab test; a ray starting inside misses.</summary>
        private static bool Hit(BoxCollider box, Vector3 origin, Vector3 dir, float maxDistance, out RaycastHit hit)
        {
            hit = default;
            Transform t = box.transform;
            Vector3 o = t.InverseTransformPoint(origin);
            Vector3 d = t.InverseTransformPoint(origin + dir) - o;
            Vector3 lo = box.center - box.size * 0.5f, hi = box.center + box.size * 0.5f;
            float tMin = float.NegativeInfinity, tMax = float.PositiveInfinity;
            int axis = -1;
            float sign = 0f;
            for (int i = 0; i < 3; i++)
            {
                float oi = Get(o, i), di = Get(d, i), l = Get(lo, i), h = Get(hi, i);
                if (Math.Abs(di) < 1e-9f)
                {
                    if (oi < l || oi > h) return false;
                    continue;
                }
                float t1 = (l - oi) / di, t2 = (h - oi) / di;
                float near = Math.Min(t1, t2), far = Math.Max(t1, t2);
                if (near > tMin) { tMin = near; axis = i; sign = di > 0 ? -1f : 1f; }
                tMax = Math.Min(tMax, far);
            }
            if (axis < 0 || tMin > tMax || tMin < 0f || tMin > maxDistance) return false;
            Vector3 n = Axis(axis) * sign;
            Vector3 a = Axis((axis + 1) % 3), b = Axis((axis + 2) % 3);
            Vector3 c = box.center;
            Vector3 wa = t.TransformPoint(c + a) - t.TransformPoint(c), wb = t.TransformPoint(c + b) - t.TransformPoint(c);
            Vector3 normal = Vector3.Cross(wa, wb).normalized;
            if (Vector3.Dot(normal, t.TransformPoint(c + n) - t.TransformPoint(c)) < 0f) normal = -normal;
            hit = new RaycastHit { point = origin + dir * tMin, normal = normal, distance = tMin };
            return true;
        }

        /// <summary>How near a segment comes to a box: distance to a box is convex, so a ternary search finds it.</summary>
        private static float SegmentDistance(BoxCollider box, Vector3 a, Vector3 b)
        {
            box.transform.Box(box.center, box.size, out Vector3 c, out Vector3[] axes);
            float lo = 0f, hi = 1f;
            for (int i = 0; i < 60; i++)
            {
                float m1 = lo + (hi - lo) / 3f, m2 = hi - (hi - lo) / 3f;
                if (PointDistance(a + (b - a) * m1, c, axes) <= PointDistance(a + (b - a) * m2, c, axes)) hi = m2;
                else lo = m1;
            }
            return PointDistance(a + (b - a) * ((lo + hi) * 0.5f), c, axes);
        }

        private static float PointDistance(Vector3 p, Vector3 c, Vector3[] axes)
        {
            float sq = 0f;
            foreach (Vector3 axis in axes)
            {
                float h = axis.magnitude;
                if (h <= 0f) continue;
                float excess = Math.Max(Math.Abs(Vector3.Dot(p - c, axis / h)) - h, 0f);
                sq += excess * excess;
            }
            return (float)Math.Sqrt(sq);
        }

        private static float Get(Vector3 v, int i) => i == 0 ? v.x : i == 1 ? v.y : v.z;
        private static Vector3 Axis(int i) => i == 0 ? Vector3.right : i == 1 ? Vector3.up : Vector3.forward;
    }
}
