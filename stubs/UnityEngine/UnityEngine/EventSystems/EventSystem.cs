// Stand-in for the Unity engine type UnityEngine.EventSystems.EventSystem (not the engine): only what the plug-in uses.
// The first enabled one is current; it holds the selected object and tells the old one it is deselected and the new
// one it is selected (no input module: pointer events reach handlers through ExecuteEvents). Each frame's Update sends
// the selected object its update-selected event.
namespace UnityEngine.EventSystems
{
    public class EventSystem : UIBehaviour
    {
        static readonly System.Collections.Generic.List<EventSystem> m_EventSystems = new System.Collections.Generic.List<EventSystem>();

        public static EventSystem current { get { return m_EventSystems.Count > 0 ? m_EventSystems[0] : null; } }

        public bool sendNavigationEvents = true;

        GameObject m_CurrentSelected;
        bool m_SelectionGuard;
        public GameObject currentSelectedGameObject { get { return m_CurrentSelected; } }

        public void SetSelectedGameObject(GameObject selected)
        {
            if (m_SelectionGuard || selected == m_CurrentSelected) return;
            m_SelectionGuard = true;
            BaseEventData data = new BaseEventData(this);
            ExecuteEvents.Execute<IDeselectHandler>(m_CurrentSelected, data, (h, d) => h.OnDeselect(d));
            m_CurrentSelected = selected;
            ExecuteEvents.Execute<ISelectHandler>(m_CurrentSelected, data, (h, d) => h.OnSelect(d));
            m_SelectionGuard = false;
        }

        void Update()
        {
            ExecuteEvents.Execute<IUpdateSelectedHandler>(m_CurrentSelected, new BaseEventData(this), (h, d) => h.OnUpdateSelected(d));
        }

        protected override void OnEnable()
        {
            base.OnEnable();
            m_EventSystems.Add(this);
        }

        protected override void OnDisable()
        {
            m_EventSystems.Remove(this);
            base.OnDisable();
        }
    }
}
