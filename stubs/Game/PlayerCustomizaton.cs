// Stand-in for the game's PlayerCustomizaton (not the game): the look editor of a character (new
// character panel of the main menu, and the barber in the world): body model toggles, skin and hair
// sliders, hair pickers. It edits the main menu's preview player, or the local player at the barber.
using System.Collections.Generic;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

public class PlayerCustomizaton : MonoBehaviour
{
    public static PlayerCustomizaton m_barberInstance;

    public GameObject m_rootPanel;
    public Toggle m_maleToggle;
    public Toggle m_femaleToggle;
    public Slider m_skinHue;
    public Slider m_hairLevel;
    public Slider m_hairTone;
    public TMP_Text m_selectedHair;
    public Button m_apply;
    public Button m_cancel;
    public int m_hairToolTier;

    List<ItemDrop> m_hairs = new List<ItemDrop>();
    /// <summary>
    /// Start fills this list, but nothing here ever lets the player pick a beard, unlike the game's
    /// panel, which has beard selection.
    /// </summary>
    List<ItemDrop> m_beards = new List<ItemDrop>();
    int m_hairIndex;

    void Awake()
    {
        bool barber = !GetComponentInParent<FejdStartup>();
        if (barber) m_barberInstance = this;
        m_rootPanel = GuiParts.Node(transform, "Panel", !barber);
        Transform p = m_rootPanel.transform;
        m_maleToggle = GuiParts.Add<Toggle>(p, "Male");
        m_femaleToggle = GuiParts.Add<Toggle>(p, "Female");
        m_maleToggle.onValueChanged.AddListener(on => { if (on) SetPlayerModel(0); });
        m_femaleToggle.onValueChanged.AddListener(on => { if (on) SetPlayerModel(1); });
        // These three sliders are created but never read or set here, so moving them does nothing
        // to the player, unlike the game, where they tint skin and hair.
        m_skinHue = GuiParts.Add<Slider>(p, "SkinHue");
        m_hairLevel = GuiParts.Add<Slider>(p, "HairLevel");
        m_hairTone = GuiParts.Add<Slider>(p, "HairTone");
        m_selectedHair = GuiParts.Text(p, "SelectedHair");
        GuiParts.Button(p, "HairLeft", OnHairLeft);
        GuiParts.Button(p, "HairRight", OnHairRight);
        m_apply = GuiParts.Button(p, "Apply", () => m_rootPanel.SetActive(!barber));
        m_cancel = GuiParts.Button(p, "Cancel", () => m_rootPanel.SetActive(!barber));
    }

    void OnDestroy()
    {
        if (m_barberInstance == this) m_barberInstance = null;
    }

    void Start()
    {
        if (!ObjectDB.instance) return;
        foreach (GameObject go in ObjectDB.instance.m_items)
        {
            ItemDrop drop = go.GetComponent<ItemDrop>();
            if (!drop || drop.m_itemData.m_shared.m_itemType != ItemDrop.ItemData.ItemType.Customization) continue;
            if (go.name.StartsWith("Hair")) m_hairs.Add(drop);
            else if (go.name.StartsWith("Beard")) m_beards.Add(drop);
        }
    }

    public static bool IsBarberGuiVisible() => m_barberInstance && m_barberInstance.m_rootPanel.activeInHierarchy;

    Player GetPlayer()
    {
        if (m_barberInstance == this) return Player.m_localPlayer;
        return FejdStartup.instance ? FejdStartup.instance.GetPreviewPlayer() : null;
    }

    void Update()
    {
        Player player = GetPlayer();
        if (!player) return;
        m_maleToggle.SetIsOnWithoutNotify(player.GetPlayerModel() == 0);
        m_femaleToggle.SetIsOnWithoutNotify(player.GetPlayerModel() == 1);
        m_selectedHair.text = m_hairs.Count > 0 ? Localization.instance.Localize(m_hairs[m_hairIndex].m_itemData.m_shared.m_name) : "";
    }

    public void SetPlayerModel(int index)
    {
        Player player = GetPlayer();
        if (player) player.SetPlayerModel(index);
    }

    public void OnHairLeft() => SetHair(m_hairIndex - 1);

    public void OnHairRight() => SetHair(m_hairIndex + 1);

    void SetHair(int index)
    {
        if (m_hairs.Count == 0) return;
        m_hairIndex = (index + m_hairs.Count) % m_hairs.Count;
        Player player = GetPlayer();
        if (player) player.SetHair(m_hairs[m_hairIndex].gameObject.name);
    }
}
