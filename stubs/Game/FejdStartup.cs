// Stand-in for the game's FejdStartup (not the game): the main menu. Awake builds its panels (menu
// list, character select and new character, start game with the world list, world creation, server
// list and server options, credits, change log, settings, EULA, manage saves, dialogs). The start
// path: pick or create a character, Start, pick or create a world, Start (OnWorldStart) enters the
// world: the menu goes and the in-game scene is made (the game's objects from Game.StartWorld plus
// the screens: Hud, InventoryGui, Minimap, Menu, Chat, MessageHud, EnemyHud, StoreGui, TextInput...).
// Stand-in-only members, for the host example and the tests:
//   CreateMainMenu()  makes the start scene (a canvas with this menu, the console, an event system);
//   StartWorld(...)   enters a world directly, as OnWorldStart does, and returns the Game;
//   CreateConsole()   makes the console and the popup box (kept across scenes) if there is none.
using System.Collections.Generic;
using GUIFramework;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

public class FejdStartup : MonoBehaviour
{
    static FejdStartup m_instance;
    public static FejdStartup instance => m_instance;

    public GameObject m_mainMenu;
    public GameObject m_ndaPanel;
    public GameObject m_loading;
    public GameObject m_menuList;
    public GameObject m_cinematicsMenuList;
    public GameObject m_characterSelectScreen;
    public GameObject m_selectCharacterPanel;
    public GameObject m_newCharacterPanel;
    public GameObject m_newCharacterError;
    public GameObject m_startGamePanel;
    public GameObject m_createWorldPanel;
    public GameObject m_worldListPanel;
    public GameObject m_serverListPanel;
    public GameObject m_creditsPanel;
    public GameObject m_connectionFailedPanel;
    public GameObject m_removeWorldDialog;
    public GameObject m_removeCharacterDialog;
    public GameObject m_changeLog;
    public GameObject m_moddedText;
    public GameObject m_merchStoreButtonParent;
    public GameObject m_showChangelogButton;
    public GameObject m_showEulaButton;
    public GameObject m_showLogButton;
    public GameObject m_playerPrefab;
    public GameObject m_mainCamera;
    public GameObject m_settingsPrefab;
    public TMP_Text m_versionLabel;
    public TMP_Text m_csName;
    public TMP_Text m_csFileSource;
    public TMP_Text m_removeWorldName;
    public TMP_Text m_passwordError;
    public Button m_csStartButton;
    public Button m_csNewBigButton;
    public Button m_csLeftButton;
    public Button m_csRightButton;
    public Button m_csNewCharacterDone;
    public Button m_csNewCharacterCancel;
    public Button m_newWorldDone;
    public Button m_worldStart;
    public Button m_serverOptionsButton;
    public GuiInputField m_csNewCharacterName;
    public GuiInputField m_newWorldName;
    public GuiInputField m_newWorldSeed;
    public GuiInputField m_serverPassword;
    public Toggle m_openServerToggle;
    public Toggle m_publicServerToggle;
    public Toggle m_crossplayServerToggle;
    public Transform m_characterPreviewPoint;
    public RectTransform m_worldListRoot;
    public EulaWindow m_eulaWindow;
    public ManageSavesMenu m_manageSavesMenu;
    public ServerOptionsGUI m_serverOptions;

    GameObject m_settingsPopup;
    GameObject m_newWorldNameTip;
    Button m_csNewButton;
    GameObject m_playerInstance;
    /// <summary>
    /// Characters live only in this list for as long as the menu lives, so nothing is loaded from
    /// disk or saved to it. The game's menu reads its character profiles from save files and writes
    /// a new one when a character is made.
    /// </summary>
    readonly List<PlayerProfile> m_profiles = new List<PlayerProfile>();
    int m_profileIndex;
    /// <summary>
    /// Worlds, like characters, exist only in this list while the menu lives. The game's menu lists
    /// the worlds found among its saves.
    /// </summary>
    readonly List<World> m_worlds = new List<World>();
    World m_world;
    ServerJoinData m_joinServer;

