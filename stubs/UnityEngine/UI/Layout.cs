// Stand-in for the UnityEngine.UI layout components (Unity UI package; not available here). They keep their settings; nothing is laid out.
namespace UnityEngine.UI
{
    public class ContentSizeFitter : EventSystems.UIBehaviour
    {
        public enum FitMode
        {
            Unconstrained,
            MinSize,
            PreferredSize
        }

        public FitMode horizontalFit { get; set; }
    }

    public class LayoutElement : EventSystems.UIBehaviour
    {
        public float minHeight { get; set; } = -1f;
    }

    public class ScrollRect : EventSystems.UIBehaviour
    {
    }

    public class CanvasScaler : EventSystems.UIBehaviour
    {
    }
}
