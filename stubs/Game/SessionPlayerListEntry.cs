// Stand-in for the game's SessionPlayerListEntry (not the game): one player of the current session
// with the actions offered on him (kick for the host, mute, report, block).
using Splatform;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

public class SessionPlayerListEntry : MonoBehaviour
{
    TextMeshProUGUI _characterNameText;
    TextMeshProUGUI _platformUserIdText;
    Image _gamerpic;
    UserInfo m_user;
    bool m_isOwnPlayer, m_isHost, m_canKick;

    internal void Setup(string characterName, UserInfo user, bool own, bool host, bool canKick)
    {
        _characterNameText = GuiParts.Text(transform, "CharacterName", characterName);
        _platformUserIdText = GuiParts.Text(transform, "PlatformUserId", user.m_id.ToString());
        _gamerpic = GuiParts.Add<Image>(transform, "Gamerpic");
        m_user = user;
        m_isOwnPlayer = own;
        m_isHost = host;
        m_canKick = canKick && !own;
    }

    public string CharacterName => _characterNameText ? _characterNameText.text : "";
    public string Gamertag => m_user != null ? m_user.GetDisplayName() : "";
    public PlatformUserID User => m_user != null ? m_user.m_id : default;
    public bool IsOwnPlayer => m_isOwnPlayer;
    public bool IsHost => m_isHost;
    public bool HasKick => m_canKick;
    public bool HasMute => !m_isOwnPlayer;
    public bool HasReport => !m_isOwnPlayer;
    public bool HasBlock => !m_isOwnPlayer;

    public void OnKick()
    {
        if (!m_canKick || !ZNet.instance) return;
        foreach (ZNetPeer peer in ZNet.instance.GetPeers())
            if (peer.m_playerName == CharacterName)
            {
                ZNet.instance.Disconnect(peer);
                return;
            }
    }

    public void OnMute()
    {
        if (MuteList.Instance.Contains(User)) MuteList.Instance.Remove(User);
        else MuteList.Instance.Add(User);
    }

    public void OnReport() { }

    public void OnBlock()
    {
        if (BlockList.Instance.Contains(User)) BlockList.Instance.Remove(User);
        else BlockList.Instance.Add(User);
    }
}
