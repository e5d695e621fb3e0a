// Stand-in for UnityEngine.UI.Graphic (Unity UI package; not available here). Keeps its values; nothing is drawn.
namespace UnityEngine.UI
{
    public abstract class Graphic : EventSystems.UIBehaviour
    {
        private CanvasRenderer m_CanvasRenderer;

        public Color color { get; set; } = Color.white;

        public virtual Material material { get; set; }

        public CanvasRenderer canvasRenderer
        {
            get
            {
                // Made on first read here, while Unity's Graphic requires a CanvasRenderer and
                // gets one added along with it.
                if (m_CanvasRenderer == null)
                {
                    m_CanvasRenderer = GetComponent<CanvasRenderer>();
                    if (m_CanvasRenderer == null)
                        m_CanvasRenderer = gameObject.AddComponent<CanvasRenderer>();
                }
                return m_CanvasRenderer;
            }
        }
    }

    public abstract class MaskableGraphic : Graphic
    {
    }
}
