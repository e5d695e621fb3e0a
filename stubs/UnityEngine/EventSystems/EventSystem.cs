// Stand-in for UnityEngine.EventSystems.EventSystem (Unity UI package; not available here). No pointer is ever over the UI here.
using System.Collections.Generic;

namespace UnityEngine.EventSystems
{
    public class EventSystem : UIBehaviour
    {
        private static EventSystem s_Current;

        // The scene's event system, made on first use if the scene holds none.
        public static EventSystem current
        {
            get
            {
                if (s_Current == null)
                {
                    s_Current = FindObjectOfType<EventSystem>();
                    if (s_Current == null)
                        s_Current = new GameObject("EventSystem").AddComponent<EventSystem>();
                }
                return s_Current;
            }
            set { s_Current = value; }
        }

        public bool IsPointerOverGameObject()
        {
            return false;
        }

        // Nothing is drawn, so the pointer hits nothing: the list is left empty.
        public void RaycastAll(PointerEventData eventData, List<RaycastResult> raycastResults)
        {
            raycastResults.Clear();
        }
    }
}
