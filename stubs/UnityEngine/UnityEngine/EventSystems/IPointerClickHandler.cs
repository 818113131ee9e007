// Stand-in for the Unity engine type UnityEngine.EventSystems.IPointerClickHandler (not the engine): only what the plug-in uses.
namespace UnityEngine.EventSystems
{
    public interface IPointerClickHandler : IEventSystemHandler
    {
        void OnPointerClick(PointerEventData eventData);
    }
}
