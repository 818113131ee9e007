// Stand-in for the Unity engine type UnityEngine.EventSystems.IPointerExitHandler (not the engine): only what the plug-in uses.
namespace UnityEngine.EventSystems
{
    public interface IPointerExitHandler : IEventSystemHandler
    {
        void OnPointerExit(PointerEventData eventData);
    }
}
