// Stand-in for UnityEngine.Light, LightType and LightShadows (Unity engine; not available here). Keeps its settings, lights nothing.

namespace UnityEngine
{
    public enum LightType
    {
        Spot = 0,
        Directional = 1,
        Point = 2,
        Area = 3
    }

    public enum LightShadows
    {
        None = 0,
        Hard = 1,
        Soft = 2
    }

    public class Light : Behaviour
    {
        public LightType type { get; set; } = LightType.Point;
        public LightShadows shadows { get; set; }
        public float intensity { get; set; } = 1f;
    }
}
