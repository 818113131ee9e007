// Stand-in for the game's TabHandler (not the game): a row of tab buttons, each showing its page;
// the active tab's button is not interactable.
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;

public class TabHandler : MonoBehaviour
{
    [Serializable]
    public class Tab
    {
        public Button m_button;
        public RectTransform m_page;
    }

    public List<Tab> m_tabs = new List<Tab>();
    int m_selected;

    void Start()
    {
        for (int i = 0; i < m_tabs.Count; i++)
        {
            int index = i;
            if (m_tabs[i].m_button) m_tabs[i].m_button.onClick.AddListener(() => SetActiveTab(index));
        }
        SetActiveTab(m_selected);
    }

    public int GetActiveTab() => m_selected;

    public void SetActiveTab(int index, bool forceSelect = false, bool playSound = true)
    {
        if (index < 0 || index >= m_tabs.Count) return;
        m_selected = index;
        for (int i = 0; i < m_tabs.Count; i++)
        {
            if (m_tabs[i].m_page) m_tabs[i].m_page.gameObject.SetActive(i == index);
            if (m_tabs[i].m_button) m_tabs[i].m_button.interactable = i != index;
        }
    }
}
