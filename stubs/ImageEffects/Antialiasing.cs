// Stand-in for UnityStandardAssets.ImageEffects.Antialiasing (Unity Standard Assets; not available here). Draws nothing.
namespace UnityStandardAssets.ImageEffects
{
    public class Antialiasing : PostEffectsBase
    {
    }
}
