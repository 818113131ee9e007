// Stand-in for the game's Hud (not the game): the in-game HUD. Awake builds its objects under
// m_rootObject (health, stamina, eitr, adrenaline, action bar, guardian power, status effects,
// crosshair and hover text, build panel with the piece selection, event bar, save icon, ship and
// mount panels, piece author window, hotkey bar). Update feeds them from the local player each
// frame through the Update* methods; Ctrl+F3 hides the HUD (IsUserHidden); the save icon pulses for a
// moment after each save.
using System.Collections.Generic;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using Valheim.UI;

/// <summary>
/// Every frame the local player feeds each panel through the Update* calls, always in the same
/// order. The whole root is hidden when there is no local player or the user has hidden it. The
/// static helpers read the one live instance, and OnDestroy clears that instance only for itself,
/// so the helpers answer false while no Hud exists.
/// </summary>
public class Hud : MonoBehaviour
{
    static Hud m_instance;
    public static Hud instance => m_instance;
    public static bool s_showBuildPieceAuthor = true;

    public GameObject m_rootObject;
    public RectTransform m_healthPanel;
    public TMP_Text m_healthText;
    public RectTransform m_staminaBar2Root;
    public RectTransform m_eitrBarRoot;
    public RectTransform m_adrenalineBarRoot;
    public GameObject m_actionBarRoot;
    public RectTransform m_gpRoot;
    public RectTransform m_statusEffectListRoot;
    public GameObject m_buildHud;
    public BuildUi m_buildUi;
    public TMP_Text m_pieceDescription;
    public Image m_crosshair;
    public TMP_Text m_hoverName;
    public GameObject m_hidden;
    public GameObject m_targeted;
    public GameObject m_targetedAlert;
    public GuiBar m_stealthBar;
    public Animator m_staggerAnimator;
    public RectTransform m_pieceHealthRoot;
    public GameObject m_eventBar;
    public TMP_Text m_eventName;
    public GameObject m_saveIcon;
    public Image m_saveIconImage;
    public GameObject m_shipHudRoot;
    public RectTransform m_shipWindIndicatorRoot;
    public GameObject m_mountPanel;
    public GameObject m_hoveredPieceAuthorWindow;
    public TMP_Text m_hoveredPieceAuthorName;
    public TMP_Text m_hoveredPieceAuthorPlatformUserId;
    public Image m_hoveredPieceAuthorProfilePic;

    GuiBar m_healthBar, m_staminaBar, m_eitrBar, m_actionProgress;
    TMP_Text m_staminaText, m_eitrText, m_actionName, m_gpName, m_gpCooldown, m_buildSelection;
    Image m_gpIcon;
    Piece m_hoveredPiece;
    Sprite m_hoeSnappingIcon, m_shipSnappingIcon, m_buildSnappingIcon;
    RadialBase m_radialMenu;
    readonly ValheimRadialConfig m_radialConfig = new ValheimRadialConfig();
    bool m_userHidden;
    float m_staminaFlash, m_healthFlash;
    readonly List<StatusEffect> m_tempStatusEffects = new List<StatusEffect>();
    readonly List<GameObject> m_statusEffects = new List<GameObject>();

