/*
 * Post effect on a camera that draws outlines from a depth texture rendered by a second camera.
 * OnEnable and Update keep a screen-sized depth render texture as that camera's target.
 * OnRenderImage passes the texture and the outline settings to a shader material and blits the
 * frame through it, copying the frame unchanged when CheckResources reports no support.
 */
using System;
using UnityEngine;

namespace Assets.Code.EdgeDetection
{
    [ExecuteInEditMode]
    [RequireComponent(typeof(Camera))]
    [AddComponentMenu("Image Effects/Edge Detection/Edge Highlighter")]
    public class EdgeHighlighter : UnityStandardAssets.ImageEffects.PostEffectsBase
    {
        [Header("Configuration")]
        [SerializeField]
        private Shader edgeHighlightShader;
        private Material edgeHighlightMaterial;

        [SerializeField]
        private Camera DepthCamera;
        private RenderTexture depthRT;
        private bool cameraFlagsSet;

        // Camera metrics to update the config if needed
        private int currentWidth;
        private int currentHeight;

        [Header("Outline")]
        [Range(1f, 10f)]
        public int OutlineThickness = 1;

        public Color OutlineColour = Color.white;

        /// <summary>
        /// Called before each frame's effect; it builds or reuses the material and makes sure this
        /// camera renders depth.
        /// </summary>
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
            GetComponent<Camera>().depthTextureMode |= DepthTextureMode.Depth;
        }

        void OnEnable()
        {
            CreateDepthTarget();
            SetCameraFlag();
        }

        void CreateDepthTarget()
        {
            // The texture is detached before release, so the camera is not left targeting a
            // released texture.
            DepthCamera.targetTexture = null;
            if (depthRT != null)
            {
                depthRT.Release();
            }

            // 24-bit depth buffer matching the screen; its size is recorded so Update can detect a
            // resize.
            depthRT = new RenderTexture(Screen.width, Screen.height, 24, RenderTextureFormat.Depth, RenderTextureReadWrite.Default);
            DepthCamera.targetTexture = depthRT;
            currentHeight = Screen.height;
            currentWidth = Screen.width;
        }

        void Update()
        {
            if (currentWidth != Screen.width || currentHeight != Screen.height){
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
            // The thickness is passed as the shader's sample distance and the colour as _BgColor.
            edgeHighlightMaterial.SetFloat("_SampleDistance", OutlineThickness);
            edgeHighlightMaterial.SetVector("_BgColor", OutlineColour);

            // Renders with pass 0 of the material.
            Graphics.Blit(source, destination, edgeHighlightMaterial, 0);
        }
    }
}
