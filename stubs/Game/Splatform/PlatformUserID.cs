// Stand-in for the game's Splatform.PlatformUserID (not the game): a platform user id ("Platform_user").
namespace Splatform
{
    public struct PlatformUserID : System.IEquatable<PlatformUserID>
    {
        public string m_userID;

        public PlatformUserID(string userID) { m_userID = userID; }

        public bool IsValid => !string.IsNullOrEmpty(m_userID);

        // Hides the platform part of an id, so only the user part is shown.
        public static PlatformUserID FilterPlatformUserID(PlatformUserID id)
        {
            if (!id.IsValid) return id;
            int sep = id.m_userID.IndexOf('_');
            return sep >= 0 ? new PlatformUserID(id.m_userID.Substring(sep + 1)) : id;
        }

        public bool Equals(PlatformUserID o) => m_userID == o.m_userID;
        public override bool Equals(object o) => o is PlatformUserID p && Equals(p);
        public override int GetHashCode() => m_userID != null ? m_userID.GetHashCode() : 0;
        public static bool operator ==(PlatformUserID a, PlatformUserID b) => a.Equals(b);
        public static bool operator !=(PlatformUserID a, PlatformUserID b) => !a.Equals(b);
        public override string ToString() => m_userID ?? "";
    }
}
