// Stand-in for UnityEngine.Random (Unity engine; not available here).

namespace UnityEngine
{
    public static class Random
    {
    }
}
