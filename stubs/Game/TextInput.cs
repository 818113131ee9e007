// Stand-in for the game's TextInput (not the game): the one-line text prompt (sign texts, names),
// open while its panel shows; Enter or Escape closes it.
using TMPro;
using UnityEngine;

public class TextInput : MonoBehaviour
{
    static TextInput m_instance;
    public static TextInput instance => m_instance;

    public GameObject m_panel;
    public TMP_InputField m_inputField;
    public TMP_Text m_topic;

    bool m_visibleFrame;
    TextReceiver m_queuedSign;

    // Opens the prompt on what it edits, with its text, topic and limit.
    public void RequestText(TextReceiver sign, string topic, int charLimit)
    {
        m_queuedSign = sign;
        m_panel.SetActive(true);
        m_topic.text = Localization.instance.Localize(topic);
        m_inputField.characterLimit = charLimit;
        m_inputField.text = sign.GetText();
        m_inputField.ActivateInputField();
    }

    void Awake()
    {
        m_instance = this;
        m_panel = GuiParts.Node(transform, "panel", false);
        m_topic = GuiParts.Text(m_panel.transform, "topic");
        m_inputField = GuiParts.Add<TMP_InputField>(m_panel.transform, "InputField");
    }

    void OnDestroy()
    {
        if (m_instance == this) m_instance = null;
    }

    public static bool IsVisible() => m_instance && m_instance.m_visibleFrame;

    void Update()
    {
        m_visibleFrame = m_panel.activeSelf;
        if (!m_visibleFrame) return;
        if (ZInput.GetKeyDown(KeyCode.Return) || ZInput.GetKeyDown(KeyCode.KeypadEnter)) OnEnter();
        else if (ZInput.GetKeyDown(KeyCode.Escape)) OnCancel();
    }

    public void OnEnter()
    {
        m_queuedSign?.SetText(m_inputField.text);
        OnCancel();
    }

    public void OnCancel()
    {
        m_queuedSign = null;
        m_panel.SetActive(false);
    }
}
