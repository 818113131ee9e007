// Stand-in for the game's TeleportWorld (not the game): a portal, linked to the portal with the same tag.
using UnityEngine;

public class TeleportWorld : MonoBehaviour, Hoverable, Interactable, TextReceiver
{
    private ZNetView m_nview;

    private void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        if (m_nview && m_nview.IsValid() && ZDOMan.instance != null) ZDOMan.instance.AddPortal(m_nview.GetZDO());
    }

    public string GetText() => m_nview && m_nview.IsValid() ? m_nview.GetZDO().GetString(ZDOVars.s_tag) : "";

    // Using the portal opens the text prompt on its tag.
    public bool Interact(Humanoid human, bool hold, bool alt)
    {
        if (hold) return false;
        TextInput.instance.RequestText(this, "$piece_portal_tag", 10);
        return true;
    }

    public bool UseItem(Humanoid user, ItemDrop.ItemData item) => false;

    public void SetText(string text)
    {
        if (m_nview && m_nview.IsValid()) m_nview.GetZDO().Set(ZDOVars.s_tag, text);
    }

    private bool HaveTarget() => m_nview && m_nview.IsValid() && m_nview.GetZDO().GetConnectionZDOID(ZDOExtraData.ConnectionType.Portal) != ZDOID.None;

    public string GetHoverName() => "$piece_portal";

    public string GetHoverText() => Localization.instance.Localize("$piece_portal $piece_portal_tag:\"" + GetText() + "\"\n" +
                                                                   (HaveTarget() ? "$piece_portal_connected" : "$piece_portal_unconnected"));
}
