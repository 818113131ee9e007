// Stand-in for the Unity engine type UnityEngine.UI.InputField (not the engine): only what the plug-in uses.
// The older text field: its text is data; onEndEdit is invoked by whoever ends an edit.
using UnityEngine.Events;

namespace UnityEngine.UI
{
    public class InputField : Selectable
    {
        public class SubmitEvent : UnityEvent<string> { }

        string m_Text = "";

        public string text { get { return m_Text; } set { m_Text = value ?? ""; } }
        public SubmitEvent onEndEdit { get; set; } = new SubmitEvent();
    }
}
