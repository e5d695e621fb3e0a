// Stand-in for the UnityEngine.EventSystems handler interfaces (Unity UI package; not available here).
namespace UnityEngine.EventSystems
{
    public interface IEventSystemHandler
    {
    }

    public interface IPointerDownHandler : IEventSystemHandler
    {
        void OnPointerDown(PointerEventData eventData);
    }

}
