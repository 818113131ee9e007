// Stand-in for the Unity engine type UnityEngine.EventSystems.IPointerDownHandler (not the engine): only what the plug-in uses.
namespace UnityEngine.EventSystems
{
    public interface IPointerDownHandler : IEventSystemHandler
    {
        void OnPointerDown(PointerEventData eventData);
    }
}
