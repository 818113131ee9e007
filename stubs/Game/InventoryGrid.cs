// Stand-in for the game's InventoryGrid (not the game): the cell grid that shows one Inventory.
// UpdateInventory rebuilds one InventoryElement per cell (width x height) from m_elementPrefab
// when the size changes and fills each cell from the item there; clicks on a cell reach
// m_onSelected / m_onRightClick with the cell position and the held modifier.
using System;
using System.Collections.Generic;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

public class InventoryGrid : MonoBehaviour
{
    public enum Modifier { Select, Split, Move, Drop }

    public Action<InventoryGrid, ItemDrop.ItemData, Vector2i, Modifier> m_onSelected;
    public Action<InventoryGrid, ItemDrop.ItemData, Vector2i> m_onRightClick;
    public Func<ItemDrop.ItemData, bool> CanDropDragOntoItem;
    public GameObject m_elementPrefab;
    public RectTransform m_gridRoot;
    public RectTransform m_tooltipAnchor;
    public Scrollbar m_scrollbar;
    public UIGroupHandler m_uiGroup;
    public ScrollRectEnsureVisible m_ensureVisible;
    public float m_elementSpace = 70f;

    int m_width = 4;
    int m_height = 4;
    Vector2i m_selected = new Vector2i(0, 0);
    Inventory m_inventory;
    readonly List<InventoryElement> m_elements = new List<InventoryElement>();
    static GameObject s_elementPrefab;

    void Awake()
    {
        if (!m_gridRoot) m_gridRoot = GuiParts.Rect(transform, "Root");
        if (!m_uiGroup) m_uiGroup = gameObject.AddComponent<UIGroupHandler>();
        if (!m_elementPrefab) m_elementPrefab = ElementPrefab();
    }

    static GameObject ElementPrefab()
    {
        if (s_elementPrefab) return s_elementPrefab;
        s_elementPrefab = GuiParts.Prefab("InventoryElement");
        s_elementPrefab.AddComponent<InventoryElement>().Build();
        return s_elementPrefab;
    }

    public void UpdateInventory(Inventory inventory, Player player, ItemDrop.ItemData dragItem)
    {
        m_inventory = inventory;
        UpdateGamepad();
        UpdateGui(player, dragItem);
    }

    void UpdateGamepad()
    {
        if (!m_uiGroup || !m_uiGroup.IsActive || m_inventory == null || m_elements.Count == 0) return;
        int x = m_selected.x, y = m_selected.y;
        if (ZInput.GetButtonDown("JoyDPadLeft")) x--;
        if (ZInput.GetButtonDown("JoyDPadRight")) x++;
        if (ZInput.GetButtonDown("JoyDPadUp")) y--;
        if (ZInput.GetButtonDown("JoyDPadDown")) y++;
        m_selected = new Vector2i(Mathf.Clamp(x, 0, m_width - 1), Mathf.Clamp(y, 0, m_height - 1));
        InventoryElement element = GetElement(m_selected.x, m_selected.y, m_width);
        if (m_ensureVisible && element) m_ensureVisible.CenterOnItem((RectTransform)element.transform);
        if (ZInput.GetButtonDown("JoyButtonA"))
            m_onSelected?.Invoke(this, m_inventory.GetItemAt(m_selected.x, m_selected.y), m_selected,
                ZInput.GetButton("JoyLTrigger") ? Modifier.Split : Modifier.Select);
        if (ZInput.GetButtonDown("JoyButtonX"))
            m_onRightClick?.Invoke(this, m_inventory.GetItemAt(m_selected.x, m_selected.y), m_selected);
    }

