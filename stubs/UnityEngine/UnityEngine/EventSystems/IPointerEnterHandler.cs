// Stand-in for the Unity engine type UnityEngine.EventSystems.IPointerEnterHandler (not the engine): only what the plug-in uses.
namespace UnityEngine.EventSystems
{
    public interface IPointerEnterHandler : IEventSystemHandler
    {
        void OnPointerEnter(PointerEventData eventData);
    }
}
