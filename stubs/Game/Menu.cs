// Stand-in for the game's Menu (not the game): the in-game pause menu. Escape opens it (when no
// other screen is open) and closes it; its dialog offers continue, save, settings, current players,
// logout and quit, the last two through a yes/no dialog.
using TMPro;
using UnityEngine;
using UnityEngine.UI;

public class Menu : MonoBehaviour
{
    enum CloseMenuState { CanBeClosed, SettingsOpen, CurrentPlayersOpen }

    static Menu m_instance;
    public static Menu instance => m_instance;

    public Transform m_root;
    public Transform m_menuDialog;
    public Transform m_quitDialog;
    public Transform m_logoutDialog;
    public GameObject m_settingsPrefab;
    public GameObject m_currentPlayersPrefab;
    public Button m_saveButton;
    public Button m_settingsButton;
    public Button m_playerListButton;
    public Button m_inviteButton;
    public Button m_skipButton;
    public Button m_logoutButton;
    public Button m_quitButton;
    public TMP_Text lastSaveText;

    GameObject m_settingsInstance;
    GameObject m_currentPlayersInstance;
    CloseMenuState m_closeMenuState;
    int m_hiddenFrames = 9999;
    float m_manualSaveCooldownUntil;

    void Awake()
    {
        m_instance = this;
        m_root = GuiParts.Rect(transform, "Menu", false);
        m_menuDialog = GuiParts.Rect(m_root, "MenuDialog");
        GuiParts.Button(m_menuDialog, "Continue", OnClose);
        m_saveButton = GuiParts.Button(m_menuDialog, "Save", OnManualSave);
        m_settingsButton = GuiParts.Button(m_menuDialog, "Settings", OnSettings);
        m_playerListButton = GuiParts.Button(m_menuDialog, "CurrentPlayers", OnCurrentPlayers);
        m_inviteButton = GuiParts.Button(m_menuDialog, "Invite", InviteFriends);
        m_inviteButton.gameObject.SetActive(false);
        m_skipButton = GuiParts.Button(m_menuDialog, "Skip", OnSkip);
        m_skipButton.gameObject.SetActive(false);
        m_logoutButton = GuiParts.Button(m_menuDialog, "Logout", OnLogout);
        m_quitButton = GuiParts.Button(m_menuDialog, "Exit", OnQuit);
        lastSaveText = GuiParts.Text(m_menuDialog, "LastSave");
        lastSaveText.gameObject.SetActive(false);
        m_quitDialog = GuiParts.Rect(m_root, "QuitDialog", false);
        GuiParts.Button(m_quitDialog, "Yes", OnQuitYes);
        GuiParts.Button(m_quitDialog, "No", OnQuitNo);
        m_logoutDialog = GuiParts.Rect(m_root, "LogoutDialog", false);
        GuiParts.Button(m_logoutDialog, "Yes", OnLogoutYes);
        GuiParts.Button(m_logoutDialog, "No", OnLogoutNo);
        m_settingsPrefab = Valheim.SettingsGui.Settings.Prefab();
        m_currentPlayersPrefab = GuiParts.Prefab("CurrentPlayers");
        m_currentPlayersPrefab.AddComponent<SessionPlayerList>();
    }

    public void OnDestroy()
    {
        if (m_instance == this) m_instance = null;
    }

    public static bool IsVisible() => m_instance && m_instance.m_hiddenFrames <= 2;

    public void Show()
    {
        m_root.gameObject.SetActive(true);
        m_menuDialog.gameObject.SetActive(true);
        m_quitDialog.gameObject.SetActive(false);
        m_logoutDialog.gameObject.SetActive(false);
        m_hiddenFrames = 0;
    }

    public void Hide()
    {
        m_root.gameObject.SetActive(false);
        m_closeMenuState = CloseMenuState.CanBeClosed;
    }

    public void Update()
    {
        if (!m_settingsInstance && !m_currentPlayersInstance) m_closeMenuState = CloseMenuState.CanBeClosed;
        bool escape = ZInput.GetKeyDown(KeyCode.Escape) || ZInput.GetButtonDown("JoyMenu");
        if (m_root.gameObject.activeSelf)
        {
            m_hiddenFrames = 0;
            if (!escape || m_closeMenuState != CloseMenuState.CanBeClosed || Feedback.IsVisible()) return;
            if (m_quitDialog.gameObject.activeSelf) OnQuitNo();
            else if (m_logoutDialog.gameObject.activeSelf) OnLogoutNo();
            else Hide();
            return;
        }
        m_hiddenFrames++;
        if (escape && Player.m_localPlayer && !InventoryGui.IsVisible() && !Minimap.IsOpen() && !Console.IsVisible() && !TextInput.IsVisible()
            && !StoreGui.IsVisible() && !Hud.IsPieceSelectionVisible() && !UnifiedPopup.IsVisible() && !PlayerCustomizaton.IsBarberGuiVisible()
            && !Chat.instance.HasFocus())
            Show();
    }

    public void OnClose() => Hide();

    public void OnSettings()
    {
        m_settingsInstance = Instantiate(m_settingsPrefab, transform);
        m_settingsInstance.SetActive(true);
        m_closeMenuState = CloseMenuState.SettingsOpen;
    }

    public void OnCurrentPlayers()
    {
        m_currentPlayersInstance = Instantiate(m_currentPlayersPrefab, transform);
        m_currentPlayersInstance.SetActive(true);
        m_closeMenuState = CloseMenuState.CurrentPlayersOpen;
    }

    public void OnManualSave()
    {
        if (Time.time < m_manualSaveCooldownUntil || Game.instance == null) return;
        Game.instance.SavePlayerProfile(true);
        m_manualSaveCooldownUntil = Time.time + 60f;
        lastSaveText.gameObject.SetActive(true);
        lastSaveText.text = Localization.instance.Localize("$menu_manualsavetime", System.DateTime.Now.ToShortTimeString());
    }

    public void InviteFriends() { }

    public void OnSkip() => Hide();

    public void OnQuit()
    {
        m_quitDialog.gameObject.SetActive(true);
        m_menuDialog.gameObject.SetActive(false);
    }

    // Leaving the game: the world is saved and left, with no start scene after it (the stand-in
    // has no application to end).
    public void OnQuitYes()
    {
        Hide();
        if (Game.instance != null) Game.instance.Logout(true, false);
    }

    public void OnQuitNo()
    {
        m_quitDialog.gameObject.SetActive(false);
        m_menuDialog.gameObject.SetActive(true);
    }

    public void OnLogout()
    {
        m_logoutDialog.gameObject.SetActive(true);
        m_menuDialog.gameObject.SetActive(false);
    }

    public void OnLogoutYes()
    {
        Hide();
        if (Game.instance != null) Game.instance.Logout();
    }

    public void OnLogoutNo()
    {
        m_logoutDialog.gameObject.SetActive(false);
        m_menuDialog.gameObject.SetActive(true);
    }
}
