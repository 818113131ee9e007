// Small working replacement for the shared TalmeVik API (not the published assembly): containers a mod docks into the host's custom grid, with
// the header each gets.
using System;

namespace TalmeVik.API
{
    public class ContainerDock
    {
        public string Owner { get; }
        readonly Func<Container, bool> _matches;
        readonly Func<Container, string> _title;

        internal ContainerDock(string owner, Func<Container, bool> matches, Func<Container, string> title)
        {
            Owner = owner; _matches = matches; _title = title;
        }

        internal bool Matches(Container c) { try { return _matches != null && _matches(c); } catch { return false; } }

        public string TitleOf(Container c) { try { return _title?.Invoke(c); } catch { return null; } }
    }
}
