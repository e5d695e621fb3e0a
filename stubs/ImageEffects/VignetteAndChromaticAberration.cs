// Stand-in for UnityStandardAssets.ImageEffects.VignetteAndChromaticAberration (Unity Standard Assets; not available here). Keeps its settings, draws nothing.
namespace UnityStandardAssets.ImageEffects
{
    public class VignetteAndChromaticAberration : PostEffectsBase
    {
        public float intensity = 0.036f;
        public float chromaticAberration = 0.2f;
    }
}