    // Stand-in only --------------------------------------------------------------------------

    public static FejdStartup CreateMainMenu()
    {
        CreateConsole();
        GameObject root = new GameObject("_GameMenu");
        return GuiRoot(root.transform).AddComponent<FejdStartup>();
    }

    public static Game StartWorld(string playerName = "Player", string worldName = "World", bool openServer = false, string password = "")
    {
        if (m_instance) DestroyImmediate(m_instance.transform.root.gameObject);
        CreateConsole();
        return Game.StartWorld(playerName, worldName, openServer, password, AddScreens);
    }

    public static Console CreateConsole()
    {
        if (Console.instance) return Console.instance;
        GameObject root = new GameObject("_Console");
        DontDestroyOnLoad(root);
        Transform gui = GuiRoot(root.transform).transform;
        GuiParts.FullScreen<UnifiedPopup>(gui, "UnifiedPopup");
        return GuiParts.FullScreen<Console>(gui, "Console");
    }

    // A canvas under the scene root; an event system comes along while there is none.
    static GameObject GuiRoot(Transform sceneRoot)
    {
        if (!EventSystem.current)
        {
            GameObject es = new GameObject("EventSystem");
            DontDestroyOnLoad(es);
            es.AddComponent<EventSystem>();
        }
        GameObject gui = GuiParts.Node(sceneRoot, "GUI");
        gui.AddComponent<Canvas>();
        gui.AddComponent<GuiScaler>();
        return gui;
    }

    // The screens of the in-game scene, in the game's GUI canvas.
    static void AddScreens(GameObject sceneRoot)
    {
        Transform gui = GuiRoot(sceneRoot.transform).transform;
        GuiParts.FullScreen<Hud>(gui, "Hud");
        GuiParts.FullScreen<MessageHud>(gui, "MessageHud");
        GuiParts.FullScreen<EnemyHud>(gui, "EnemyHud");
        GuiParts.FullScreen<DamageText>(gui, "DamageText");
        GuiParts.FullScreen<Minimap>(gui, "Minimap");
        GuiParts.FullScreen<KeyHints>(gui, "KeyHints");
        GuiParts.FullScreen<InventoryGui>(gui, "Inventory_screen");
        GuiParts.FullScreen<StoreGui>(gui, "Store_Screen");
        GuiParts.FullScreen<PlayerCustomizaton>(gui, "BarberGui");
        GuiParts.FullScreen<Chat>(gui, "Chat");
        GuiParts.FullScreen<TextInput>(gui, "TextInput");
        GuiParts.FullScreen<ConnectPanel>(gui, "ConnectPanel");
        GuiParts.FullScreen<JoinCode>(gui, "JoinCode");
        GuiParts.FullScreen<Menu>(gui, "Menu");
    }

    // The game ------------------------------------------------------------------------------