    void Awake()
    {
        m_instance = this;
        m_rootObject = GuiParts.Stretch(GuiParts.Rect(transform, "hudroot")).gameObject;
        Transform root = m_rootObject.transform;
        m_healthPanel = GuiParts.Rect(root, "healthpanel");
        m_healthBar = GuiParts.Add<GuiBar>(m_healthPanel, "HealthBar");
        m_healthText = GuiParts.Text(m_healthPanel, "HealthText");
        m_staminaBar2Root = GuiParts.Rect(root, "staminapanel");
        m_staminaBar = GuiParts.Add<GuiBar>(m_staminaBar2Root, "StaminaBar");
        m_staminaText = GuiParts.Text(m_staminaBar2Root, "StaminaText");
        m_eitrBarRoot = GuiParts.Rect(root, "eitrpanel");
        m_eitrBar = GuiParts.Add<GuiBar>(m_eitrBarRoot, "EitrBar");
        m_eitrText = GuiParts.Text(m_eitrBarRoot, "EitrText");
        m_adrenalineBarRoot = GuiParts.Rect(root, "adrenalinepanel");
        m_actionBarRoot = GuiParts.Node(root, "action_progress", false);
        m_actionProgress = GuiParts.Add<GuiBar>(m_actionBarRoot.transform, "bar");
        m_actionName = GuiParts.Text(m_actionBarRoot.transform, "name");
        m_gpRoot = GuiParts.Rect(root, "GuardianPower");
        m_gpName = GuiParts.Text(m_gpRoot, "Name");
        m_gpIcon = GuiParts.Add<Image>(m_gpRoot, "Icon");
        m_gpCooldown = GuiParts.Text(m_gpRoot, "TimeText");
        m_statusEffectListRoot = GuiParts.Rect(root, "StatusEffects");
        GuiParts.Add<HotkeyBar>(root, "HotKeyBar");

        m_crosshair = GuiParts.Add<Image>(root, "crosshair");
        m_hoverName = GuiParts.Text(m_crosshair.transform, "HoverName");
        m_hidden = GuiParts.Node(root, "hidden", false);
        m_targeted = GuiParts.Node(root, "targeted", false);
        m_targetedAlert = GuiParts.Node(root, "targeted_alert", false);
        m_stealthBar = GuiParts.Add<GuiBar>(root, "StealthBar");
        m_stealthBar.gameObject.SetActive(false);
        m_staggerAnimator = GuiParts.Add<Animator>(root, "staggerbar");
        m_pieceHealthRoot = GuiParts.Rect(root, "piecehealth", false);

        m_buildHud = GuiParts.Node(root, "BuildHud", false);
        m_pieceDescription = GuiParts.Text(m_buildHud.transform, "PieceDescription");
        m_buildSelection = GuiParts.Text(m_buildHud.transform, "SelectedInfo");
        m_buildUi = GuiParts.Add<BuildUi>(m_buildHud.transform, "PieceSelection");
        m_buildUi.gameObject.SetActive(false);
        m_radialMenu = GuiParts.Add<RadialBase>(root, "RadialMenu");
        m_radialMenu.gameObject.SetActive(false);

        m_eventBar = GuiParts.Node(root, "EventBar", false);
        m_eventName = GuiParts.Text(m_eventBar.transform, "EventName");
        m_saveIcon = GuiParts.Node(root, "SaveIcon", false);
        m_saveIconImage = m_saveIcon.AddComponent<Image>();
        m_shipHudRoot = GuiParts.Node(root, "ShipHud", false);
        m_shipWindIndicatorRoot = GuiParts.Rect(m_shipHudRoot.transform, "WindIndicator");
        m_mountPanel = GuiParts.Node(root, "MountPanel", false);
        m_hoveredPieceAuthorWindow = GuiParts.Node(root, "PieceAuthor", false);
        m_hoveredPieceAuthorName = GuiParts.Text(m_hoveredPieceAuthorWindow.transform, "Name");
        m_hoveredPieceAuthorPlatformUserId = GuiParts.Text(m_hoveredPieceAuthorWindow.transform, "PlatformUserId");
        m_hoveredPieceAuthorProfilePic = GuiParts.Add<Image>(m_hoveredPieceAuthorWindow.transform, "ProfilePic");
    }

    void OnDestroy()
    {
        if (m_instance == this) m_instance = null;
    }

