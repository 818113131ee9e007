// Stand-in for the Unity engine type UnityEngine.EventSystems.BaseEventData (not the engine): only what the plug-in uses.
namespace UnityEngine.EventSystems
{
    public class BaseEventData
    {
        protected readonly EventSystem m_EventSystem;
        public BaseEventData(EventSystem eventSystem) { m_EventSystem = eventSystem; }
    }
}
