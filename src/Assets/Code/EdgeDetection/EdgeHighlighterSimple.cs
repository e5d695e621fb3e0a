/*
 * Outlines a camera's image using only the frame and this camera's own depth texture, with no
 * second camera. OnEnable, and CheckResources if needed, turn on depth texture generation for the
 * attached camera. Each OnRenderImage builds or reuses the material and copies the frame through
 * untouched when the effect is unsupported. Otherwise it sets thickness, colour and an exponent on
 * the material and blits with pass 0.
 */
using System;
using UnityEngine;
using UnityStandardAssets.ImageEffects;

namespace Assets.Code.EdgeDetection
{
    /// <summary>
    /// Pure image-effect based outline - won't work exactly as desired with flat shaded/unlit objects
    /// and will struggle if too many very thin objects are physically close to each other when viewed.
    /// </summary>
    [ExecuteInEditMode, RequireComponent(typeof(Camera)), AddComponentMenu("Image Effects/Edge Detection/Edge Highlighter Simple")]
    public class EdgeHighlighterSimple : PostEffectsBase
    {
        #region Variables

        /// <summary>
        /// Configuration.  
        /// </summary>
        [Header("Configuration")]
        [SerializeField] private Shader edgeHighlightShader;

        /// <summary>
        /// Created on the first CheckResources call and reused afterwards.
        /// </summary>
        private Material edgeHighlightMaterial = null;
        private Camera cam;
        /// <summary>
        /// Lets CheckResources skip repeating the camera setup once OnEnable has run it.
        /// </summary>
        private bool cameraFlagsSet = false;

        /// <summary>
        /// Declared but not read by anything in this class.
        /// </summary>
        private int currentWidth;
        private int currentHeight;

        /// <summary>
        /// Outline.
        /// </summary>
        [Header("Outline")]
        [Range(1, 10)] public int OutlineThickness = 1;
        public Color OutlineColour = Color.white;
        /// <summary>
        /// Sent to the shader as _Exponent on every rendered frame; the shader decides how it
        /// shapes the edge.
        /// </summary>
        public float edgeExp = 1.0f;

        #endregion Variables

        #region Setup

        public override bool CheckResources()
        {
            CheckSupport(true);
            edgeHighlightMaterial = CheckShaderAndCreateMaterial(edgeHighlightShader, edgeHighlightMaterial);

            if (!cameraFlagsSet)
            {
                SetCameraFlag();
            }

            if (!isSupported)
            {
                ReportAutoDisable();
            }

            return isSupported;
        }

        private void SetCameraFlag()
        {
            cameraFlagsSet = true;
            cam = GetComponent<Camera>();
            // OR-ing keeps other depth texture modes already requested on this camera while
            // ensuring Unity renders depth for the shader.
            cam.depthTextureMode |= DepthTextureMode.Depth;
        }

        private void OnEnable() { SetCameraFlag(); }

        #endregion Setup

        void OnRenderImage(RenderTexture source, RenderTexture destination)
        {
            if (!CheckResources())
            {
                Graphics.Blit(source, destination);
                return;
            }

            // The integer thickness is converted to float for the shader.
            edgeHighlightMaterial.SetFloat("_SampleDistance", OutlineThickness);
            edgeHighlightMaterial.SetVector("_BgColor", OutlineColour);
            edgeHighlightMaterial.SetFloat("_Exponent", edgeExp);

            Graphics.Blit(source, destination, edgeHighlightMaterial, 0);
        }
    }
}
