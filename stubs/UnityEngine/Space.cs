// Stand-in for UnityEngine.Space (Unity engine; not available here).

namespace UnityEngine
{
    public enum Space
    {
        World = 0,
        Self = 1
    }
}
