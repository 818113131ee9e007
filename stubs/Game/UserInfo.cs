// Stand-in for the game's UserInfo (not the game): a user's display name and platform id.
using Splatform;

public class UserInfo
{
    public string m_displayName = "";
    public PlatformUserID m_id;

    // The local user: the local player's name, or the profile's.
    public static UserInfo GetLocalUser()
    {
        string name = Player.m_localPlayer ? Player.m_localPlayer.GetPlayerName()
            : Game.instance != null && Game.instance.GetPlayerProfile() != null ? Game.instance.GetPlayerProfile().GetName() : "";
        return new UserInfo { m_displayName = name, m_id = new PlatformUserID("Local_" + ZNet.GetUID()) };
    }

    public string GetDisplayName() => m_displayName;

    public void Serialize(ref ZPackage pkg)
    {
        pkg.Write(m_displayName);
        pkg.Write(m_id.ToString());
    }

    public void Deserialize(ref ZPackage pkg)
    {
        m_displayName = pkg.ReadString();
        m_id = new PlatformUserID(pkg.ReadString());
    }
}
