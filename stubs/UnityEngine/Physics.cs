// Stand-in for UnityEngine.Physics (Unity engine; not available here). Tests the world bounds of the scene's active colliders.
using System.Collections.Generic;

namespace UnityEngine
{
    public static class Physics
    {
        public const int DefaultRaycastLayers = ~(1 << 2);
        public const int AllLayers = ~0;

        private static IEnumerable<Collider> Colliders(int layerMask)
        {
            foreach (var c in Object.FindObjectsOfType<Collider>())
                if (c.enabled && (layerMask & (1 << c.gameObject.layer)) != 0)
                    yield return c;
        }

        private static bool BoxOverlaps(Bounds b, Vector3 center, Vector3 halfExtents, Quaternion orientation)
        {
            // The rotated box is tested through the box around it.
            var box = new Bounds(center, Vector3.zero);
            for (int i = 0; i < 8; i++)
                box.Encapsulate(center + orientation * new Vector3((i & 1) == 0 ? -halfExtents.x : halfExtents.x, (i & 2) == 0 ? -halfExtents.y : halfExtents.y, (i & 4) == 0 ? -halfExtents.z : halfExtents.z));
            return b.Intersects(box);
        }

        /// <summary>
        /// Only the collider's world bounds are tested, so a sphere touching just a corner of a
        /// SphereCollider's bounds counts as a hit here, unlike Unity, which tests the collider's
        /// shape.
        /// </summary>
        private static bool SphereOverlaps(Bounds b, Vector3 position, float radius)
        {
            Vector3 closest = Vector3.Min(Vector3.Max(position, b.min), b.max);
            return (closest - position).sqrMagnitude <= radius * radius;
        }

        private static int Fill(List<Collider> found, Collider[] results)
        {
            int n = System.Math.Min(found.Count, results.Length);
            for (int i = 0; i < n; i++) results[i] = found[i];
            return n;
        }

        public static Collider[] OverlapBox(Vector3 center, Vector3 halfExtents, Quaternion orientation, int layerMask = AllLayers)
        {
            var found = new List<Collider>();
            foreach (var c in Colliders(layerMask))
                if (BoxOverlaps(c.bounds, center, halfExtents, orientation)) found.Add(c);
            return found.ToArray();
        }

        public static Collider[] OverlapBox(Vector3 center, Vector3 halfExtents)
        {
            return OverlapBox(center, halfExtents, Quaternion.identity);
        }

        public static int OverlapBoxNonAlloc(Vector3 center, Vector3 halfExtents, Collider[] results, Quaternion orientation, int mask = AllLayers)
        {
            return Fill(new List<Collider>(OverlapBox(center, halfExtents, orientation, mask)), results);
        }

        public static int OverlapBoxNonAlloc(Vector3 center, Vector3 halfExtents, Collider[] results)
        {
            return OverlapBoxNonAlloc(center, halfExtents, results, Quaternion.identity);
        }

        public static Collider[] OverlapSphere(Vector3 position, float radius, int layerMask = AllLayers)
        {
            var found = new List<Collider>();
            foreach (var c in Colliders(layerMask))
                if (SphereOverlaps(c.bounds, position, radius)) found.Add(c);
            return found.ToArray();
        }

        public static int OverlapSphereNonAlloc(Vector3 position, float radius, Collider[] results, int layerMask = AllLayers)
        {
            return Fill(new List<Collider>(OverlapSphere(position, radius, layerMask)), results);
        }

        // The sphere is swept as a ray against each box grown by the radius; the nearest hit wins.
        public static bool SphereCast(Ray ray, float radius, out RaycastHit hitInfo, float maxDistance = float.PositiveInfinity, int layerMask = DefaultRaycastLayers)
        {
            hitInfo = new RaycastHit();
            bool any = false;
            foreach (var c in Colliders(layerMask))
            {
                // Triggers are always skipped here; Unity's casts hit triggers unless
                // queriesHitTriggers, true by default, is turned off.
                if (c.isTrigger) continue;
                Bounds b = c.bounds;
                b.extents += Vector3.one * radius;
                float d;
                if (b.IntersectRay(ray, out d) && d <= maxDistance && (!any || d < hitInfo.distance))
                {
                    any = true;
                    Vector3 p = ray.GetPoint(d);
                    Vector3 n = FaceNormal(b, p);
                    hitInfo = new RaycastHit { collider = c, distance = d, point = p - n * radius, normal = n };
                }
            }
            return any;
        }

        private static Vector3 FaceNormal(Bounds b, Vector3 p)
        {
            Vector3 q = p - b.center;
            float bx = System.Math.Abs(q.x) - b.extents.x, by = System.Math.Abs(q.y) - b.extents.y, bz = System.Math.Abs(q.z) - b.extents.z;
            if (bx >= by && bx >= bz) return new Vector3(System.Math.Sign(q.x), 0, 0);
            if (by >= bz) return new Vector3(0, System.Math.Sign(q.y), 0);
            return new Vector3(0, 0, System.Math.Sign(q.z));
        }
    }
}
