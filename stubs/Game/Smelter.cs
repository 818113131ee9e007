// Stand-in for the game's Smelter (not the game): a furnace (or mill) that turns queued ore into bars,
// using fuel. The queue ("item0".."item<n-1>", s_queued), the fuel (s_fuel) and the time spent on the
// current ore (s_bakeTimer) live in its ZDO; ore and fuel are added through the owner by RPC.
using System.Collections.Generic;
using UnityEngine;

public class Smelter : MonoBehaviour, Hoverable, Interactable
{
    [System.Serializable]
    public class ItemConversion
    {
        public ItemDrop m_from;
        public ItemDrop m_to;
    }

    public string m_name = "Smelter";
    public string m_addOreTooltip = "$piece_smelter_additem";
    public ItemDrop m_fuelItem;
    public int m_maxOre = 10;
    public int m_maxFuel = 10;
    public int m_fuelPerProduct = 2;
    public float m_secPerProduct = 30f;
    public Windmill m_windmill;
    public Transform m_outputPoint;
    public List<ItemConversion> m_conversion = new List<ItemConversion>();
    public EffectList m_oreAddedEffects = new EffectList();
    public EffectList m_fuelAddedEffects = new EffectList();
    public EffectList m_produceEffects = new EffectList();

    private ZNetView m_nview;

