// Small working replacement for the shared TalmeVik API (not the published assembly): one look a HUD element offers.
using System;

namespace TalmeVik.API
{
    public class HudSkin
    {
        public string Id { get; }
        public Func<string> Name { get; }

        internal HudSkin(string id, Func<string> name) { Id = id; Name = name ?? (() => id); }
    }
}
