// Stand-in for the game's TeleportWorld (not the game): a portal, linked to the portal with the same tag.
using UnityEngine;

public class TeleportWorld : MonoBehaviour, Hoverable
{
    private ZNetView m_nview;

    private void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        if (m_nview && m_nview.IsValid() && ZDOMan.instance != null) ZDOMan.instance.AddPortal(m_nview.GetZDO());
    }

    public string GetText() => m_nview && m_nview.IsValid() ? m_nview.GetZDO().GetString(ZDOVars.s_tag) : "";

    private bool HaveTarget() => m_nview && m_nview.IsValid() && m_nview.GetZDO().GetConnectionZDOID(ZDOExtraData.ConnectionType.Portal) != ZDOID.None;

    public string GetHoverName() => "$piece_portal";

    public string GetHoverText() => Localization.instance.Localize("$piece_portal $piece_portal_tag:\"" + GetText() + "\"\n" +
                                                                   (HaveTarget() ? "$piece_portal_connected" : "$piece_portal_unconnected"));
}