    private void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        if (!m_nview || m_nview.GetZDO() == null) return;
        m_nview.Register<string, bool>("RPC_AddOre", RPC_AddOre);
        m_nview.Register("RPC_AddFuel", RPC_AddFuel);
        m_nview.Register("RPC_EmptyProcessed", RPC_EmptyProcessed);
        if (!m_windmill) m_windmill = GetComponent<Windmill>();
    }

    // The engine stand-in has no fixed step: each frame is one.
    private void Update() => FixedUpdate();

    private void FixedUpdate()
    {
        if (m_nview && m_nview.IsValid() && m_nview.IsOwner()) UpdateSmelter(Time.deltaTime);
    }

    private float GetFuel() => m_nview.GetZDO().GetFloat(ZDOVars.s_fuel);
    private void SetFuel(float fuel) => m_nview.GetZDO().Set(ZDOVars.s_fuel, fuel);
    private int GetQueueSize() => m_nview.GetZDO().GetInt(ZDOVars.s_queued);
    private string GetQueuedOre() => GetQueueSize() > 0 ? m_nview.GetZDO().GetString("item0") : "";

    private ItemConversion GetItemConversion(string itemName)
    {
        foreach (ItemConversion c in m_conversion)
            if (c.m_from && (c.m_from.gameObject.name == itemName || c.m_from.m_itemData.m_shared.m_name == itemName)) return c;
        return null;
    }

    private bool IsItemAllowed(ItemDrop.ItemData item) => GetItemConversion(item.m_shared.m_name) != null;

    private ItemDrop.ItemData FindCookableItem(Inventory inventory)
    {
        foreach (ItemConversion c in m_conversion)
        {
            ItemDrop.ItemData item = inventory.GetItem(c.m_from.m_itemData.m_shared.m_name);
            if (item != null) return item;
        }
        return null;
    }

    public string GetHoverName() => m_name;

    public string GetHoverText() => !m_nview || !m_nview.IsValid() ? "" :
        Localization.instance.Localize(m_name) + "\n" + OnHoverAddOre() + "\n" + (m_fuelItem ? OnHoverAddFuel() : "");

    private string OnHoverAddOre()
    {
        return Localization.instance.Localize(m_name + " (" + GetQueueSize() + "/" + m_maxOre + ")\n[<color=yellow><b>$KEY_Use</b></color>] " + m_addOreTooltip);
    }

    private string OnHoverAddFuel()
    {
        return Localization.instance.Localize(m_name + " ($piece_smelter_fuel " + Mathf.CeilToInt(GetFuel()) + "/" + m_maxFuel +
                                              ")\n[<color=yellow><b>$KEY_Use</b></color>] $piece_smelter_add " + m_fuelItem.m_itemData.m_shared.m_name);
    }

    // Use puts in ore; with the alternative key, fuel.
    public bool Interact(Humanoid user, bool hold, bool alt)
    {
        if (hold) return false;
        return alt && m_fuelItem ? OnAddFuel(user, null) : OnAddOre(user, null);
    }

    public bool UseItem(Humanoid user, ItemDrop.ItemData item)
    {
        if (m_fuelItem && item.m_shared.m_name == m_fuelItem.m_itemData.m_shared.m_name) return OnAddFuel(user, item);
        return OnAddOre(user, item);
    }

    public bool OnAddOre(Humanoid user, ItemDrop.ItemData item)
    {
        if (item == null)
        {
            item = FindCookableItem(user.GetInventory());
            if (item == null)
            {
                user.Message(MessageHud.MessageType.Center, "$msg_noprocessableitems");
                return false;
            }
        }
        if (!IsItemAllowed(item))
        {
            user.Message(MessageHud.MessageType.Center, "$msg_wontwork");
            return false;
        }
        if (GetQueueSize() >= m_maxOre)
        {
            user.Message(MessageHud.MessageType.Center, "$msg_itsfull");
            return false;
        }
        user.Message(MessageHud.MessageType.Center, "$msg_added " + item.m_shared.m_name);
        user.GetInventory().RemoveItem(item, 1);
        string prefab = item.m_dropPrefab ? item.m_dropPrefab.name : GetItemConversion(item.m_shared.m_name).m_from.gameObject.name;
        m_nview.InvokeRPC("RPC_AddOre", prefab, item.m_cheated);
        return true;
    }

    public bool OnAddFuel(Humanoid user, ItemDrop.ItemData item)
    {
        string fuel = m_fuelItem.m_itemData.m_shared.m_name;
        if (item != null && item.m_shared.m_name != fuel)
        {
            user.Message(MessageHud.MessageType.Center, "$msg_wrongitem");
            return false;
        }
        if (!user.GetInventory().HaveItem(fuel))
        {
            user.Message(MessageHud.MessageType.Center, "$msg_donthaveany " + fuel);
            return false;
        }
        if (GetFuel() > m_maxFuel - 1)
        {
            user.Message(MessageHud.MessageType.Center, "$msg_itsfull");
            return false;
        }
        user.Message(MessageHud.MessageType.Center, "$msg_added " + fuel);
        user.GetInventory().RemoveItem(fuel, 1);
        m_nview.InvokeRPC("RPC_AddFuel");
        return true;
    }

    private void RPC_AddOre(long sender, string name, bool cheated)
    {
        if (!m_nview.IsOwner() || GetItemConversion(name) == null || GetQueueSize() >= m_maxOre) return;
        int n = GetQueueSize();
        m_nview.GetZDO().Set("item" + n, name);
        m_nview.GetZDO().Set(ZDOVars.s_queued, n + 1);
        if (cheated) m_nview.GetZDO().Set(ZDOVars.s_cheated, true);
        m_oreAddedEffects.Create(transform.position, transform.rotation);
    }

    private void RPC_AddFuel(long sender)
    {
        if (!m_nview.IsOwner()) return;
        SetFuel(Mathf.Clamp(GetFuel() + 1f, 0f, m_maxFuel));
        m_fuelAddedEffects.Create(transform.position, transform.rotation);
    }

    /// <summary>
    /// Does nothing in this stub, while in the game this RPC drops the finished items the smelter
    /// has stored.
    /// </summary>
    private void RPC_EmptyProcessed(long sender) { }

    private void RemoveOneOre()
    {
        ZDO zdo = m_nview.GetZDO();
        int n = GetQueueSize();
        for (int i = 0; i < n - 1; i++) zdo.Set("item" + i, zdo.GetString("item" + (i + 1)));
        zdo.Set("item" + (n - 1), "");
        zdo.Set(ZDOVars.s_queued, n - 1);
    }

    // Works on the first queued ore while there is fuel (and wind, for a mill); a done bar drops out.
    private void UpdateSmelter(float dt)
    {
        // Progress here builds only from frame time while the owner runs this, and each call makes
        // at most one bar. The game's smelter measures elapsed network time instead, so it catches
        // up on bars missed while nobody was near.
        if (GetQueueSize() == 0) return;
        if (m_fuelItem && GetFuel() < m_fuelPerProduct) return;
        float rate = m_windmill ? m_windmill.GetPowerOutput() : 1f;
        float timer = m_nview.GetZDO().GetFloat(ZDOVars.s_bakeTimer) + dt * rate;
        if (timer < m_secPerProduct)
        {
            m_nview.GetZDO().Set(ZDOVars.s_bakeTimer, timer);
            return;
        }
        m_nview.GetZDO().Set(ZDOVars.s_bakeTimer, 0f);
        string ore = GetQueuedOre();
        RemoveOneOre();
        if (m_fuelItem) SetFuel(Mathf.Max(0f, GetFuel() - m_fuelPerProduct));
        ItemConversion c = GetItemConversion(ore);
        if (c == null || !c.m_to) return;
        Vector3 at = m_outputPoint ? m_outputPoint.position : transform.position + Vector3.up;
        GameObject bar = Instantiate(c.m_to.gameObject, at, Quaternion.identity);
        ItemDrop.OnCreateNew(bar, m_nview.GetZDO().GetBool(ZDOVars.s_cheated));
        m_produceEffects.Create(transform.position, transform.rotation);
    }
}
