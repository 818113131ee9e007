// Stand-in for the game's Fireplace (not the game): a fire that burns fuel over time. Its fuel (s_fuel),
// on/off state (s_state) and the time it last burned (s_lastTime) live in its ZDO; fuel is added
// through the owner by RPC.
using UnityEngine;

public class Fireplace : MonoBehaviour, Hoverable, Interactable
{
    public string m_name = "Fire";
    public float m_startFuel = 3f;
    public float m_maxFuel = 10f;
    public float m_secPerFuel = 3f;
    public bool m_infiniteFuel;
    public bool m_canTurnOff;
    public bool m_canRefill = true;
    public ItemDrop m_fuelItem;
    public EffectList m_fuelAddedEffects = new EffectList();

    private ZNetView m_nview;

    private void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        if (!m_nview || m_nview.GetZDO() == null) return;
        m_nview.Register("RPC_AddFuel", RPC_AddFuel);
        m_nview.Register("RPC_ToggleOn", RPC_ToggleOn);
    }

    private void Start()
    {
        if (m_nview && m_nview.IsValid() && m_nview.IsOwner() && m_nview.GetZDO().GetFloat(ZDOVars.s_fuel, -1f) < 0f)
        {
            m_nview.GetZDO().Set(ZDOVars.s_fuel, m_startFuel);
            m_nview.GetZDO().Set(ZDOVars.s_state, 1);
        }
    }

    private void Update() => UpdateFireplace();

    // Burns fuel while the fire is on.
    private void UpdateFireplace()
    {
        if (!m_nview || !m_nview.IsValid() || !m_nview.IsOwner() || m_infiniteFuel || !IsOn()) return;
        float fuel = m_nview.GetZDO().GetFloat(ZDOVars.s_fuel);
        if (fuel <= 0f) return;
        // Fuel burns here by each frame's Time.deltaTime while the owner runs, and s_lastTime is
        // written but never read. The game's Fireplace instead burns the time that has passed on
        // the network clock since s_lastTime, so its fire also burns down while no one is near it.
        m_nview.GetZDO().Set(ZDOVars.s_fuel, Mathf.Max(0f, fuel - Time.deltaTime / m_secPerFuel));
        m_nview.GetZDO().Set(ZDOVars.s_lastTime, ZNet.instance ? ZNet.instance.GetTime().Ticks : 0L);
    }

    private bool IsOn() => !m_canTurnOff || m_nview.GetZDO().GetInt(ZDOVars.s_state, 1) != 0;


    public string GetHoverName() => m_name;

    public string GetHoverText()
    {
        if (!m_nview || !m_nview.IsValid() || m_infiniteFuel) return Localization.instance.Localize(m_name);
        float fuel = m_nview.GetZDO().GetFloat(ZDOVars.s_fuel);
        string text = m_name + " ( $piece_fire_fuel " + Mathf.Ceil(fuel) + "/" + (int)m_maxFuel + " )";
        if (m_canRefill) text += "\n[<color=yellow><b>$KEY_Use</b></color>] $piece_use " + m_fuelItem.m_itemData.m_shared.m_name;
        return Localization.instance.Localize(text);
    }

    // Use adds a fuel item; a fire that can be turned off goes off (and on) instead while it burns.
    public bool Interact(Humanoid user, bool hold, bool alt)
    {
        if (hold || !m_canRefill || m_infiniteFuel) return false;
        if (m_canTurnOff && !alt && m_nview.GetZDO().GetFloat(ZDOVars.s_fuel) > 0f)
        {
            m_nview.InvokeRPC("RPC_ToggleOn");
            return true;
        }
        string fuel = m_fuelItem.m_itemData.m_shared.m_name;
        if (!user.GetInventory().HaveItem(fuel))
        {
            user.Message(MessageHud.MessageType.Center, "$msg_outof " + fuel);
            return false;
        }
        if (Mathf.CeilToInt(m_nview.GetZDO().GetFloat(ZDOVars.s_fuel)) >= m_maxFuel)
        {
            user.Message(MessageHud.MessageType.Center, Localization.instance.Localize("$msg_cantaddmore", fuel));
            return false;
        }
        user.Message(MessageHud.MessageType.Center, Localization.instance.Localize("$msg_fireadding", fuel));
        user.GetInventory().RemoveItem(fuel, 1);
        m_nview.InvokeRPC("RPC_AddFuel");
        return true;
    }

    public bool UseItem(Humanoid user, ItemDrop.ItemData item)
    {
        if (!m_canRefill || m_infiniteFuel || item.m_shared.m_name != m_fuelItem.m_itemData.m_shared.m_name) return false;
        return Interact(user, false, true);
    }

    private void RPC_AddFuel(long sender)
    {
        if (!m_nview.IsOwner()) return;
        float fuel = m_nview.GetZDO().GetFloat(ZDOVars.s_fuel);
        if (Mathf.CeilToInt(fuel) >= m_maxFuel) return;
        m_nview.GetZDO().Set(ZDOVars.s_fuel, Mathf.Clamp(fuel + 1f, 0f, m_maxFuel));
        m_nview.GetZDO().Set(ZDOVars.s_state, 1);
        m_fuelAddedEffects.Create(transform.position, transform.rotation);
    }

    private void RPC_ToggleOn(long sender)
    {
        if (!m_nview.IsOwner()) return;
        m_nview.GetZDO().Set(ZDOVars.s_state, IsOn() ? 0 : 1);
    }
}
