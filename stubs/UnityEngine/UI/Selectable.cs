// Stand-in for UnityEngine.UI.Selectable (Unity UI package; not available here). Keeps its state; nothing is drawn.
namespace UnityEngine.UI
{
    public class Selectable : EventSystems.UIBehaviour
    {
        private Image m_Image;

        public bool interactable { get; set; } = true;

        public ColorBlock colors { get; set; } = new ColorBlock { normalColor = Color.white, highlightedColor = Color.white, colorMultiplier = 1f };

        // Unity's editor points the target graphic at the Image beside the control; here the first read finds it.
        public Image image
        {
            get
            {
                if (m_Image == null)
                    m_Image = GetComponent<Image>();
                return m_Image;
            }
            set { m_Image = value; }
        }

        // No control has keyboard focus here: selecting does nothing.
        public virtual void Select()
        {
        }
    }
}
