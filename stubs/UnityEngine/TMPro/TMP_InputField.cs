// Stand-in for the Unity engine type TMPro.TMP_InputField (not the engine): only what the plug-in uses.
// Holds the text (cut to characterLimit) and shows it in its text component (masked for passwords, placeholder while
// empty); a change invokes onValueChanged. ActivateInputField gives it focus, DeactivateInputField takes it away and
// invokes onEndEdit; it is focused while selected in the EventSystem. While focused it takes the text typed each frame
// (Input.inputString) at the caret. Escape, read in the event system's update of the selected object, ends the edit and
// drops the selection.
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace TMPro
{
    public class TMP_InputField : Selectable, ISelectHandler, IDeselectHandler, IUpdateSelectedHandler
    {
        public enum ContentType { Standard = 0, Password = 7 }
        public enum CharacterValidation { None = 0, Digit = 1, Integer = 2, Name = 5 }
        public enum LineType { SingleLine = 0 }

        public delegate char OnValidateInput(string text, int charIndex, char addedChar);

        public class SubmitEvent : UnityEvent<string> { }
        public class OnChangeEvent : UnityEvent<string> { }

        protected string m_Text = "";
        bool m_AllowInput;
        int m_CharacterLimit;
        ContentType m_ContentType = ContentType.Standard;
        int m_StringPosition, m_StringSelectPosition;
        TMP_Text m_TextComponent;
        float m_PointSize;
        TMP_FontAsset m_FontAsset;

        public OnChangeEvent onValueChanged { get; set; } = new OnChangeEvent();
        public SubmitEvent onEndEdit { get; set; } = new SubmitEvent();
        public OnValidateInput onValidateInput { get; set; }
        public TMP_InputValidator inputValidator { get; set; }

        public CharacterValidation characterValidation { get; set; }
        public LineType lineType { get; set; }
        public char asteriskChar { get; set; } = '*';
        public bool richText { get; set; } = true;
        public bool onFocusSelectAll { get; set; } = true;
        /// <summary>
        /// customCaretColor, caretColor, caretWidth, selectionColor and textViewport are only
        /// stored here, and nothing draws a caret or selection, unlike TMP.
        /// </summary>
        public bool customCaretColor { get; set; }
        public Color caretColor { get; set; } = new Color(50f / 255f, 50f / 255f, 50f / 255f, 1f);
        public int caretWidth { get; set; } = 1;
        public Color selectionColor { get; set; } = new Color(168f / 255f, 206f / 255f, 255f / 255f, 192f / 255f);
        public RectTransform textViewport { get; set; }
        public Graphic placeholder { get; set; }

        public bool isFocused { get { return m_AllowInput; } }

        public string text { get { return m_Text; } set { SetText(value); } }

        public int characterLimit
        {
            get { return m_CharacterLimit; }
            set { m_CharacterLimit = Mathf.Max(0, value); SetText(m_Text); }
        }

        public ContentType contentType { get { return m_ContentType; } set { m_ContentType = value; ForceLabelUpdate(); } }

        public TMP_Text textComponent { get { return m_TextComponent; } set { m_TextComponent = value; ApplyFont(); ForceLabelUpdate(); } }

        public float pointSize { get { return m_PointSize; } set { m_PointSize = Mathf.Max(0f, value); ApplyFont(); } }

        public TMP_FontAsset fontAsset { get { return m_FontAsset; } set { m_FontAsset = value; ApplyFont(); } }

        public int stringPosition
        {
            get { return m_StringPosition; }
            set { m_StringPosition = Mathf.Clamp(value, 0, m_Text.Length); m_StringSelectPosition = m_StringPosition; }
        }

        public int selectionStringAnchorPosition
        {
            get { return m_StringSelectPosition; }
            set { m_StringSelectPosition = Mathf.Clamp(value, 0, m_Text.Length); }
        }

        void SetText(string value)
        {
            value = value ?? "";
            if (m_CharacterLimit > 0 && value.Length > m_CharacterLimit) value = value.Substring(0, m_CharacterLimit);
            if (m_Text == value) return;
            m_Text = value;
            m_StringPosition = Mathf.Min(m_StringPosition, value.Length);
            m_StringSelectPosition = Mathf.Min(m_StringSelectPosition, value.Length);
            ForceLabelUpdate();
            onValueChanged.Invoke(m_Text);
        }

        void ApplyFont()
        {
            if (m_TextComponent == null) return;
            if (m_FontAsset != null) m_TextComponent.font = m_FontAsset;
            if (m_PointSize > 0f) m_TextComponent.fontSize = m_PointSize;
            if (placeholder is TMP_Text ph)
            {
                if (m_FontAsset != null) ph.font = m_FontAsset;
                if (m_PointSize > 0f) ph.fontSize = m_PointSize;
            }
        }

        // Shows the text (as asterisks for a password) in the text component, and the placeholder only while empty.
        public void ForceLabelUpdate()
        {
            if (m_TextComponent != null)
                m_TextComponent.text = m_ContentType == ContentType.Password ? new string(asteriskChar, m_Text.Length) : m_Text;
            if (placeholder != null) placeholder.enabled = m_Text.Length == 0;
        }

        /// <summary>
        /// Focus is given at once, even with no text component, whereas TMP returns when there is
        /// no text component and otherwise only sets a flag that activates the field on its next
        /// LateUpdate.
        /// </summary>
        public void ActivateInputField()
        {
            if (!isActiveAndEnabled || !IsInteractable() || m_AllowInput) return;
            m_AllowInput = true;
            m_StringPosition = m_Text.Length;
            m_StringSelectPosition = onFocusSelectAll ? 0 : m_StringPosition;
            if (EventSystem.current != null) EventSystem.current.SetSelectedGameObject(gameObject);
        }

        public void DeactivateInputField(bool clearSelection = false)
        {
            if (!m_AllowInput) return;
            m_AllowInput = false;
            if (clearSelection) m_StringSelectPosition = m_StringPosition;
            onEndEdit.Invoke(m_Text);
        }

        // A backspace removes the selection or the character before the caret; Enter ends a single-line edit; any other
        // character passes onValidateInput (or the digit check) and the character limit, and replaces the selection.
        protected virtual void LateUpdate()
        {
            if (!m_AllowInput) return;
            foreach (char typed in Input.inputString)
            {
                int from = Mathf.Min(m_StringPosition, m_StringSelectPosition), to = Mathf.Max(m_StringPosition, m_StringSelectPosition);
                if (typed == '\b')
                {
                    if (from == to && from > 0) from--;
                    Replace(from, to, "");
                    continue;
                }
                if ((typed == '\n' || typed == '\r') && lineType == LineType.SingleLine)
                {
                    DeactivateInputField();
                    return;
                }
                string rest = m_Text.Remove(from, to - from);
                char c = onValidateInput != null ? onValidateInput(rest, from, typed) : Validate(from, typed);
                if (c == '\0' || (m_CharacterLimit > 0 && rest.Length >= m_CharacterLimit)) continue;
                Replace(from, to, c.ToString());
            }
        }

        /// <summary>
        /// Digit accepts any Unicode decimal digit through char.IsDigit, where TMP takes only 0 to
        /// 9. Name passes every character unchanged, where TMP keeps only letters, spaces and
        /// apostrophes and capitalizes words.
        /// </summary>
        char Validate(int pos, char c)
        {
            if (characterValidation == CharacterValidation.Digit) return char.IsDigit(c) ? c : '\0';
            if (characterValidation == CharacterValidation.Integer) return char.IsDigit(c) || (c == '-' && pos == 0) ? c : '\0';
            return c;
        }

        void Replace(int from, int to, string with)
        {
            string t = m_Text.Remove(from, to - from).Insert(from, with);
            m_StringPosition = m_StringSelectPosition = from + with.Length;
            SetText(t);
        }

        public void OnUpdateSelected(BaseEventData eventData)
        {
            if (!m_AllowInput || !Input.WasDown(KeyCode.Escape)) return;
            DeactivateInputField();
            EventSystem.current.SetSelectedGameObject(null);
        }

        public void OnSelect(BaseEventData eventData) { ActivateInputField(); }

        public void OnDeselect(BaseEventData eventData) { DeactivateInputField(); }

        protected override void OnDisable()
        {
            DeactivateInputField();
            base.OnDisable();
        }
    }
}