    void Awake()
    {
        m_instance = this;
        Transform t = transform;
        m_mainCamera = GuiParts.Node(t, "Main Camera");
        m_mainCamera.AddComponent<Camera>();
        m_playerPrefab = GameData.PlayerPrefab();
        // The start scene's item database (the new character's hairs and beards come from it),
        // filled from the game data before it wakes.
        GameObject db = new GameObject("ObjectDB");
        db.SetActive(false);
        db.transform.SetParent(t.root, false);
        GameData.Fill(db.AddComponent<ObjectDB>());
        db.SetActive(true);
        m_characterPreviewPoint = GuiParts.Node(t, "CharacterPreviewPoint").transform;
        // The label holds fixed text here, whereas the game's menu writes its version number into
        // it.
        m_versionLabel = GuiParts.Text(t, "Version", "stand-in");
        m_ndaPanel = GuiParts.Node(t, "NDA", false);
        m_loading = GuiParts.Node(t, "Loading", false);
        m_connectionFailedPanel = GuiParts.Node(t, "ConnectionFailed", false);
        m_moddedText = GuiParts.Node(t, "Modded", false);
        m_changeLog = GuiParts.Node(t, "Changelog", false);
        GuiParts.Art(m_changeLog, "woodpanel");
        GuiParts.Text(m_changeLog.transform, "Topic", "$menu_changelog");
        GuiParts.Text(GuiParts.Rect(m_changeLog.transform, "PatchlogScroll"), "Text");
        m_creditsPanel = GuiParts.Node(t, "Credits", false);
        GuiParts.Art(m_creditsPanel, "woodpanel");
        GuiParts.Text(m_creditsPanel.transform, "Title", "$menu_credits").fontSize = 60f;
        GuiParts.Text(m_creditsPanel.transform, "Text");
        GuiParts.Art(GuiParts.Button(m_creditsPanel.transform, "Back", OnCreditsBack).gameObject, "button");

        m_mainMenu = GuiParts.Node(t, "MainMenu", false);
        Transform main = m_mainMenu.transform;
        m_menuList = GuiParts.Node(main, "MenuList");
        GuiParts.Button(m_menuList.transform, "Start game", OnStartGame);
        GuiParts.Button(m_menuList.transform, "Settings", OnButtonSettings);
        GuiParts.Button(m_menuList.transform, "Credits", OnCredits);
        m_cinematicsMenuList = GuiParts.Node(main, "CinematicsMenuList", false);
        m_showChangelogButton = GuiParts.Button(main, "ShowChangelog", OnButtonShowChangelog).gameObject;
        // These three buttons get a null handler, so clicking them does nothing. In the game, the
        // EULA and log buttons open their windows.
        m_showEulaButton = GuiParts.Button(main, "ShowEula", null).gameObject;
        m_showLogButton = GuiParts.Button(main, "ShowLog", null).gameObject;
        m_merchStoreButtonParent = GuiParts.Button(main, "MerchStore", null).gameObject;

        m_characterSelectScreen = GuiParts.Node(t, "CharacterSelection", false);
        Transform cs = m_characterSelectScreen.transform;
        m_selectCharacterPanel = GuiParts.Node(cs, "SelectCharacter");
        Transform sel = m_selectCharacterPanel.transform;
        m_csName = GuiParts.Text(sel, "CharacterName");
        m_csFileSource = GuiParts.Text(sel, "source");
        m_csLeftButton = GuiParts.Button(sel, "Left", OnCharacterLeft);
        m_csRightButton = GuiParts.Button(sel, "Right", OnCharacterRight);
        m_csStartButton = GuiParts.Button(sel, "Start", OnCharacterStart);
        m_csNewBigButton = GuiParts.Button(sel, "NewBig", OnCharacterNew);
        m_csNewButton = GuiParts.Button(sel, "New", OnCharacterNew);
        GuiParts.Button(sel, "Back", OnSelectCharacterBack);
        m_removeCharacterDialog = GuiParts.Node(sel, "RemoveCharacterDialog", false);
        m_newCharacterPanel = GuiParts.Node(cs, "NewCharacter", false);
        Transform nc = m_newCharacterPanel.transform;
        m_csNewCharacterName = GuiParts.Add<GuiInputField>(nc, "Name");
        m_csNewCharacterName.placeholder = GuiParts.Text(m_csNewCharacterName.transform, "Placeholder");
        m_csNewCharacterDone = GuiParts.Button(nc, "Done", OnNewCharacterDone);
        m_csNewCharacterCancel = GuiParts.Button(nc, "Cancel", OnNewCharacterCancel);
        m_newCharacterError = GuiParts.Node(nc, "Error", false);
        GuiParts.Text(m_newCharacterError.transform, "Text");
        GuiParts.Add<PlayerCustomizaton>(nc, "Customization");

        m_startGamePanel = GuiParts.Node(t, "StartGame", false);
        Transform sg = m_startGamePanel.transform;
        TabHandler tabs = GuiParts.Add<TabHandler>(sg, "Tabs");
        m_worldListPanel = GuiParts.Node(sg, "WorldList");
        m_worldListRoot = GuiParts.Rect(m_worldListPanel.transform, "List");
        m_worldStart = GuiParts.Button(m_worldListPanel.transform, "Start", OnWorldStart);
        GuiParts.Button(m_worldListPanel.transform, "New world", OnWorldNew);
        GuiParts.Button(m_worldListPanel.transform, "Remove", OnWorldRemove);
        GuiParts.Button(m_worldListPanel.transform, "ManageSaves", () => m_manageSavesMenu.gameObject.SetActive(true));
        GuiParts.Button(m_worldListPanel.transform, "Back", OnStartGameBack);
        m_openServerToggle = GuiParts.Add<Toggle>(m_worldListPanel.transform, "OpenServer");
        m_publicServerToggle = GuiParts.Add<Toggle>(m_worldListPanel.transform, "PublicServer");
        m_crossplayServerToggle = GuiParts.Add<Toggle>(m_worldListPanel.transform, "Crossplay");
        m_serverPassword = GuiParts.Add<GuiInputField>(m_worldListPanel.transform, "Password");
        m_passwordError = GuiParts.Text(m_worldListPanel.transform, "PasswordError");
        m_serverOptionsButton = GuiParts.Button(m_worldListPanel.transform, "ServerOptions", OnServerOptions);
        m_removeWorldDialog = GuiParts.Node(sg, "RemoveWorldDialog", false);
        m_removeWorldName = GuiParts.Text(m_removeWorldDialog.transform, "Name");
        GuiParts.Button(m_removeWorldDialog.transform, "Yes", OnButtonRemoveWorldYes);
        GuiParts.Button(m_removeWorldDialog.transform, "No", OnButtonRemoveWorldNo);
        m_serverListPanel = GuiParts.Node(sg, "ServerList", false);
        GuiParts.Add<ServerListGui>(m_serverListPanel.transform, "ServerListGui");
        GuiParts.Button(m_serverListPanel.transform, "Back", OnStartGameBack);
        tabs.m_tabs.Add(new TabHandler.Tab { m_button = GuiParts.Button(tabs.transform, "$menu_start", null), m_page = (RectTransform)m_worldListPanel.transform });
        tabs.m_tabs.Add(new TabHandler.Tab { m_button = GuiParts.Button(tabs.transform, "$menu_join", null), m_page = (RectTransform)m_serverListPanel.transform });
        m_createWorldPanel = GuiParts.Node(t, "CreateWorld", false);
        Transform cw = GuiParts.Rect(m_createWorldPanel.transform, "panel");
        GuiParts.Text(cw, "topic", "$menu_newworld");
        GuiParts.Text(cw, "name", "$menu_worldname");
        m_newWorldName = GuiParts.Add<GuiInputField>(cw, "Name");
        m_newWorldName.placeholder = GuiParts.Text(m_newWorldName.transform, "Placeholder");
        m_newWorldNameTip = GuiParts.Node(cw, "name_tip");
        GuiParts.Text(m_newWorldNameTip.transform, "Text", "$menu_needname");
        GuiParts.Text(cw, "seed", "$menu_seed");
        m_newWorldSeed = GuiParts.Add<GuiInputField>(cw, "Seed");
        m_newWorldDone = GuiParts.Button(cw, "Done", OnNewWorldDone);
        GuiParts.Button(cw, "Cancel", OnNewWorldBack);
        m_serverOptions = GuiParts.Add<ServerOptionsGUI>(t, "ServerOptions");
        m_serverOptions.gameObject.SetActive(false);

        m_eulaWindow = GuiParts.Add<EulaWindow>(t, "Eula");
        m_manageSavesMenu = GuiParts.Add<ManageSavesMenu>(t, "ManageSaves");
        m_manageSavesMenu.gameObject.SetActive(false);
        m_settingsPrefab = Valheim.SettingsGui.Settings.Prefab();
    }

