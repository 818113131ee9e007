// Stand-in for the game's StoreGui (not the game): the trader's shop. Show(trader) opens it with the
// trader's available items; a row selects an item, Buy pays its price in coins from the player's
// inventory and adds the item; Sell turns the selected valuable into coins. It closes when the
// player walks away, dies, opens the inventory or map, or presses Escape.
using System.Collections.Generic;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

public class StoreGui : MonoBehaviour
{
    static StoreGui m_instance;
    public static StoreGui instance => m_instance;

    public GameObject m_rootPanel;
    public ItemDrop m_coinPrefab;
    public EffectList m_buyEffects = new EffectList();
    public EffectList m_sellEffects = new EffectList();
    public float m_hideDistance = 5f;

    RectTransform m_listRoot;
    TMP_Text m_coinText;
    Button m_buyButton;
    Button m_sellButton;
    readonly List<GameObject> m_itemList = new List<GameObject>();
    Trader.TradeItem m_selectedItem;
    Trader m_trader;
    int m_hiddenFrames = 9999;

    void Awake()
    {
        m_instance = this;
        m_rootPanel = GuiParts.Node(transform, "Store", false);
        m_listRoot = GuiParts.Rect(m_rootPanel.transform, "ItemList");
        m_coinText = GuiParts.Text(m_rootPanel.transform, "coins");
        m_buyButton = GuiParts.Button(m_rootPanel.transform, "BuyButton", OnBuyItem);
        m_sellButton = GuiParts.Button(m_rootPanel.transform, "SellButton", OnSellItem);
    }

    void Start()
    {
        GameObject coins = ObjectDB.instance ? ObjectDB.instance.GetItemPrefab("Coins") : null;
        if (!m_coinPrefab && coins) m_coinPrefab = coins.GetComponent<ItemDrop>();
    }

    void OnDestroy()
    {
        if (m_instance == this) m_instance = null;
    }

    void Update()
    {
        if (!m_rootPanel.activeSelf)
        {
            m_hiddenFrames++;
            return;
        }
        m_hiddenFrames = 0;
        Player player = Player.m_localPlayer;
        if (!m_trader || !player || player.IsDead() || InventoryGui.IsVisible() || Minimap.IsOpen()
            || Vector3.Distance(m_trader.transform.position, player.transform.position) > m_hideDistance)
        {
            Hide();
            return;
        }
        if (!Chat.instance.HasFocus() && !Console.IsVisible() && !Menu.IsVisible() && (ZInput.GetKeyDown(KeyCode.Escape) || ZInput.GetButtonDown("JoyButtonB")))
        {
            Hide();
            return;
        }
        m_buyButton.interactable = m_selectedItem != null && CanAfford(m_selectedItem);
        m_sellButton.interactable = GetSellableItem() != null;
        m_coinText.text = GetPlayerCoins().ToString();
    }

    public static bool IsVisible() => m_instance && m_instance.m_hiddenFrames <= 1;

    public void Show(Trader trader)
    {
        if (m_trader == trader && IsVisible()) return;
        m_trader = trader;
        m_rootPanel.SetActive(true);
        m_hiddenFrames = 0;
        FillList();
    }

    public void Hide()
    {
        m_trader = null;
        m_rootPanel.SetActive(false);
    }

    void FillList()
    {
        foreach (GameObject go in m_itemList) Destroy(go);
        m_itemList.Clear();
        List<Trader.TradeItem> items = m_trader.GetAvailableItems();
        // The chosen item stays chosen through a refill (after a buy); else the first one.
        int keep = m_selectedItem != null ? Mathf.Max(0, items.IndexOf(m_selectedItem)) : 0;
        for (int i = 0; i < items.Count; i++)
        {
            int index = i;
            Button row = GuiParts.Button(m_listRoot, "ItemElement", () => SelectItem(index, false));
            row.GetComponentInChildren<TMP_Text>().text = Localization.instance.Localize(items[i].m_prefab.m_itemData.m_shared.m_name) + " " + items[i].m_price;
            GuiParts.Node(row.transform, "selected", false);
            m_itemList.Add(row.gameObject);
        }
        SelectItem(items.Count > 0 ? keep : -1, false);
    }

    void SelectItem(int index, bool center)
    {
        if (m_itemList.Count == 0) index = -1;
        for (int i = 0; i < m_itemList.Count; i++) m_itemList[i].transform.Find("selected").gameObject.SetActive(i == index);
        m_selectedItem = index < 0 ? null : m_trader.GetAvailableItems()[index];
    }

    int GetPlayerCoins() => m_coinPrefab && Player.m_localPlayer ? Player.m_localPlayer.GetInventory().CountItems(m_coinPrefab.m_itemData.m_shared.m_name) : 0;

    bool CanAfford(Trader.TradeItem item) => GetPlayerCoins() >= item.m_price;

    public void OnBuyItem()
    {
        Player player = Player.m_localPlayer;
        if (m_selectedItem == null || !player || !CanAfford(m_selectedItem)) return;
        ItemDrop.ItemData data = m_selectedItem.m_prefab.m_itemData;
        int stack = Mathf.Min(m_selectedItem.m_stack, data.m_shared.m_maxStackSize);
        if (player.GetInventory().AddItem(m_selectedItem.m_prefab.name, stack, data.m_quality, data.m_variant, 0L, "") == null) return;
        player.GetInventory().RemoveItem(m_coinPrefab.m_itemData.m_shared.m_name, m_selectedItem.m_price);
        m_buyEffects.Create(transform.position, Quaternion.identity);
        player.Message(MessageHud.MessageType.TopLeft, data.m_shared.m_name, stack, data.GetIcon());
        FillList();
    }

    ItemDrop.ItemData GetSellableItem()
    {
        if (!Player.m_localPlayer) return null;
        var items = new List<ItemDrop.ItemData>();
        Player.m_localPlayer.GetInventory().GetValuableItems(items);
        return items.Count > 0 ? items[0] : null;
    }

    void OnSellItem()
    {
        ItemDrop.ItemData item = GetSellableItem();
        if (item == null || !m_coinPrefab) return;
        Inventory inv = Player.m_localPlayer.GetInventory();
        int coins = item.m_shared.m_value * item.m_stack;
        inv.RemoveItem(item);
        inv.AddItem(m_coinPrefab.gameObject.name, coins, m_coinPrefab.m_itemData.m_quality, m_coinPrefab.m_itemData.m_variant, 0L, "");
        m_sellEffects.Create(transform.position, Quaternion.identity);
        m_trader.OnSold();
    }
}
