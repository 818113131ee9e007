// Stand-in for the game's TombStone (not the game): a dead player's grave, a container that knows whose it is.
using UnityEngine;

public class TombStone : MonoBehaviour
{
    public string m_text = "$piece_tombstone";

    private ZNetView m_nview;
    private Container m_container;

    private void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        m_container = GetComponent<Container>();
    }

    public void Setup(string ownerName, long ownerUID)
    {
        if (!m_nview || !m_nview.IsValid()) return;
        m_nview.GetZDO().Set("ownerName", ownerName);
        m_nview.GetZDO().Set("owner", ownerUID);
        if (m_container) m_container.m_name = ownerName;
    }


    private bool IsOwner()
    {
        Player p = Player.m_localPlayer;
        return p && m_nview && m_nview.IsValid() && m_nview.GetZDO().GetLong("owner") == p.GetPlayerID();
    }

    // An emptied grave goes away.
    public void OnTakeAllSuccess()
    {
        Player p = Player.m_localPlayer;
        if (p && IsOwner() && Game.instance != null) Game.instance.IncrementPlayerStat(PlayerStatType.TombstonesOpenedOwn, 1f);
        if (m_nview && m_nview.IsValid() && ZNetScene.instance) ZNetScene.instance.Destroy(gameObject);
    }
}
