// Stand-in for the game's Trader (not the game): a merchant and the items it sells.
using System.Collections.Generic;
using UnityEngine;

public class Trader : MonoBehaviour, Hoverable, Interactable
{
    [System.Serializable]
    public class TradeItem
    {
        public ItemDrop m_prefab;
        public int m_stack = 1;
        public int m_price = 100;
        public string m_requiredGlobalKey = "";
        public string m_name = "";
        public Sprite m_icon;
        public string m_tooltip = "";
        public string m_buyKey = "";
    }

    public string m_name = "Trader";
    public List<TradeItem> m_items = new List<TradeItem>();

    // The items on offer: those whose world key (if any) is set.
    public List<TradeItem> GetAvailableItems()
    {
        List<TradeItem> list = new List<TradeItem>();
        foreach (TradeItem it in m_items)
            if (string.IsNullOrEmpty(it.m_requiredGlobalKey) || (ZoneSystem.instance && ZoneSystem.instance.GetGlobalKey(it.m_requiredGlobalKey)))
                list.Add(it);
        return list;
    }

    /// <summary>
    /// This does nothing in this stub; in the game a sale makes the trader say one of its sale
    /// lines.
    /// </summary>
    public void OnSold() { }


    public string GetHoverName() => m_name;
    public string GetHoverText() => Localization.instance.Localize(m_name + "\n[<color=yellow><b>$KEY_Use</b></color>] $raven_interact");

    public bool Interact(Humanoid character, bool hold, bool alt)
    {
        if (hold) return false;
        if (StoreGui.instance) StoreGui.instance.Show(this);
        return true;
    }

    public bool UseItem(Humanoid user, ItemDrop.ItemData item) => false;
}
