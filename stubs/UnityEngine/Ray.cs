// Stand-in for UnityEngine.Ray and UnityEngine.RaycastHit (Unity engine; not available here).

namespace UnityEngine
{
    public struct Ray
    {
        private Vector3 _direction;

        public Ray(Vector3 origin, Vector3 direction) { this.origin = origin; _direction = direction.normalized; }

        public Vector3 origin { get; set; }
        public Vector3 direction { get { return _direction; } set { _direction = value.normalized; } }

        public Vector3 GetPoint(float distance) => origin + _direction * distance;
    }

    public struct RaycastHit
    {
        public Vector3 point { get; set; }
        public Vector3 normal { get; set; }
        public float distance { get; set; }
        public Collider collider { get; set; }
        /// <summary>
        /// Unity gives the transform of the hit Rigidbody first when there is one; this stub looks
        /// only at the collider.
        /// </summary>
        public Transform transform => collider != null ? collider.transform : null;
    }
}
