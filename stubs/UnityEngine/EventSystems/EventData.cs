// Stand-in for UnityEngine.EventSystems.BaseEventData, PointerEventData and RaycastResult (Unity UI package; not available here).
namespace UnityEngine.EventSystems
{
    /// <summary>
    /// The event system passed to the constructor is dropped, while Unity's BaseEventData stores
    /// it.
    /// </summary>
    public class BaseEventData
    {
        public BaseEventData(EventSystem eventSystem)
        {
        }
    }

    public class PointerEventData : BaseEventData
    {
        public enum InputButton
        {
            Left = 0,
            Right = 1,
            Middle = 2
        }

        public PointerEventData(EventSystem eventSystem) : base(eventSystem)
        {
        }

        public Vector2 position { get; set; }
        public InputButton button { get; set; }
    }

    public struct RaycastResult
    {
        public GameObject gameObject { get; set; }
    }
}
