// Stand-in for UnityEngine.UI.RawImage (Unity UI package; not available here). Keeps its texture; nothing is drawn.
namespace UnityEngine.UI
{
    public class RawImage : MaskableGraphic
    {
        public Texture texture { get; set; }
    }
}
