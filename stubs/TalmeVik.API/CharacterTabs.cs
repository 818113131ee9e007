// Small working replacement for the shared TalmeVik API (not the published assembly): the character tab registry. A host that draws the tabs
// claims them; Version moves whenever the set changes.
using System;
using System.Collections.Generic;

namespace TalmeVik.API
{
    public static class CharacterTabs
    {
        static readonly List<CharacterTab> List = new List<CharacterTab>(4);
        static readonly List<string> Hosts = new List<string>(1);

        public static IReadOnlyList<CharacterTab> All => List;
        public static int Version { get; private set; }

        public static void Claim(string owner) { if (!Hosts.Contains(owner)) Hosts.Add(owner); Version++; }
        public static void Release(string owner) { if (Hosts.Remove(owner)) Version++; }

        // A tab of the same owner and id is replaced.
        public static CharacterTab Add(string owner, string id, Func<string> title, Action click)
        {
            List.RemoveAll(t => t.Owner == owner && t.Id == id);
            var tab = new CharacterTab(owner, id, title, click);
            List.Add(tab);
            Version++;
            return tab;
        }

        public static void RemoveAll(string owner)
        {
            if (List.RemoveAll(t => t.Owner == owner) > 0) Version++;
        }
    }
}
