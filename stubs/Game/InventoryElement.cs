// Stand-in for the game's InventoryElement (not the game): one cell of an InventoryGrid, the
// component on each cloned element with the child graphics the grid fills from the item there.
using TMPro;
using UnityEngine;
using UnityEngine.UI;

public class InventoryElement : MonoBehaviour
{
    public Image m_icon;
    public TMP_Text m_amount;
    public TMP_Text m_quality;
    public Image m_equiped;
    public Image m_queued;
    public Image m_food;
    public Image m_noteleport;
    public GameObject m_selected;
    public GameObject m_dropFocus;
    public GuiBar m_durability;
    public Button m_button;
    public UITooltip m_tooltip;

    public Vector2i Position { get; set; }

    // Built with the element prefab (InventoryGrid.Awake): the same children the game's prefab has.
    internal void Build()
    {
        m_button = gameObject.AddComponent<Button>();
        m_button.targetGraphic = gameObject.AddComponent<Image>();
        m_icon = GuiParts.Add<Image>(transform, "icon");
        m_amount = GuiParts.Text(transform, "amount");
        m_quality = GuiParts.Text(transform, "quality");
        m_equiped = GuiParts.Add<Image>(transform, "equiped");
        m_queued = GuiParts.Add<Image>(transform, "queued");
        m_food = GuiParts.Add<Image>(transform, "foodicon");
        m_noteleport = GuiParts.Add<Image>(transform, "noteleport");
        m_selected = GuiParts.Node(transform, "selected");
        m_selected.AddComponent<Image>();
        m_dropFocus = GuiParts.Node(transform, "dropfocus");
        m_durability = GuiParts.Add<GuiBar>(transform, "durability");
        m_tooltip = gameObject.AddComponent<UITooltip>();
        gameObject.AddComponent<UIInputHandler>();
    }
}
