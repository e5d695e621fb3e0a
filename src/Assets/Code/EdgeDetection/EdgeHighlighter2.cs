/*
 * Draws outlines as a camera image effect by passing each frame through a material built from the
 * configured shader, with a texture rendered by a second camera as input. OnEnable creates a
 * screen-sized render texture and makes it DepthCamera's target, and Update rebuilds it whenever
 * the screen size changes. On each OnRenderImage, CheckResources creates or reuses the material.
 * If the platform lacks support, the frame is copied through unchanged. Otherwise the texture,
 * thickness and colour are pushed to the material before the blit. In this variant SetCameraFlag
 * only records a flag and leaves this camera's depth texture mode untouched.
 */
using System;
using UnityEngine;
using UnityStandardAssets.ImageEffects;

namespace Assets.Code.EdgeDetection
{
    [ExecuteInEditMode]
    [RequireComponent(typeof(Camera))]
    [AddComponentMenu("Image Effects/Edge Detection/Edge Highlighter2")]
    public class EdgeHighlighter2 : PostEffectsBase
    {

        /// <summary>
        /// Configuration.  
        /// </summary>
        [Header("Configuration")]
        [SerializeField]
        private Shader edgeHighlightShader;
        /// <summary>
        /// Stays null until CheckShaderAndCreateMaterial builds it on the first CheckResources
        /// call, which then reuses it.
        /// </summary>
        private Material edgeHighlightMaterial = null;

        /// <summary>
        /// Must be assigned in the inspector: CreateDepthTarget dereferences it with no null check.
        /// </summary>
        [SerializeField] private Camera DepthCamera;
        private RenderTexture depthRT;
        private bool cameraFlagsSet = false;

        /// <summary>
        /// Screen size the render texture was created for, so Update can detect a resize.
        /// </summary>
        private int currentWidth;
        private int currentHeight;

        /// <summary>
        /// Outline.
        /// </summary>
        [Header("Outline")]
        [Range(1, 10)]
        public int OutlineThickness = 1;
        public Color OutlineColour = Color.white;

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
        }


        /// <summary>
        /// Allocates the target before the first frame is rendered, so OnRenderImage never binds a
        /// null texture after enabling.
        /// </summary>
        private void OnEnable() {
            CreateDepthTarget();
            SetCameraFlag();
        }

        private void CreateDepthTarget() {
            //Destroy anything allocated
            DepthCamera.targetTexture = null;

            // Releases the old texture's GPU memory before a new one replaces the reference.
            if (depthRT != null) {
                depthRT.Release();
            }

            // A colour texture with no depth buffer, so the shader receives whatever DepthCamera
            // draws as colour.
            depthRT = new RenderTexture(Screen.width, Screen.height, 0, RenderTextureFormat.Default);
            DepthCamera.targetTexture = depthRT;

            currentHeight = Screen.height;
            currentWidth = Screen.width;
        }

        private void Update()
        {
            // For example, going from 1920x1080 to 1280x720 rebuilds the texture at 1280x720 on
            // the next frame.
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

            // Bound under the name the shader samples, so it replaces the camera's own depth
            // texture in this material.
            edgeHighlightMaterial.SetTexture("_CameraDepthTexture", depthRT);
            // The integer thickness is sent as a float; 1 to 10 is the inspector range.
            edgeHighlightMaterial.SetFloat("_SampleDistance", OutlineThickness);
            edgeHighlightMaterial.SetVector("_BgColor", OutlineColour);

            Graphics.Blit(source, destination, edgeHighlightMaterial, 0);
        }
    }
}
