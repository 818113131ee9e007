// Stand-in for the game's ServerListGui (not the game): the join tab of the start game panel. It
// keeps the known servers (added by address through the add-server dialog, moved and removed with
// its buttons), filters them by the filter text, shows one row per server and selects the clicked
// one as the server to join.
using System.Collections.Generic;
using GUIFramework;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

public class ServerListGui : MonoBehaviour
{
    static ServerListGui s_instance;

    public Button m_joinGameButton;
    public Button m_serverRefreshButton;
    public Button m_addServerButton;
    public Button m_addServerConfirmButton;
    public Button m_addServerCancelButton;
    public GameObject m_addServerPanel;
    public GuiInputField m_addServerTextInput;
    public GuiInputField m_filterInputField;
    public TMP_Text m_serverCount;
    public TabHandler m_serverListTabHandler;

    Button m_upButton;
    Button m_downButton;
    Button m_removeButton;
    readonly List<ServerListEntryData> m_serverList = new List<ServerListEntryData>();
    List<ServerListEntryData> m_filteredList = new List<ServerListEntryData>();
    bool m_filteredListOutdated;
    bool m_buttonsOutdated = true;
    ConnectIcons m_connectIcons = new ConnectIcons();
    RectTransform m_serverListRoot;
    readonly List<GameObject> m_serverListElements = new List<GameObject>();
    string m_lastFilter = "";

    void Awake()
    {
        s_instance = this;
        m_serverListTabHandler = GuiParts.Add<TabHandler>(transform, "Tabs");
        // Only a Favorites tab is created, unlike the game's panel, which also has recent, friends
        // and community server tabs.
        m_serverListTabHandler.m_tabs.Add(new TabHandler.Tab { m_button = GuiParts.Button(m_serverListTabHandler.transform, "Favorites", null) });
        m_serverListRoot = GuiParts.Rect(transform, "ServerList");
        m_filterInputField = GuiParts.Add<GuiInputField>(transform, "Filter");
        m_filterInputField.placeholder = GuiParts.Text(m_filterInputField.transform, "Placeholder", "$menu_filter");
        m_serverCount = GuiParts.Text(transform, "ServerCount");
        m_joinGameButton = GuiParts.Button(transform, "Join", OnJoinGame);
        // Refresh here only re-runs the filter over the servers added in this session, while the
        // game's button asks for the server lists again.
        m_serverRefreshButton = GuiParts.Button(transform, "Refresh", () => m_filteredListOutdated = true);
        m_addServerButton = GuiParts.Button(transform, "AddServer", () => m_addServerPanel.SetActive(true));
        m_upButton = GuiParts.Button(transform, "Up", () => MoveSelected(-1));
        m_downButton = GuiParts.Button(transform, "Down", () => MoveSelected(1));
        m_removeButton = GuiParts.Button(transform, "Remove", () => MoveSelected(0));
        m_addServerPanel = GuiParts.Node(transform, "AddServerPanel", false);
        m_addServerTextInput = GuiParts.Add<GuiInputField>(m_addServerPanel.transform, "Address");
        m_addServerTextInput.placeholder = GuiParts.Text(m_addServerTextInput.transform, "Placeholder");
        m_addServerConfirmButton = GuiParts.Button(m_addServerPanel.transform, "Confirm", OnAddServerConfirm);
        m_addServerCancelButton = GuiParts.Button(m_addServerPanel.transform, "Cancel", () => m_addServerPanel.SetActive(false));
    }

    void OnDestroy()
    {
        if (s_instance == this) s_instance = null;
    }

    void Update()
    {
        if (m_filterInputField.text != m_lastFilter)
        {
            m_lastFilter = m_filterInputField.text;
            m_filteredListOutdated = true;
        }
        m_addServerConfirmButton.interactable = m_addServerTextInput.text.Trim().Length > 0;
        m_joinGameButton.interactable = FejdStartup.instance && FejdStartup.instance.HasServerToJoin();
        if (m_filteredListOutdated)
        {
            FilterList();
            m_buttonsOutdated = true;
        }
        if (m_buttonsOutdated) UpdateServerListGuiInternal(false);
    }

    public void FilterList()
    {
        m_filteredList.Clear();
        string filter = m_filterInputField.text.Trim().ToLowerInvariant();
        foreach (ServerListEntryData e in m_serverList)
            if (filter.Length == 0 || e.m_serverName.ToLowerInvariant().Contains(filter)) m_filteredList.Add(e);
        m_filteredListOutdated = false;
        m_serverCount.text = m_filteredList.Count + " / " + m_serverList.Count;
    }

    public static void UpdateServerListGuiStatic()
    {
        if (s_instance) s_instance.UpdateServerListGuiInternal(false);
    }

    void UpdateServerListGuiInternal(bool centerSelection)
    {
        m_buttonsOutdated = false;
        foreach (GameObject go in m_serverListElements) Destroy(go);
        m_serverListElements.Clear();
        foreach (ServerListEntryData e in m_filteredList)
        {
            ServerListEntryData entry = e;
            Button row = GuiParts.Button(m_serverListRoot, "ServerElement", () => FejdStartup.instance.SetServerToJoin(entry.m_joinData));
            row.GetComponentInChildren<TMP_Text>().text = e.m_serverName;
            m_serverListElements.Add(row.gameObject);
        }
    }

    void OnAddServerConfirm()
    {
        string address = m_addServerTextInput.text.Trim();
        if (address.Length == 0) return;
        m_serverList.Add(new ServerListEntryData(address, new ServerJoinData(address)));
        m_addServerTextInput.text = "";
        m_addServerPanel.SetActive(false);
        m_filteredListOutdated = true;
    }

    // Moves the selected server up (-1) or down (1) in the list, or removes it (0).
    void MoveSelected(int step)
    {
        ServerJoinData selected = FejdStartup.instance ? FejdStartup.instance.GetServerToJoin() : null;
        int i = m_serverList.FindIndex(e => e.m_joinData.Equals(selected));
        if (i < 0) return;
        ServerListEntryData entry = m_serverList[i];
        m_serverList.RemoveAt(i);
        if (step != 0) m_serverList.Insert(Mathf.Clamp(i + step, 0, m_serverList.Count), entry);
        else FejdStartup.instance.SetServerToJoin(null);
        m_filteredListOutdated = true;
    }

    // Only servers in this process could be reached, and a menu has none: the attempt fails.
    void OnJoinGame()
    {
        if (FejdStartup.instance && FejdStartup.instance.HasServerToJoin()) FejdStartup.instance.m_connectionFailedPanel.SetActive(true);
    }
}
