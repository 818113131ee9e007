// Stand-in for the game's JoinCode (not the game): the banner with the session's join code, shown
// for a while when the pause menu opens in a session that has one.
using TMPro;
using UnityEngine;

public class JoinCode : MonoBehaviour
{
    public static JoinCode m_instance;

    public GameObject m_root;
    public float m_firstShowDuration = 7f;
    public float m_fadeOutDuration = 3f;
    TMP_Text m_text;
    float m_isVisible;
    bool m_inMenu;

    void Awake()
    {
        m_instance = this;
        m_root = GuiParts.Node(transform, "Root", false);
        m_text = GuiParts.Text(m_root.transform, "Code");
    }

    void OnDestroy()
    {
        if (m_instance == this) m_instance = null;
    }

    public void OnClick() => GUIUtility.systemCopyBuffer = ZPlayFabMatchmaking.JoinCode ?? "";

    void Update()
    {
        string code = ZPlayFabMatchmaking.JoinCode;
        bool menu = Menu.IsVisible();
        if (menu && !m_inMenu && !string.IsNullOrEmpty(code)) m_isVisible = m_firstShowDuration;
        m_inMenu = menu;
        if (!m_inMenu) m_isVisible = Mathf.Max(0f, m_isVisible - Time.unscaledDeltaTime);
        m_root.SetActive(!string.IsNullOrEmpty(code) && (m_inMenu || m_isVisible > 0f));
        m_text.text = code ?? "";
    }
}
