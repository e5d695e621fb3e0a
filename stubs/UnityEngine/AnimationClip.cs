// Stand-in for UnityEngine.AnimationClip (Unity engine; not available here).
namespace UnityEngine
{
    public class AnimationClip : Object
    {
    }
}