    void UpdateGui(Player player, ItemDrop.ItemData dragItem)
    {
        int width = m_inventory.GetWidth();
        int height = m_inventory.GetHeight();
        if (m_selected.x >= width || m_selected.y >= height) m_selected = new Vector2i(0, 0);
        if (width != m_width || height != m_height || m_elements.Count != width * height)
        {
            m_width = width;
            m_height = height;
            foreach (InventoryElement e in m_elements) Destroy(e.gameObject);
            m_elements.Clear();
            m_gridRoot.sizeDelta = new Vector2(width * m_elementSpace, height * m_elementSpace);
            for (int y = 0; y < height; y++)
                for (int x = 0; x < width; x++)
                {
                    GameObject go = Instantiate(m_elementPrefab, m_gridRoot);
                    go.SetActive(true);
                    ((RectTransform)go.transform).anchoredPosition = new Vector2(x * m_elementSpace, -y * m_elementSpace);
                    InventoryElement e = go.GetComponent<InventoryElement>();
                    e.Position = new Vector2i(x, y);
                    UIInputHandler handler = go.GetComponent<UIInputHandler>();
                    handler.m_onLeftDown = OnLeftDown;
                    handler.m_onRightDown = OnRightDown;
                    m_elements.Add(e);
                }
        }
        foreach (InventoryElement e in m_elements)
        {
            e.m_icon.enabled = false;
            e.m_amount.enabled = false;
            e.m_quality.enabled = false;
            e.m_equiped.enabled = false;
            e.m_queued.enabled = false;
            e.m_food.enabled = false;
            e.m_noteleport.enabled = false;
            e.m_durability.gameObject.SetActive(false);
            e.m_tooltip.Set("", "");
            e.m_selected.SetActive(m_uiGroup && m_uiGroup.IsActive && ZInput.IsGamepadActive() && e.Position.x == m_selected.x && e.Position.y == m_selected.y);
        }
        foreach (ItemDrop.ItemData item in m_inventory.GetAllItems())
        {
            InventoryElement e = GetElement(item.m_gridPos.x, item.m_gridPos.y, width);
            if (!e) continue;
            e.m_icon.enabled = true;
            e.m_icon.sprite = item.GetIcon();
            e.m_icon.color = item == dragItem ? Color.grey : Color.white;
            if (item.m_shared.m_maxStackSize > 1)
            {
                e.m_amount.enabled = true;
                e.m_amount.text = item.m_stack + "/" + item.m_shared.m_maxStackSize;
            }
            if (item.m_shared.m_maxQuality > 1)
            {
                e.m_quality.enabled = true;
                e.m_quality.text = item.m_quality.ToString();
            }
            e.m_equiped.enabled = player && item.m_equipped;
            e.m_noteleport.enabled = !item.m_shared.m_teleportable;
            e.m_food.enabled = item.m_shared.m_food > 0f;
            if (item.m_shared.m_useDurability && item.m_durability < item.GetMaxDurability())
            {
                e.m_durability.gameObject.SetActive(true);
                e.m_durability.SetMaxValue(item.GetMaxDurability());
                e.m_durability.SetValue(item.m_durability);
            }
            CreateItemTooltip(item, e.m_tooltip);
        }
    }

    public void CreateItemTooltip(ItemDrop.ItemData item, UITooltip tooltip)
    {
        tooltip.Set(item.m_shared.m_name, item.GetTooltip(), m_tooltipAnchor);
    }

    InventoryElement GetElement(int x, int y, int width)
    {
        int i = y * width + x;
        return i >= 0 && i < m_elements.Count ? m_elements[i] : null;
    }

    Vector2i GetButtonPos(GameObject go)
    {
        foreach (InventoryElement e in m_elements)
            if (e.gameObject == go) return e.Position;
        return new Vector2i(-1, -1);
    }

    public void OnLeftDown(UIInputHandler clickHandler)
    {
        Vector2i pos = GetButtonPos(clickHandler.gameObject);
        if (pos.x < 0 || m_onSelected == null) return;
        Modifier mod = ZInput.GetKey(KeyCode.LeftShift) || ZInput.GetKey(KeyCode.RightShift) ? Modifier.Split
            : ZInput.GetKey(KeyCode.LeftControl) || ZInput.GetKey(KeyCode.RightControl) ? Modifier.Move : Modifier.Select;
        m_onSelected(this, m_inventory.GetItemAt(pos.x, pos.y), pos, mod);
    }

    void OnRightDown(UIInputHandler clickHandler)
    {
        Vector2i pos = GetButtonPos(clickHandler.gameObject);
        if (pos.x < 0 || m_onRightClick == null) return;
        m_onRightClick(this, m_inventory.GetItemAt(pos.x, pos.y), pos);
    }

    public bool DropItem(Inventory fromInventory, ItemDrop.ItemData item, int amount, Vector2i pos)
    {
        ItemDrop.ItemData at = m_inventory.GetItemAt(pos.x, pos.y);
        if (at == item) return true;
        if (at != null && CanDropDragOntoItem != null && !CanDropDragOntoItem(at)) return false;
        if (at != null && (at.m_shared.m_name != item.m_shared.m_name || (item.m_shared.m_maxQuality > 1 && at.m_quality != item.m_quality)
            || at.m_shared.m_maxStackSize == 1) && item.m_stack != amount) return false;
        m_inventory.MoveItemToThis(fromInventory, item, amount, pos.x, pos.y);
        return true;
    }

    public Inventory GetInventory() => m_inventory;
}