    void Start()
    {
        m_mainMenu.SetActive(true);
        m_eulaWindow.Open();
    }

    void OnDestroy()
    {
        if (m_instance == this) m_instance = null;
        if (m_playerInstance) Destroy(m_playerInstance);
    }

    void Update()
    {
        if (m_characterSelectScreen.activeSelf) UpdateCharacterList();
        m_worldStart.interactable = m_world != null;
        m_newWorldDone.interactable = m_newWorldName.text.Trim().Length >= 5;
        m_newWorldNameTip.SetActive(!m_newWorldDone.interactable);
        m_csNewCharacterDone.interactable = m_csNewCharacterName.text.Trim().Length >= 3;
        if (ZInput.GetKeyDown(KeyCode.Escape))
        {
            if (m_settingsPopup) return;
            if (m_creditsPanel.activeSelf) OnCreditsBack();
            else if (m_createWorldPanel.activeSelf) OnNewWorldBack();
            else if (m_startGamePanel.activeSelf) OnStartGameBack();
            else if (m_newCharacterPanel.activeSelf) OnNewCharacterCancel();
            else if (m_characterSelectScreen.activeSelf) OnSelectCharacterBack();
        }
    }

    public Player GetPreviewPlayer() => m_playerInstance ? m_playerInstance.GetComponent<Player>() : null;

