// Stand-in for the Unity engine type UnityEngine.EventSystems.IDragHandler (not the engine): only what the plug-in uses.
namespace UnityEngine.EventSystems
{
    public interface IDragHandler : IEventSystemHandler
    {
        void OnDrag(PointerEventData eventData);
    }
}
