/*
 * Picks the camera's rendering path on Awake: forward when the active quality level is named
 * "Low", deferred shading otherwise.
 */
using UnityEngine;

public class ApplyRenderPath : MonoBehaviour
{

    // Use this for initialization
    void Awake()
    {
        int qualityLevel = QualitySettings.GetQualityLevel();
        string qualityLevelName = QualitySettings.names[qualityLevel];
        var cam = GetComponent<Camera>();
        cam.renderingPath = qualityLevelName == "Low" ? RenderingPath.Forward : RenderingPath.DeferredShading;
    }
}