    void OnStartGame()
    {
        m_mainMenu.SetActive(false);
        m_characterSelectScreen.SetActive(true);
        m_selectCharacterPanel.SetActive(true);
        m_newCharacterPanel.SetActive(false);
        if (m_profiles.Count == 0) OnCharacterNew();
    }

    void UpdateCharacterList()
    {
        bool any = m_profiles.Count > 0;
        m_csStartButton.gameObject.SetActive(any);
        m_csNewBigButton.gameObject.SetActive(!any);
        m_csNewButton.gameObject.SetActive(any);
        m_csLeftButton.interactable = m_profileIndex > 0;
        m_csRightButton.interactable = m_profileIndex < m_profiles.Count - 1;
        m_csName.text = any ? m_profiles[m_profileIndex].GetName() : "";
        m_csFileSource.text = any ? "$menu_local" : "";
    }

    void OnCharacterLeft() => m_profileIndex = Mathf.Max(0, m_profileIndex - 1);

    void OnCharacterRight() => m_profileIndex = Mathf.Min(m_profiles.Count - 1, m_profileIndex + 1);

    void OnCharacterNew()
    {
        m_selectCharacterPanel.SetActive(false);
        m_newCharacterPanel.SetActive(true);
        m_newCharacterError.SetActive(false);
        m_csNewCharacterName.text = "";
        if (m_playerPrefab && !m_playerInstance)
        {
            m_playerInstance = Instantiate(m_playerPrefab, m_characterPreviewPoint.position, Quaternion.identity);
            m_playerInstance.SetActive(true);
        }
    }

    void OnNewCharacterDone()
    {
        string name = m_csNewCharacterName.text.Trim();
        if (name.Length < 3 || m_profiles.Exists(p => p.GetName() == name))
        {
            m_newCharacterError.SetActive(true);
            return;
        }
        m_profiles.Add(new PlayerProfile(name.ToLowerInvariant(), name, name.GetStableHashCode() & 0x7fffffffL));
        m_profileIndex = m_profiles.Count - 1;
        OnNewCharacterCancel();
    }

    void OnNewCharacterCancel()
    {
        m_newCharacterPanel.SetActive(false);
        m_selectCharacterPanel.SetActive(true);
    }