    void Update()
    {
        Player player = Player.m_localPlayer;
        if (ZInput.GetKeyDown(KeyCode.F3) && ZInput.GetKey(KeyCode.LeftControl)) m_userHidden = !m_userHidden;
        m_rootObject.SetActive(!m_userHidden && player);
        // The save icon pulses for two seconds after a save.
        bool saving = Game.instance && Time.unscaledTime - Game.instance.m_lastSaveTime < 2f;
        m_saveIcon.SetActive(saving);
        if (saving) m_saveIconImage.color = new Color(1f, 1f, 1f, 0.6f + 0.4f * Mathf.Sin(Time.unscaledTime * 8f));
        if (!player) return;
        if (ZInput.GetButtonDown("OpenRadial") && !InRadial() && !InventoryGui.IsVisible() && !Menu.IsVisible()) m_radialMenu.Open(m_radialConfig);
        float dt = Time.deltaTime;
        UpdateBuild(player);
        m_tempStatusEffects.Clear();
        player.GetSEMan().GetHUDStatusEffects(m_tempStatusEffects);
        UpdateStatusEffects(m_tempStatusEffects);
        UpdateGuardianPower(player);
        UpdateFood(player);
        UpdateHealth(player);
        UpdateStamina(player, dt);
        UpdateEitr(player, dt);
        UpdateActionProgress(player);
        UpdateCrosshair(player);
        UpdateStealth(player);
        UpdateEvent();
        TryShowBuildPieceAuthorInfo(player);
    }

    void UpdateEvent()
    {
        RandomEvent ev = RandEventSystem.instance ? RandEventSystem.instance.GetActiveEvent() : null;
        m_eventBar.SetActive(ev != null);
        if (ev != null) m_eventName.text = Localization.instance.Localize(ev.m_name);
    }

    public static bool IsUserHidden() => m_instance && m_instance.m_userHidden;

    public static bool IsPieceSelectionVisible() => m_instance && m_instance.m_buildHud.activeSelf && m_instance.m_buildUi.gameObject.activeSelf;

    public static bool InRadial() => m_instance && m_instance.m_radialMenu && m_instance.m_radialMenu.gameObject.activeSelf;

    public static void HidePieceSelection()
    {
        if (m_instance) m_instance.m_buildUi.gameObject.SetActive(false);
    }

    public static void CloseBuildUi() => HidePieceSelection();

    public void OnHoverPiece(Piece piece) => m_hoveredPiece = piece;

    void UpdateBuild(Player player)
    {
        bool place = player.InPlaceMode();
        m_buildHud.SetActive(place);
        if (!place)
        {
            m_buildUi.gameObject.SetActive(false);
            return;
        }
        if (ZInput.GetButtonDown("BuildMenu") && !InventoryGui.IsVisible() && !Menu.IsVisible())
            m_buildUi.gameObject.SetActive(!m_buildUi.gameObject.activeSelf);
        if (IsPieceSelectionVisible()) UpdatePieceList(player);
        player.GetBuildSelection(out Piece selected, out _, out _, out _, out _);
        SetupPieceInfo(m_hoveredPiece ? m_hoveredPiece : selected);
    }

    void UpdatePieceList(Player player) => m_buildUi.UpdatePieceButtons();

    void SetupPieceInfo(Piece piece)
    {
        m_buildSelection.text = piece ? Localization.instance.Localize(piece.m_name) : "";
        m_pieceDescription.text = piece ? Localization.instance.Localize(piece.m_description) : "";
    }

    void UpdateHealth(Player player)
    {
        m_healthBar.SetMaxValue(player.GetMaxHealth());
        m_healthBar.SetValue(player.GetHealth());
        m_healthText.text = Mathf.CeilToInt(player.GetHealth()).ToString();
    }

    /// <summary>
    /// Empty in this stub, so no food icons or timers are ever shown; the game's Hud shows the
    /// foods the player has eaten.
    /// </summary>
    void UpdateFood(Player player) { }

    void UpdateStamina(Player player, float dt)
    {
        m_staminaFlash = Mathf.Max(0f, m_staminaFlash - dt);
        m_staminaBar.SetMaxValue(player.GetMaxStamina());
        m_staminaBar.SetValue(player.GetStamina());
        m_staminaText.text = Mathf.CeilToInt(player.GetStamina()).ToString();
    }

    void UpdateEitr(Player player, float dt)
    {
        bool has = player.GetMaxEitr() > 0f;
        m_eitrBarRoot.gameObject.SetActive(has);
        if (!has) return;
        m_eitrBar.SetMaxValue(player.GetMaxEitr());
        m_eitrBar.SetValue(player.GetEitr());
        m_eitrText.text = Mathf.CeilToInt(player.GetEitr()).ToString();
    }

