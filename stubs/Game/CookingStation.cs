// Stand-in for the game's CookingStation (not the game): a grill with slots where raw food cooks, and
// burns if left. Each slot's item ("slot<i>" string) and cooking time ("slot<i>" float) and the fuel
// (s_fuel) live in its ZDO.
using System.Collections.Generic;
using UnityEngine;

public class CookingStation : MonoBehaviour, Hoverable, Interactable
{
    [System.Serializable]
    public class ItemConversion
    {
        public ItemDrop m_from;
        public ItemDrop m_to;
        public float m_cookTime = 10f;
    }

    public string m_name = "Cooking station";
    public string m_addItemTooltip = "$piece_cstand_cook";
    public ItemDrop m_overCookedItem;
    public ItemDrop m_fuelItem;
    public bool m_useFuel;
    public int m_maxFuel = 10;
    public float m_secPerFuel = 5000f;
    public Transform[] m_slots = new Transform[0];
    public List<ItemConversion> m_conversion = new List<ItemConversion>();

    private ZNetView m_nview;

    private void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        if (!m_nview || m_nview.GetZDO() == null) return;
        m_nview.Register<string>("RPC_AddItem", RPC_AddItem);
        m_nview.Register("RPC_AddFuel", RPC_AddFuel);
        m_nview.Register<int>("RPC_RemoveDoneItem", RPC_RemoveDoneItem);
    }

    private void Update()
    {
        if (!m_nview || !m_nview.IsValid() || !m_nview.IsOwner()) return;
        // Cooking here never checks for fire, so food cooks whenever fuel is left (or always,
        // without m_useFuel); the game's cooking station also stops cooking when it needs a fire
        // and none burns under it.
        if (m_useFuel && m_nview.GetZDO().GetFloat(ZDOVars.s_fuel) <= 0f) return;
        ZDO zdo = m_nview.GetZDO();
        bool cooking = false;
        for (int i = 0; i < m_slots.Length; i++)
        {
            string item = zdo.GetString("slot" + i);
            if (string.IsNullOrEmpty(item)) continue;
            ItemConversion c = GetItemConversion(item);
            float time = zdo.GetFloat("slot" + i) + Time.deltaTime;
            if (c != null && c.m_from.gameObject.name == item && time > c.m_cookTime)
            {
                zdo.Set("slot" + i, c.m_to.gameObject.name);
            }
            else if (c != null && c.m_to.gameObject.name == item && time > c.m_cookTime * 2f && m_overCookedItem)
            {
                zdo.Set("slot" + i, m_overCookedItem.gameObject.name);
            }
            zdo.Set("slot" + i, time);
            cooking = true;
        }
        if (m_useFuel && cooking)
            zdo.Set(ZDOVars.s_fuel, Mathf.Max(0f, zdo.GetFloat(ZDOVars.s_fuel) - Time.deltaTime / m_secPerFuel));
    }

    private ItemConversion GetItemConversion(string prefabName)
    {
        foreach (ItemConversion c in m_conversion)
            if ((c.m_from && c.m_from.gameObject.name == prefabName) || (c.m_to && c.m_to.gameObject.name == prefabName)) return c;
        return null;
    }

    private int GetFreeSlot()
    {
        for (int i = 0; i < m_slots.Length; i++)
            if (string.IsNullOrEmpty(m_nview.GetZDO().GetString("slot" + i))) return i;
        return -1;
    }

    public string GetHoverName() => m_name;
    public string GetHoverText() => Localization.instance.Localize(m_name + "\n[<color=yellow><b>$KEY_Use</b></color>] " + m_addItemTooltip) +
                                    (m_useFuel ? "\n" + OnHoverFuelSwitch() : "");

    private string OnHoverFuelSwitch()
    {
        float fuel = m_nview && m_nview.IsValid() ? m_nview.GetZDO().GetFloat(ZDOVars.s_fuel) : 0f;
        return Localization.instance.Localize(m_name + " ($piece_cstand_fuel " + Mathf.CeilToInt(fuel) + "/" + m_maxFuel +
                                              ")\n[<color=yellow><b>$KEY_Use</b></color>] $piece_smelter_add " + m_fuelItem.m_itemData.m_shared.m_name);
    }

    // Use takes a done or burnt item off; with the alternative key it adds fuel; else it puts raw food on.
    public bool Interact(Humanoid user, bool hold, bool alt)
    {
        if (hold) return false;
        if (alt && m_useFuel) return OnAddFuelSwitch(user, null);
        ZDO zdo = m_nview.GetZDO();
        for (int i = 0; i < m_slots.Length; i++)
        {
            string item = zdo.GetString("slot" + i);
            ItemConversion c = GetItemConversion(item);
            if ((c != null && c.m_to.gameObject.name == item) || (m_overCookedItem && m_overCookedItem.gameObject.name == item))
            {
                m_nview.InvokeRPC("RPC_RemoveDoneItem", i);
                return true;
            }
        }
        foreach (ItemConversion c in m_conversion)
        {
            ItemDrop.ItemData raw = user.GetInventory().GetItem(c.m_from.m_itemData.m_shared.m_name);
            if (raw != null) return UseItem(user, raw);
        }
        user.Message(MessageHud.MessageType.Center, "$msg_nocookitems");
        return false;
    }

    public bool UseItem(Humanoid user, ItemDrop.ItemData item)
    {
        if (m_useFuel && m_fuelItem && item.m_shared.m_name == m_fuelItem.m_itemData.m_shared.m_name) return OnAddFuelSwitch(user, item);
        ItemConversion c = null;
        foreach (ItemConversion x in m_conversion)
            if (x.m_from && x.m_from.m_itemData.m_shared.m_name == item.m_shared.m_name) c = x;
        if (c == null)
        {
            user.Message(MessageHud.MessageType.Center, "$msg_cantcookthis");
            return false;
        }
        if (GetFreeSlot() < 0)
        {
            user.Message(MessageHud.MessageType.Center, "$msg_nocookroom");
            return false;
        }
        user.GetInventory().RemoveOneItem(item);
        m_nview.InvokeRPC("RPC_AddItem", c.m_from.gameObject.name);
        return true;
    }

    private bool OnAddFuelSwitch(Humanoid user, ItemDrop.ItemData item)
    {
        string fuel = m_fuelItem.m_itemData.m_shared.m_name;
        if (item != null && item.m_shared.m_name != fuel)
        {
            user.Message(MessageHud.MessageType.Center, "$msg_wrongitem");
            return false;
        }
        if (m_nview.GetZDO().GetFloat(ZDOVars.s_fuel) > m_maxFuel - 1)
        {
            user.Message(MessageHud.MessageType.Center, "$msg_itsfull");
            return false;
        }
        if (!user.GetInventory().HaveItem(fuel))
        {
            user.Message(MessageHud.MessageType.Center, "$msg_donthaveany " + fuel);
            return false;
        }
        user.Message(MessageHud.MessageType.Center, "$msg_added " + fuel);
        user.GetInventory().RemoveItem(fuel, 1);
        m_nview.InvokeRPC("RPC_AddFuel");
        return true;
    }

    private void RPC_AddItem(long sender, string itemName)
    {
        if (!m_nview.IsOwner()) return;
        int slot = GetFreeSlot();
        if (slot < 0) return;
        m_nview.GetZDO().Set("slot" + slot, itemName);
        m_nview.GetZDO().Set("slot" + slot, 0f);
    }

    private void RPC_AddFuel(long sender)
    {
        if (!m_nview.IsOwner()) return;
        m_nview.GetZDO().Set(ZDOVars.s_fuel, Mathf.Clamp(m_nview.GetZDO().GetFloat(ZDOVars.s_fuel) + 1f, 0f, m_maxFuel));
    }

    private void RPC_RemoveDoneItem(long sender, int slot)
    {
        if (!m_nview.IsOwner()) return;
        string item = m_nview.GetZDO().GetString("slot" + slot);
        GameObject prefab = ZNetScene.instance ? ZNetScene.instance.GetPrefab(item) : null;
        m_nview.GetZDO().Set("slot" + slot, "");
        m_nview.GetZDO().Set("slot" + slot, 0f);
        if (prefab) Instantiate(prefab, (m_slots[slot] ? m_slots[slot].position : transform.position) + Vector3.up, Quaternion.identity);
    }
}
