// Stand-in for the game's KeyHints (not the game): the key hint panels of the HUD, each a bar of
// labelled key caps, a "Keyboard" bar and a "Gamepad" bar whose caps are pad sprites; Update shows the
// panel for what the player is doing (building, inventory, barber, combat) and the bar of the device in use.
using UnityEngine;

public class KeyHints : MonoBehaviour
{
    static KeyHints m_instance;
    public static KeyHints instance => m_instance;

    public GameObject m_buildHints;
    public GameObject m_combatHints;
    public GameObject m_inventoryHints;
    public GameObject m_inventoryWithContainerHints;
    public GameObject m_fishingHints;
    public GameObject m_barberHints;

    void Awake()
    {
        m_instance = this;
        m_buildHints = GuiParts.Node(transform, "BuildHints", false);
        m_combatHints = GuiParts.Node(transform, "CombatHints", false);
        m_inventoryHints = GuiParts.Node(transform, "InventoryHints", false);
        m_inventoryWithContainerHints = GuiParts.Node(transform, "InventoryWithContainerHints", false);
        m_fishingHints = GuiParts.Node(transform, "FishingHints", false);
        m_barberHints = GuiParts.Node(transform, "BarberHints", false);
        Hints(m_buildHints, "Place", "Mouse0", "Remove", "Mouse2", "Build menu", "Mouse1");
        Hints(m_combatHints, "Attack", "Mouse0", "Block", "Mouse1");
        Hints(m_inventoryHints, "Split stack", "LeftShift");
        Hints(m_inventoryWithContainerHints, "Take all", "R");
        Hints(m_fishingHints, "Reel", "Mouse1");
        Hints(m_barberHints, "Rotate", "Mouse1");
        Bar(m_combatHints, "Gamepad", "Attack", "<sprite name=\"xbox_rb\">", "Block", "<sprite name=\"xbox_lb\">");
        Bar(m_inventoryHints, "Gamepad", "Split stack", "<sprite name=\"xbox_lt\"> <sprite name=\"xbox_a\">");
    }

    // A panel's bar of hints: each a label ("Text") and its key cap ("key_bkg/Key").
    static void Hints(GameObject panel, params string[] pairs) => Bar(panel, "Keyboard", pairs);

    static void Bar(GameObject panel, string device, params string[] pairs)
    {
        Transform bar = GuiParts.Node(panel.transform, device).transform;
        for (int i = 0; i < pairs.Length; i += 2)
        {
            Transform hint = GuiParts.Node(bar, "Hint").transform;
            GuiParts.Text(hint, "Text", pairs[i]);
            GuiParts.Text(GuiParts.Node(hint, "key_bkg").transform, "Key", pairs[i + 1]);
        }
    }

    void OnDestroy()
    {
        if (m_instance == this) m_instance = null;
    }

    void Update()
    {
        Player player = Player.m_localPlayer;
        bool inventory = InventoryGui.IsVisible();
        bool container = inventory && InventoryGui.instance.IsContainerOpen();
        bool barber = PlayerCustomizaton.IsBarberGuiVisible();
        bool build = player && player.InPlaceMode() && !inventory && !barber;
        m_buildHints.SetActive(build);
        m_inventoryHints.SetActive(inventory && !container);
        m_inventoryWithContainerHints.SetActive(container);
        m_barberHints.SetActive(barber);
        m_combatHints.SetActive(player && !build && !inventory && !barber && !Menu.IsVisible());
        bool pad = ZInput.IsGamepadActive();
        foreach (Transform bar in GetComponentsInChildren<Transform>(true))
            if (bar.name == "Keyboard" || bar.name == "Gamepad") bar.gameObject.SetActive(bar.name == "Gamepad" == pad);
    }
}
