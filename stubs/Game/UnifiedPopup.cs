// Stand-in for the game's UnifiedPopup (not the game): the game's modal message box. Push shows a
// popup (over any shown before it), Pop closes the top one; a yes/no popup's buttons call its
// callbacks.
using System.Collections.Generic;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

public class UnifiedPopup : MonoBehaviour
{
    static UnifiedPopup m_instance;
    readonly Stack<PopupBase> m_popups = new Stack<PopupBase>();
    GameObject m_popup;
    TMP_Text m_header;
    TMP_Text m_text;
    Button m_yes;
    Button m_no;

    void Awake()
    {
        m_instance = this;
        m_popup = GuiParts.Node(transform, "Popup", false);
        m_header = GuiParts.Text(m_popup.transform, "Header");
        m_text = GuiParts.Text(m_popup.transform, "Text");
        m_yes = GuiParts.Button(m_popup.transform, "Yes", () => (m_popups.Peek() as YesNoPopup)?.m_yesCallback?.Invoke());
        m_no = GuiParts.Button(m_popup.transform, "No", () => (m_popups.Peek() as YesNoPopup)?.m_noCallback?.Invoke());
    }

    void OnDestroy()
    {
        if (m_instance == this) m_instance = null;
    }

    public static bool IsVisible() => m_instance && m_instance.m_popup.activeInHierarchy;

    public static void Push(PopupBase popup)
    {
        if (!m_instance) return;
        m_instance.m_popups.Push(popup);
        m_instance.Show();
    }

    public static void Pop()
    {
        if (!m_instance || m_instance.m_popups.Count == 0) return;
        m_instance.m_popups.Pop();
        m_instance.Show();
    }

    void Show()
    {
        m_popup.SetActive(m_popups.Count > 0);
        if (m_popups.Count == 0) return;
        PopupBase top = m_popups.Peek();
        m_header.text = top.m_localizeText ? Localization.instance.Localize(top.m_header) : top.m_header;
        m_text.text = top.m_localizeText ? Localization.instance.Localize(top.m_text) : top.m_text;
    }
}
