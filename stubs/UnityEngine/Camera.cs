// Stand-in for UnityEngine.Camera (Unity engine; not available here). Keeps its settings, draws nothing, projects points.
using System;

namespace UnityEngine
{
    public enum DepthTextureMode
    {
        None = 0,
        Depth = 1,
        DepthNormals = 2,
        MotionVectors = 4
    }

    public enum RenderingPath
    {
        UsePlayerSettings = -1,
        VertexLit = 0,
        Forward = 1,
        DeferredLighting = 2,
        DeferredShading = 3
    }

    public class Camera : Behaviour
    {
        public float fieldOfView { get; set; } = 60f;
        public float nearClipPlane { get; set; } = 0.3f;
        public float farClipPlane { get; set; } = 1000f;
        public bool orthographic { get; set; }
        public float orthographicSize { get; set; } = 5f;
        public RenderTexture targetTexture { get; set; }
        public DepthTextureMode depthTextureMode { get; set; }
        public RenderingPath renderingPath { get; set; } = RenderingPath.UsePlayerSettings;

        // The first enabled camera tagged "MainCamera".
        public static Camera main
        {
            get
            {
                foreach (var c in FindObjectsOfType<Camera>())
                    if (c.enabled && c.CompareTag("MainCamera")) return c;
                return null;
            }
        }

        /// <summary>
        /// Always the full screen or target texture; Unity's size also follows the camera's
        /// viewport rect.
        /// </summary>
        public int pixelWidth => targetTexture != null ? targetTexture.width : Screen.width;
        public int pixelHeight => targetTexture != null ? targetTexture.height : Screen.height;
        /// <summary>
        /// Read-only here, while Unity lets aspect be set.
        /// </summary>
        public float aspect => pixelHeight > 0 ? (float)pixelWidth / pixelHeight : 1f;

        /// <summary>
        /// Draws nothing here, unlike Unity, which renders the view into the camera's target.
        /// </summary>
        public void Render() { }

        // Half the view's height at distance 1 (perspective) or in world units (orthographic).
        private float HalfHeight => orthographic ? orthographicSize : MathF.Tan(fieldOfView * 0.5f * Mathf.Deg2Rad);

        public Vector3 WorldToScreenPoint(Vector3 position)
        {
            Vector3 v = Quaternion.Inverse(transform.rotation) * (position - transform.position);
            float h = HalfHeight, d = orthographic ? 1f : v.z;
            float nx = v.x / (d * h * aspect), ny = v.y / (d * h);
            return new Vector3((nx + 1f) * 0.5f * pixelWidth, (ny + 1f) * 0.5f * pixelHeight, v.z);
        }

        public Ray ScreenPointToRay(Vector3 position)
        {
            float nx = position.x / pixelWidth * 2f - 1f, ny = position.y / pixelHeight * 2f - 1f;
            float h = HalfHeight;
            Quaternion r = transform.rotation;
            if (orthographic)
                return new Ray(transform.position + r * new Vector3(nx * h * aspect, ny * h, nearClipPlane), r * Vector3.forward);
            Vector3 local = new Vector3(nx * h * aspect, ny * h, 1f);
            return new Ray(transform.position + r * (local * nearClipPlane), r * local);
        }
    }
}
