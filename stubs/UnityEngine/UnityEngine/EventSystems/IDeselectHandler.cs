// Stand-in for the Unity engine type UnityEngine.EventSystems.IDeselectHandler (not the engine): only what the plug-in uses.
namespace UnityEngine.EventSystems
{
    public interface IDeselectHandler : IEventSystemHandler
    {
        void OnDeselect(BaseEventData eventData);
    }
}
