// Small working replacement for the shared TalmeVik API (not the published assembly): the container dock registry. A host that docks
// containers claims them; Version moves whenever the set changes.
using System;
using System.Collections.Generic;

namespace TalmeVik.API
{
    public static class ContainerDocks
    {
        static readonly List<ContainerDock> List = new List<ContainerDock>(2);
        static readonly List<string> Hosts = new List<string>(1);

        public static IReadOnlyCollection<ContainerDock> All => List;
        public static int Version { get; private set; }

        public static void Claim(string owner) { if (!Hosts.Contains(owner)) Hosts.Add(owner); Version++; }
        public static void Release(string owner) { if (Hosts.Remove(owner)) Version++; }

        public static ContainerDock Add(string owner, Func<Container, bool> matches, Func<Container, string> title)
        {
            var d = new ContainerDock(owner, matches, title);
            List.Add(d);
            Version++;
            return d;
        }

        public static void RemoveAll(string owner)
        {
            if (List.RemoveAll(d => d.Owner == owner) > 0) Version++;
        }

        // The first dock that takes this container, or null.
        public static ContainerDock Find(Container c)
        {
            if (c == null) return null;
            foreach (ContainerDock d in List) if (d.Matches(c)) return d;
            return null;
        }
    }
}
