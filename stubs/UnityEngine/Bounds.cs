// Stand-in for UnityEngine.Bounds (Unity engine; not available here).

namespace UnityEngine
{
    /// <summary>
    /// Has only part of Unity's Bounds: Unity's version also offers Contains, Expand, ClosestPoint
    /// and an overload of Encapsulate that takes a Bounds.
    /// </summary>
    public struct Bounds
    {
        public Vector3 center;
        public Vector3 extents;

        public Bounds(Vector3 center, Vector3 size) { this.center = center; extents = size * 0.5f; }

        public Vector3 size { get { return extents * 2f; } set { extents = value * 0.5f; } }
        public Vector3 min { get { return center - extents; } set { SetMinMax(value, max); } }
        public Vector3 max { get { return center + extents; } set { SetMinMax(min, value); } }

        public void SetMinMax(Vector3 min, Vector3 max)
        {
            extents = (max - min) * 0.5f;
            center = min + extents;
        }

        public bool Intersects(Bounds o)
        {
            Vector3 a = min, b = max, c = o.min, d = o.max;
            return a.x <= d.x && b.x >= c.x && a.y <= d.y && b.y >= c.y && a.z <= d.z && b.z >= c.z;
        }

        public void Encapsulate(Vector3 p) { SetMinMax(Vector3.Min(min, p), Vector3.Max(max, p)); }

        // Ray–box slab test; distance along the ray to the entry point (0 when the origin is inside).
        public bool IntersectRay(Ray ray, out float distance)
        {
            float tMin = 0f, tMax = float.MaxValue;
            Vector3 a = min, b = max;
            for (int i = 0; i < 3; i++)
            {
                float o = ray.origin[i], d = ray.direction[i];
                if (System.Math.Abs(d) < 1e-8f)
                {
                    if (o < a[i] || o > b[i]) { distance = 0f; return false; }
                    continue;
                }
                float t1 = (a[i] - o) / d, t2 = (b[i] - o) / d;
                if (t1 > t2) { float t = t1; t1 = t2; t2 = t; }
                if (t1 > tMin) tMin = t1;
                if (t2 < tMax) tMax = t2;
                if (tMin > tMax) { distance = 0f; return false; }
            }
            distance = tMin;
            return true;
        }

        public override string ToString() => string.Format("Center: {0}, Extents: {1}", center, extents);
    }
}
