/*
 * Draws outlines as a camera image effect that samples depth from a texture rendered by a second
 * camera. OnEnable creates a screen-sized depth-format render texture as DepthCamera's target and
 * turns on depth texture generation for this camera. Update rebuilds the texture whenever the
 * screen size changes. Each OnRenderImage checks resources and copies the frame through unchanged
 * if the effect is unsupported. Otherwise it binds the depth texture, integer thickness and colour
 * to the material and blits with pass 0. Compared with a colour-target approach, the texture here
 * is a true 24-bit depth buffer.
 */
using System;
using UnityEngine;
using UnityStandardAssets.ImageEffects;

namespace Assets.Code.EdgeDetection
{
    [ExecuteInEditMode]
    [RequireComponent(typeof(Camera))]
    [AddComponentMenu("Image Effects/Edge Detection/Edge Highlighter3")]
    public class EdgeHighlighter3 : PostEffectsBase
    {
        /// <summary>
        /// Configuration.  
        /// </summary>
        [Header("Configuration")]
        [SerializeField]
        private Shader edgeHighlightShader;
        /// <summary>
        /// Built lazily by CheckShaderAndCreateMaterial and reused on later calls.
        /// </summary>
        private Material edgeHighlightMaterial = null;

        /// <summary>
        /// Must be assigned before enabling, since CreateDepthTarget sets its targetTexture without
        /// a null check.
        /// </summary>
        [SerializeField]
        private Camera DepthCamera;
        private RenderTexture depthRT;  
        private bool cameraFlagsSet = false;

        /// <summary>
        /// Size the depth texture was created at; Update compares it with Screen to trigger a
        /// rebuild.
        /// </summary>
        private int currentWidth;
        private int currentHeight;

        [Header("Outline")]
        [SerializeField, Range(1, 20)] private int _outlineThickness = 1;
        [SerializeField] private Color _outlineColour = Color.white;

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
            // Bitwise OR adds the Depth flag while keeping any other depth texture modes already
            // set on this camera.
            GetComponent<Camera>().depthTextureMode |= DepthTextureMode.Depth;
        }


        private void OnEnable() {
            CreateDepthTarget();
            SetCameraFlag();
        }

        private void CreateDepthTarget() {
            //Destroy anything allocated
            DepthCamera.targetTexture = null;

            // Frees the previous texture's GPU memory before the reference is replaced.
            if (depthRT != null) {
                depthRT.Release();
            }

            // 24 bits of depth in a Depth-format texture, so DepthCamera writes depth values only.
            depthRT = new RenderTexture(Screen.width, Screen.height, 24, RenderTextureFormat.Depth);
            DepthCamera.targetTexture = depthRT;

            currentHeight = Screen.height;
            currentWidth = Screen.width;
        }

        private void Update()
        {
            if (currentWidth != Screen.width || currentHeight != Screen.height)
            {
                CreateDepthTarget();
            }
        }

        void OnRenderImage(RenderTexture source, RenderTexture destination)
        {
            if (!CheckResources())
            {
                Graphics.Blit(source, destination);
                return;
            }

            edgeHighlightMaterial.SetTexture("_CameraDepthTexture", depthRT);
            // Sent with SetInt, unlike a float sample distance, so the shader property receives a
            // whole number.
            edgeHighlightMaterial.SetInt("_SampleDistance", _outlineThickness);
            edgeHighlightMaterial.SetVector("_BgColor", _outlineColour);

            Graphics.Blit(source, destination, edgeHighlightMaterial, 0);
        }
    }
}
