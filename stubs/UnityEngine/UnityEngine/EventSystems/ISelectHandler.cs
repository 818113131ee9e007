// Stand-in for the Unity engine type UnityEngine.EventSystems.ISelectHandler (not the engine): only what the plug-in uses.
namespace UnityEngine.EventSystems
{
    public interface ISelectHandler : IEventSystemHandler
    {
        void OnSelect(BaseEventData eventData);
    }
}
