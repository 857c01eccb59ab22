// Stand-in for the Unity engine: UnityEngine.Physics, ray and box queries against the live colliders' real shapes.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public static class Physics
    {
        public const int IgnoreRaycastLayer = 1 << 2;
        public const int DefaultRaycastLayers = ~IgnoreRaycastLayer;
        public const int AllLayers = ~0;

        /// <summary>Colliders read their transforms live, so there is nothing to push.</summary>
        public static void SyncTransforms()
        {
        }

        /// <summary>
        /// UseGlobal is treated as hitting triggers here, with no setting that changes it; in
        /// Unity, UseGlobal follows Physics.queriesHitTriggers, which is true by default but can be
        /// set to false.
        /// </summary>
        private static bool Accepts(Collider c, int layerMask, QueryTriggerInteraction q)
        {
            if ((layerMask & (1 << c.gameObject.layer)) == 0) return false;
            // Unity's global default for queries is to hit triggers.
            if (c.isTrigger && q == QueryTriggerInteraction.Ignore) return false;
            return true;
        }

        public static bool Raycast(Ray ray, out RaycastHit hitInfo, float maxDistance = Mathf.Infinity,
            int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
        {
            hitInfo = default;
            bool found = false;
            foreach (RaycastHit h in Hits(ray.origin, ray.direction, maxDistance, layerMask, queryTriggerInteraction))
            {
                if (!found || h.distance < hitInfo.distance)
                {
                    hitInfo = h;
                    found = true;
                }
            }
            return found;
        }

        public static bool Raycast(Ray ray, float maxDistance = Mathf.Infinity, int layerMask = DefaultRaycastLayers,
            QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
            => Raycast(ray, out _, maxDistance, layerMask, queryTriggerInteraction);

        /// <summary>Every collider the ray hits (its nearest point each), in no set order.</summary>
        public static RaycastHit[] RaycastAll(Ray ray, float maxDistance = Mathf.Infinity, int layerMask = DefaultRaycastLayers,
            QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
            => Hits(ray.origin, ray.direction, maxDistance, layerMask, queryTriggerInteraction).ToArray();

        private static List<RaycastHit> Hits(Vector3 origin, Vector3 direction, float maxDistance, int layerMask,
            QueryTriggerInteraction q)
        {
            var hits = new List<RaycastHit>();
            Vector3 dir = direction.normalized;
            if (dir.sqrMagnitude < 0.5f || maxDistance < 0f) return hits;
            foreach (Collider c in Collider.Live())
            {
                if (!Accepts(c, layerMask, q)) continue;
                if (c.RaycastShape(origin, dir, maxDistance, out RaycastHit h)) hits.Add(h);
            }
            return hits;
        }

        /// <summary>Nearest ground straight below point for a CharacterController: every collider but
        /// character controllers and triggers.</summary>
        internal static bool GroundBelow(Vector3 point, float maxDistance, Collider self, out RaycastHit ground)
        {
            ground = default;
            bool found = false;
            foreach (Collider c in Collider.Live())
            {
                if (c == self || c is CharacterController || c.isTrigger) continue;
                if (c.RaycastShape(point, Vector3.down, maxDistance, out RaycastHit h) && (!found || h.distance < ground.distance))
                {
                    ground = h;
                    found = true;
                }
            }
            return found;
        }

        /// <summary>Whether the ray (unit direction) meets the box within maxDistance: a cheap test before the shape's own.</summary>
        internal static bool RayReaches(Bounds b, Vector3 origin, Vector3 direction, float maxDistance)
        {
            float near = 0f, far = maxDistance;
            Vector3 min = b.min, max = b.max;
            for (int i = 0; i < 3; i++)
            {
                if (Math.Abs(direction[i]) < 1e-9f)
                {
                    if (origin[i] < min[i] || origin[i] > max[i]) return false;
                    continue;
                }
                float t1 = (min[i] - origin[i]) / direction[i], t2 = (max[i] - origin[i]) / direction[i];
                if (t1 > t2) { float t = t1; t1 = t2; t2 = t; }
                near = Math.Max(near, t1);
                far = Math.Min(far, t2);
                if (near > far) return false;
            }
            return true;
        }

        public static Collider[] OverlapBox(Vector3 center, Vector3 halfExtents, Quaternion orientation,
            int layerMask = AllLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
            => Overlaps(center, halfExtents, orientation, layerMask, queryTriggerInteraction).ToArray();

        /// <summary>Writes the colliders touching the box into results (as many as fit) and returns that count.</summary>
        public static int OverlapBoxNonAlloc(Vector3 center, Vector3 halfExtents, Collider[] results, Quaternion orientation,
            int mask = AllLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
        {
            List<Collider> found = Overlaps(center, halfExtents, orientation, mask, queryTriggerInteraction);
            int n = Math.Min(found.Count, results.Length);
            for (int i = 0; i < n; i++) results[i] = found[i];
            return n;
        }

        private static List<Collider> Overlaps(Vector3 center, Vector3 halfExtents, Quaternion orientation, int layerMask,
            QueryTriggerInteraction q)
        {
            var box = OrientedBox.FromRotation(center, halfExtents, orientation);
            var found = new List<Collider>();
            foreach (Collider c in Collider.Live())
            {
                if (!Accepts(c, layerMask, q)) continue;
                if (c.OverlapsBox(box)) found.Add(c);
            }
            return found;
        }
    }
}
