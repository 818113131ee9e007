// Stand-in for the game's UserManagement.PlayerListManagement (not the game): a list of platform users.
using System.Collections.Generic;
using Splatform;

namespace UserManagement
{
    public class PlayerListManagement
    {
        protected readonly HashSet<PlatformUserID> m_users = new HashSet<PlatformUserID>();
        public bool Contains(PlatformUserID user) => m_users.Contains(user);
        public void Add(PlatformUserID user) => m_users.Add(user);
        public void Remove(PlatformUserID user) => m_users.Remove(user);
    }
}
