// Stand-in for UnityEngine.Renderer, MeshRenderer and MeshFilter (Unity engine; not available here). Keeps its settings, draws nothing.
using UnityEngine.Rendering;

namespace UnityEngine
{
    public class Renderer : Component
    {
        private Material _material;
        private bool _instanced;

        public bool enabled { get; set; } = true;
        public ShadowCastingMode shadowCastingMode { get; set; } = ShadowCastingMode.On;

        public Material sharedMaterial
        {
            get { return _material; }
            set { _material = value; _instanced = false; }
        }

        // As in Unity, reading material gives this renderer its own copy of the shared one.
        public Material material
        {
            get
            {
                if (!_instanced && _material != null)
                {
                    _material = new Material(_material) { name = _material.name + " (Instance)" };
                    _instanced = true;
                }
                return _material;
            }
            set { _material = value; _instanced = true; }
        }

        public void UpdateGIMaterials() { }
    }

    public class MeshRenderer : Renderer
    {
    }

    public class MeshFilter : Component
    {
        public Mesh sharedMesh { get; set; }
    }
}
