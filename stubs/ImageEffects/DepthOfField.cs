// Stand-in for UnityStandardAssets.ImageEffects.DepthOfField (Unity Standard Assets; not available here). Keeps its settings, draws nothing.
namespace UnityStandardAssets.ImageEffects
{
    public class DepthOfField : PostEffectsBase
    {
        public float focalLength = 10f;
    }
}
