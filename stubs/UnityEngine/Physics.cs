// Stand-in for the Unity engine type UnityEngine.Physics (not the engine): the queries the plug-in makes,
// answered against the bounds of the enabled colliders on active objects in the layer mask.
// No simulation runs.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public static class Physics
    {
        public const int DefaultRaycastLayers = -5;

        static List<Collider> Colliders(int layerMask)
        {
            var list = new List<Collider>();
            foreach (var c in Object.FindAll<Collider>(typeof(Collider), false))
                if (c.enabled && (layerMask & (1 << c.gameObject.layer)) != 0) list.Add(c);
            return list;
        }

        // Slab test of a ray against an axis-aligned box; the entry distance, or -1 for a miss.
        static float Hit(Bounds b, Vector3 o, Vector3 d, float max)
        {
            float tmin = 0f, tmax = max;
            Vector3 lo = b.min, hi = b.max;
            for (int i = 0; i < 3; i++)
            {
                if (Math.Abs(d[i]) < 1e-8f)
                {
                    if (o[i] < lo[i] || o[i] > hi[i]) return -1f;
                    continue;
                }
                float t1 = (lo[i] - o[i]) / d[i], t2 = (hi[i] - o[i]) / d[i];
                if (t1 > t2) { float t = t1; t1 = t2; t2 = t; }
                tmin = Math.Max(tmin, t1);
                tmax = Math.Min(tmax, t2);
                if (tmin > tmax) return -1f;
            }
            return tmin;
        }

        /// <summary>
        /// Each collider is tested by its axis-aligned bounds, not its shape, and
        /// queryTriggerInteraction is ignored; a ray that starts inside a box hits it at distance
        /// 0, whereas Unity tests the real shape and does not report a collider that contains the
        /// origin.
        /// </summary>
        public static int RaycastNonAlloc(Vector3 origin, Vector3 direction, RaycastHit[] results, float maxDistance = float.PositiveInfinity,
            int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
        {
            Vector3 d = direction.normalized;
            int n = 0;
            foreach (var c in Colliders(layerMask))
            {
                if (n >= results.Length) break;
                float t = Hit(c.bounds, origin, d, maxDistance);
                if (t < 0f) continue;
                results[n++] = new RaycastHit { m_Collider = c, m_Distance = t, m_Point = origin + d * t };
            }
            return n;
        }

        public static bool Raycast(Vector3 origin, Vector3 direction, out RaycastHit hitInfo, float maxDistance = float.PositiveInfinity,
            int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
        {
            hitInfo = default;
            var all = Colliders(layerMask);
            var hits = new RaycastHit[all.Count];
            int n = RaycastNonAlloc(origin, direction, hits, maxDistance, layerMask, queryTriggerInteraction);
            for (int i = 0; i < n; i++)
                if (hitInfo.m_Collider == null || hits[i].m_Distance < hitInfo.m_Distance) hitInfo = hits[i];
            return hitInfo.m_Collider != null;
        }

        /// <summary>
        /// This also tests bounds rather than shapes and ignores queryTriggerInteraction, unlike
        /// Unity.
        /// </summary>
        public static int OverlapSphereNonAlloc(Vector3 position, float radius, Collider[] results, int layerMask = -1,
            QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
        {
            int n = 0;
            foreach (var c in Colliders(layerMask))
            {
                if (n >= results.Length) break;
                Bounds b = c.bounds;
                Vector3 closest = Vector3.Max(b.min, Vector3.Min(b.max, position));
                if ((closest - position).sqrMagnitude <= radius * radius) results[n++] = c;
            }
            return n;
        }
    }
}
