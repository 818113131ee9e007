// Stand-in for the game's Console (not the game): the F5 console, a Terminal. While it is open,
// Enter runs the typed line (InputText: echo, then TryRunCommand); Escape or F5 closes it.
// Stand-in-only member: RunLine(line) types a whole line and presses Enter, for the host example
// (each stdin line) and the tests.
using UnityEngine;

public class Console : Terminal
{
    static Console m_instance;
    public static Console instance => m_instance;

    protected override void Awake()
    {
        base.Awake();
        m_instance = this;
        m_chatWindow.gameObject.SetActive(false);
        AddString("Valheim console (stand-in)");
    }

    void OnDestroy()
    {
        if (m_instance == this) m_instance = null;
    }

    public static bool IsVisible() => m_instance && m_instance.m_chatWindow.gameObject.activeInHierarchy;

    void Update()
    {
        if (ZInput.GetKeyDown(KeyCode.F5) || (IsVisible() && ZInput.GetKeyDown(KeyCode.Escape)))
        {
            m_chatWindow.gameObject.SetActive(!m_chatWindow.gameObject.activeSelf);
            if (m_chatWindow.gameObject.activeSelf) m_input.ActivateInputField();
        }
        if (IsVisible() && (ZInput.GetKeyDown(KeyCode.Return) || ZInput.GetKeyDown(KeyCode.KeypadEnter)) && m_input.text.Length > 0)
        {
            InputText();
            m_input.text = "";
        }
    }

    public void RunLine(string line)
    {
        m_input.text = line;
        InputText();
        m_input.text = "";
    }
}
