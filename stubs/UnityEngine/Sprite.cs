// Stand-in for UnityEngine.Sprite (Unity engine; not available here).

namespace UnityEngine
{
    public class Sprite : Object
    {
    }
}
