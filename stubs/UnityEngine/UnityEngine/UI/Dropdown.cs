// Stand-in for the Unity engine type UnityEngine.UI.Dropdown (not the engine): only what the plug-in uses.
// value picks one of the options, shows it in the caption and invokes onValueChanged; Show builds the list from the
// template (one copy of its item toggle per option, a click picks it) and Hide destroys it.
using System.Collections.Generic;
using UnityEngine.Events;

namespace UnityEngine.UI
{
    public class Dropdown : Selectable
    {
        public class OptionData
        {
            public OptionData() { }
            public OptionData(string text) { this.text = text; }
            public string text { get; set; }
        }

        public class DropdownEvent : UnityEvent<int> { }

        int m_Value;
        GameObject m_Dropdown;

        public RectTransform template { get; set; }
        public Text captionText { get; set; }
        public List<OptionData> options { get; set; } = new List<OptionData>();
        public DropdownEvent onValueChanged { get; set; } = new DropdownEvent();

        public int value
        {
            get { return m_Value; }
            set
            {
                if (value == m_Value || options.Count == 0) return;
                m_Value = Mathf.Clamp(value, 0, options.Count - 1);
                RefreshShownValue();
                onValueChanged.Invoke(m_Value);
            }
        }

        public void RefreshShownValue()
        {
            if (captionText != null)
                captionText.text = m_Value >= 0 && m_Value < options.Count ? options[m_Value].text ?? "" : "";
        }

        public void Show()
        {
            if (!isActiveAndEnabled || !IsInteractable() || m_Dropdown != null || template == null) return;
            m_Dropdown = DropdownList.Build(template, options.Count, m_Value, (item, i) =>
            {
                Text t = item.GetComponentInChildren<Text>(true);
                if (t != null) t.text = options[i].text ?? "";
            }, i => { value = i; Hide(); });
        }

        public void Hide()
        {
            if (m_Dropdown != null) Object.Destroy(m_Dropdown);
            m_Dropdown = null;
        }

        protected override void OnDisable()
        {
            Hide();
            base.OnDisable();
        }
    }
}
