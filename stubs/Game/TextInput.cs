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

    public void OnEnter() => m_panel.SetActive(false);

    public void OnCancel() => m_panel.SetActive(false);
}
