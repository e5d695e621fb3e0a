// Stand-in for UnityEngine.Collider, BoxCollider and MeshCollider (Unity engine; not available here).

namespace UnityEngine
{
    public class Collider : Component
    {
        public bool enabled { get; set; } = true;
        public bool isTrigger { get; set; }

        // World-space box around the collider: its local box taken through the transform.
        public Bounds bounds
        {
            // Unlike Unity, which gives an empty box for a disabled collider or inactive object,
            // the box here ignores both.
            get
            {
                Bounds local;
                if (!LocalBounds(out local)) return new Bounds(transform.position, Vector3.zero);
                Matrix4x4 m = transform.localToWorldMatrix;
                Vector3 a = local.min, b = local.max;
                Bounds world = new Bounds(m.MultiplyPoint3x4(a), Vector3.zero);
                for (int i = 1; i < 8; i++)
                    world.Encapsulate(m.MultiplyPoint3x4(new Vector3((i & 1) == 0 ? a.x : b.x, (i & 2) == 0 ? a.y : b.y, (i & 4) == 0 ? a.z : b.z)));
                return world;
            }
        }

        internal virtual bool LocalBounds(out Bounds local)
        {
            local = new Bounds();
            return false;
        }
    }

    public class BoxCollider : Collider
    {
        public Vector3 center { get; set; }
        public Vector3 size { get; set; } = Vector3.one;

        internal override bool LocalBounds(out Bounds local)
        {
            local = new Bounds(center, size);
            return true;
        }
    }

    public class MeshCollider : Collider
    {
        private Mesh _sharedMesh;
        private bool _meshSet;

        // As in Unity, a new MeshCollider takes the mesh of the object's MeshFilter.
        public Mesh sharedMesh
        {
            get
            {
                // Until set, follows the MeshFilter on each read; Unity copies the mesh once, on
                // adding.
                if (!_meshSet)
                {
                    var filter = GetComponent<MeshFilter>();
                    return filter != null ? filter.sharedMesh : null;
                }
                return _sharedMesh;
            }
            set { _sharedMesh = value; _meshSet = true; }
        }

        internal override bool LocalBounds(out Bounds local)
        {
            Mesh mesh = sharedMesh;
            local = mesh != null ? mesh.bounds : new Bounds();
            return mesh != null;
        }
    }
}
