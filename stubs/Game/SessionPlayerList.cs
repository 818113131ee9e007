// Stand-in for the game's SessionPlayerList (not the game): the "current players" window of the
// pause menu, one entry per player of the session (from ZNet's player list); Close removes it.
using System.Collections.Generic;
using UnityEngine;

public class SessionPlayerList : MonoBehaviour
{
    List<SessionPlayerListEntry> _allPlayers = new List<SessionPlayerListEntry>();

    void Awake()
    {
        if (!ZNet.instance) return;
        long self = ZNet.GetUID();
        foreach (ZNet.PlayerInfo info in ZNet.instance.GetPlayerList())
        {
            SessionPlayerListEntry entry = GuiParts.Add<SessionPlayerListEntry>(transform, "PlayerEntry");
            UserInfo user = info.m_userInfo ?? new UserInfo { m_displayName = info.m_name };
            entry.Setup(info.m_name, user, user.m_id.ToString() == UserInfo.GetLocalUser().m_id.ToString(), info.m_host == "" || info.m_host == null, ZNet.instance.IsServer());
            _allPlayers.Add(entry);
        }
    }

    public void Close() => Destroy(gameObject);
}
