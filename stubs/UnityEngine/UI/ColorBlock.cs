// Stand-in for UnityEngine.UI.ColorBlock (Unity UI package; not available here).
namespace UnityEngine.UI
{
    public struct ColorBlock
    {
        public Color normalColor { get; set; }
        public Color highlightedColor { get; set; }
        public Color pressedColor { get; set; }
        public float colorMultiplier { get; set; }
    }
}
