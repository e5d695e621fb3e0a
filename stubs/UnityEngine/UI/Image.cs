// Stand-in for UnityEngine.UI.Image (Unity UI package; not available here). Keeps its sprite and settings; nothing is drawn.
namespace UnityEngine.UI
{
    public class Image : MaskableGraphic
    {
        public Sprite sprite { get; set; }
        public bool fillCenter { get; set; } = true;
    }
}
