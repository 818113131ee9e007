// Stand-in for the game's EulaWindow (not the game): the licence window the main menu shows until it
// is accepted (once per run here).
using UnityEngine;

public class EulaWindow : MonoBehaviour
{
    public GameObject m_window;
    static bool s_accepted;

    void Awake()
    {
        m_window = GuiParts.Node(transform, "Window", false);
        GuiParts.Art(m_window, "woodpanel");
        GuiParts.Text(m_window.transform, "Text", "$eula_text");
        GuiParts.Art(GuiParts.Button(m_window.transform, "Accept", OnAccept).gameObject, "button");
    }

    public void Open()
    {
        if (!s_accepted) m_window.SetActive(true);
    }

    void OnAccept()
    {
        s_accepted = true;
        m_window.SetActive(false);
    }
}
