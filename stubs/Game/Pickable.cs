// Stand-in for the game's Pickable (not the game): something picked by hand (berries, mushrooms) that
// grows back; whether it is picked (s_picked) and when (s_pickedTime, ticks) live in its ZDO.
using System;
using UnityEngine;

public class Pickable : MonoBehaviour, Hoverable, Interactable
{
    public GameObject m_itemPrefab;
    public int m_amount = 1;
    public string m_overrideName = "";
    public float m_respawnTimeMinutes;

    private ZNetView m_nview;
    private bool m_picked;

    private void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        if (!m_nview || m_nview.GetZDO() == null) return;
        m_nview.Register<bool>("RPC_SetPicked", RPC_SetPicked);
        m_nview.Register<int>("RPC_Pick", RPC_Pick);
        m_picked = m_nview.GetZDO().GetBool(ZDOVars.s_picked);
    }

    private void Update()
    {
        if (!m_nview || !m_nview.IsValid()) return;
        m_picked = m_nview.GetZDO().GetBool(ZDOVars.s_picked);
        if (!m_picked || m_respawnTimeMinutes <= 0f || !m_nview.IsOwner()) return;
        DateTime now = ZNet.instance ? ZNet.instance.GetTime() : DateTime.Now;
        if ((now - new DateTime(m_nview.GetZDO().GetLong(ZDOVars.s_pickedTime))).TotalMinutes >= m_respawnTimeMinutes)
            SetPicked(false);
    }

    public bool CanBePicked() => !m_picked;

    public string GetHoverName()
    {
        if (!string.IsNullOrEmpty(m_overrideName)) return m_overrideName;
        ItemDrop drop = m_itemPrefab ? m_itemPrefab.GetComponent<ItemDrop>() : null;
        return drop ? drop.m_itemData.m_shared.m_name : name;
    }

    public string GetHoverText()
    {
        if (m_picked) return "";
        return Localization.instance.Localize(GetHoverName() + "\n[<color=yellow><b>$KEY_Use</b></color>] $inventory_pickup");
    }

    public bool Interact(Humanoid character, bool repeat, bool alt)
    {
        if (!m_nview || !m_nview.IsValid() || m_picked) return false;
        m_nview.InvokeRPC("RPC_Pick", 0);
        return true;
    }

    public bool UseItem(Humanoid user, ItemDrop.ItemData item) => false;

    private void SetPicked(bool picked)
    {
        m_picked = picked;
        m_nview.GetZDO().Set(ZDOVars.s_picked, picked);
        if (picked) m_nview.GetZDO().Set(ZDOVars.s_pickedTime, ZNet.instance ? ZNet.instance.GetTime().Ticks : DateTime.Now.Ticks);
    }

    private void RPC_SetPicked(long sender, bool picked)
    {
        if (m_nview.IsOwner()) SetPicked(picked);
    }

    // The owner drops the picked items and marks it picked (or removes it, if it does not grow back).
    private void RPC_Pick(long sender, int bonus)
    {
        if (!m_nview.IsOwner() || m_picked) return;
        // Every item appears at one fixed point half a metre above the pickable and no pick effect
        // plays, whereas the game's Pickable scatters its drops around that point and plays its
        // pick effects.
        for (int i = 0; i < m_amount + bonus; i++)
            if (m_itemPrefab) Instantiate(m_itemPrefab, transform.position + Vector3.up * 0.5f, Quaternion.identity);
        if (m_respawnTimeMinutes > 0f) SetPicked(true);
        else ZNetScene.instance.Destroy(gameObject);
    }
}