    // While the player crouches the stealth bar shows its stealth factor, and the eye shows it hidden.
    void UpdateStealth(Player player)
    {
        bool sneaking = player.IsCrouching();
        m_stealthBar.gameObject.SetActive(sneaking);
        m_hidden.SetActive(sneaking);
        if (sneaking) m_stealthBar.SetValue(player.GetStealthFactor());
    }

    void UpdateActionProgress(Player player)
    {
        player.GetActionProgress(out string name, out float progress, out Player.MinorActionData data);
        bool on = !string.IsNullOrEmpty(name);
        m_actionBarRoot.SetActive(on);
        if (!on) return;
        m_actionName.text = Localization.instance.Localize(name);
        m_actionProgress.SetValue(progress);
    }

    void UpdateGuardianPower(Player player)
    {
        player.GetGuardianPowerHUD(out StatusEffect se, out float cooldown);
        m_gpRoot.gameObject.SetActive(se);
        if (!se) return;
        m_gpName.text = Localization.instance.Localize(se.m_name);
        m_gpIcon.sprite = se.m_icon;
        m_gpCooldown.text = cooldown > 0f ? Mathf.CeilToInt(cooldown) + "s" : "";
    }

    void UpdateStatusEffects(List<StatusEffect> statusEffects)
    {
        while (m_statusEffects.Count > statusEffects.Count)
        {
            Destroy(m_statusEffects[m_statusEffects.Count - 1]);
            m_statusEffects.RemoveAt(m_statusEffects.Count - 1);
        }
        while (m_statusEffects.Count < statusEffects.Count)
        {
            GameObject e = GuiParts.Node(m_statusEffectListRoot, "StatusEffect");
            GuiParts.Add<Image>(e.transform, "Icon");
            GuiParts.Text(e.transform, "Name");
            m_statusEffects.Add(e);
        }
        for (int i = 0; i < statusEffects.Count; i++)
        {
            m_statusEffects[i].transform.Find("Icon").GetComponent<Image>().sprite = statusEffects[i].m_icon;
            m_statusEffects[i].transform.Find("Name").GetComponent<TMP_Text>().text = Localization.instance.Localize(statusEffects[i].m_name);
        }
    }

    void UpdateCrosshair(Player player)
    {
        GameObject hover = player.GetHoverObject();
        Hoverable h = hover ? hover.GetComponentInParent<Hoverable>() : null;
        m_hoverName.text = h != null ? h.GetHoverText() : "";
    }

    void TryShowBuildPieceAuthorInfo(Player player)
    {
        Piece piece = player.GetHoveringPiece();
        ZNetView nview = piece ? piece.GetComponent<ZNetView>() : null;
        long creator = nview && nview.IsValid() ? nview.GetZDO().GetLong(ZDOVars.s_creator) : 0L;
        Player author = creator != 0L ? Player.GetAllPlayers().Find(p => p.GetPlayerID() == creator) : null;
        bool show = s_showBuildPieceAuthor && author;
        m_hoveredPieceAuthorWindow.SetActive(show);
        if (!show) return;
        m_hoveredPieceAuthorName.text = author.GetPlayerName();
        m_hoveredPieceAuthorPlatformUserId.text = author.GetPlayerID().ToString();
    }

    public void StaminaBarEmptyFlash() => m_staminaFlash = 1f;
    public void StaminaBarUppgradeFlash() => m_staminaFlash = 1f;
    public void EitrBarEmptyFlash() { }
    public void EitrBarUppgradeFlash() { }
    public void AdrenalineBarFlash() { }
    public void FlashHealthBar() => m_healthFlash = 1f;
    public void StaggerBarFlash() => m_staggerAnimator.SetBool("flash", true);
    // The crosshair's colour while nothing is hovered.
    static Color s_whiteHalfAlpha = new Color(1f, 1f, 1f, 0.5f);
}