    void OnSelectCharacterBack()
    {
        m_characterSelectScreen.SetActive(false);
        m_mainMenu.SetActive(true);
    }

    void OnCharacterStart()
    {
        if (m_profiles.Count == 0) return;
        m_characterSelectScreen.SetActive(false);
        m_startGamePanel.SetActive(true);
        m_worldListPanel.SetActive(true);
        UpdateWorldList();
    }

    void OnStartGameBack()
    {
        m_startGamePanel.SetActive(false);
        OnStartGame();
    }

    void UpdateWorldList()
    {
        for (int i = m_worldListRoot.childCount - 1; i >= 0; i--) Destroy(m_worldListRoot.GetChild(i).gameObject);
        // One row per world, top to bottom: its name, its seed and a mark on the selected one.
        for (int i = 0; i < m_worlds.Count; i++)
        {
            World world = m_worlds[i];
            Button b = GuiParts.Button(m_worldListRoot, "WorldElement", () => { m_world = world; UpdateWorldList(); });
            ((RectTransform)b.transform).anchoredPosition = new Vector2(0f, -40f * i);
            GuiParts.Text(b.transform, "name", world.m_name);
            GuiParts.Text(b.transform, "seed", world.m_seedName);
            GuiParts.Node(b.transform, "selected", world == m_world);
        }
    }

    void OnWorldNew()
    {
        m_createWorldPanel.SetActive(true);
        m_newWorldName.text = "";
        m_newWorldSeed.text = World.GenerateSeed();
    }

    void OnNewWorldDone()
    {
        string name = m_newWorldName.text.Trim();
        if (name.Length < 5) return;
        m_world = new World(name, m_newWorldSeed.text);
        m_worlds.Add(m_world);
        m_createWorldPanel.SetActive(false);
        UpdateWorldList();
    }

    public void OnNewWorldBack() => m_createWorldPanel.SetActive(false);

    void OnWorldRemove()
    {
        if (m_world == null) return;
        m_removeWorldName.text = m_world.m_name;
        m_removeWorldDialog.SetActive(true);
    }

    public void OnButtonRemoveWorldYes()
    {
        m_worlds.Remove(m_world);
        m_world = null;
        m_removeWorldDialog.SetActive(false);
        UpdateWorldList();
    }

    public void OnButtonRemoveWorldNo() => m_removeWorldDialog.SetActive(false);

    void OnServerOptions() => m_serverOptions.gameObject.SetActive(true);

    public void OnServerOptionsDone() => m_serverOptions.gameObject.SetActive(false);

    public void OnServerOptionsCancel() => m_serverOptions.gameObject.SetActive(false);

    // The start-game path: leaves the menu and enters the selected world with the selected character.
    void OnWorldStart()
    {
        if (m_world == null || m_profiles.Count == 0) return;
        m_loading.SetActive(true);
        // Only the open-server toggle and the password reach StartWorld; the public and crossplay
        // toggles and the server options are not read. The game's menu passes those settings on to
        // its networking before it loads the in-game scene.
        StartWorld(m_profiles[m_profileIndex].GetName(), m_world.m_name, m_openServerToggle.isOn, m_serverPassword.text);
    }

    public bool HasServerToJoin() => m_joinServer != null;

    public ServerJoinData GetServerToJoin() => m_joinServer;

    public void SetServerToJoin(ServerJoinData serverData) => m_joinServer = serverData;

    public void OnButtonShowChangelog() => m_changeLog.SetActive(!m_changeLog.activeSelf);

    public void OnCredits()
    {
        m_creditsPanel.SetActive(true);
        m_mainMenu.SetActive(false);
    }

    void OnCreditsBack()
    {
        m_creditsPanel.SetActive(false);
        m_mainMenu.SetActive(true);
    }

    public void OnButtonSettings()
    {
        m_settingsPopup = Instantiate(m_settingsPrefab, transform);
        m_settingsPopup.SetActive(true);
    }
}
