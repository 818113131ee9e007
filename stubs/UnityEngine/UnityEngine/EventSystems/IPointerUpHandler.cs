// Stand-in for the Unity engine type UnityEngine.EventSystems.IPointerUpHandler (not the engine): only what the plug-in uses.
namespace UnityEngine.EventSystems
{
    public interface IPointerUpHandler : IEventSystemHandler
    {
        void OnPointerUp(PointerEventData eventData);
    }
}
