// Stand-in for the Unity engine type UnityEngine.EventSystems.IUpdateSelectedHandler (not the engine): the event the
// event system sends each frame to the selected object (a text field reads Escape there).
namespace UnityEngine.EventSystems
{
    public interface IUpdateSelectedHandler : IEventSystemHandler
    {
        void OnUpdateSelected(BaseEventData eventData);
    }
}
