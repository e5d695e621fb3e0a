// Stand-in for UnityEngine.AudioClip (Unity engine; not available here).
namespace UnityEngine
{
    public class AudioClip : Object
    {
    }
}
