using BepInEx;
using HarmonyLib;
using System;
using System.Collections.Generic;
using System.Text;
using UnityEngine;


namespace LanlaNia.Hud
{
    /// <summary>The join menu's server list as sortable rows; the view rebuilds only when
    /// the list, the sort or its direction changes; rows are reused and each server
    /// name is cleaned once and cached</summary>
    internal sealed class JoinRows
    {
        public const int ByName = 0, ByMods = 1, ByVersion = 2, ByPlayers = 3;

        public readonly List<JoinRow> View = new List<JoinRow>(256);
        private readonly List<JoinRow> _all = new List<JoinRow>(256);
        private readonly Dictionary<string, Name> _names = new Dictionary<string, Name>(512);
        private int _hash = int.MinValue, _count = -1;
        private int _sort = -2;
        private bool _desc;


        /// <summary>rebuilds the view from the game list; returns true when it rebuilt</summary>
        public bool Refresh(ServerListGui sg, int sort, bool desc)
        {
            // The game's filtered list is refreshed first when marked outdated, otherwise stale
            // entries would be read.
            if (OutdatedRef(sg)) sg.FilterList();
            List<ServerListEntryData> raw = ListRef(sg);
            int n = raw.Count;
            // The hash covers flags, player count and name of each entry in order; starting at the
            // count separates lists of different lengths.
            int h = n;
            for (int i = 0; i < n; ++i)
            {
                var e = raw[i];
                h = unchecked(h * 31 + (int)e.m_flags);
                h = unchecked(h * 31 + (int)e.m_playerCount);
                h = unchecked(h * 31 + (e.m_serverName != null ? e.m_serverName.GetHashCode() : 0));
            }
            // A colliding hash with the same count would skip a rebuild; Reset forces the next
            // call to rebuild.
            if (n == _count && h == _hash && sort == _sort && desc == _desc) return false;
            _count = n; _hash = h; _sort = sort; _desc = desc;

            // The name cache only grows with new names, so it is dropped past 20000 entries rather
            // than kept forever.
            if (_names.Count > 20000) _names.Clear();        // server name churn guard
            while (_all.Count < n) _all.Add(new JoinRow());
            View.Clear();
            for (int i = 0; i < n; ++i)
            {
                var row = _all[i];
                row.D = raw[i];
                row.Index = i;
                row.ModsText = null;
                row.Live = row.D.IsOnline;
                var v = row.D.m_gameVersion;
                // 1.2.3 becomes 1002003, assuming minor and patch stay below 1000.
                row.Version = (v.m_major * 1000 + v.m_minor) * 1000 + v.m_patch;
                string rawName = row.D.m_serverName ?? "";
                if (!_names.TryGetValue(rawName, out var nm)) { nm = Make(rawName); _names[rawName] = nm; }
                row.Name = nm.Clean;
                row.Key = nm.Key;
                View.Add(row);
            }
            // A negative sort keeps the game's own order; the initial _sort of -2 still differs
            // from any caller value, so the first call always rebuilds.
            if (sort >= ByName) View.Sort(Compare);
            return true;
        }

        /// <summary>sorts by name, mod count, version or player count, ties falling back
        /// to the name and then the game's own order; for the version and player sorts
        /// online games come first and offline ones follow by name; the direction flips
        /// the result</summary>
        private int Compare(JoinRow a, JoinRow b)
        {
            int c = 0;
            if (_sort == ByVersion || _sort == ByPlayers)
            {
                // Online games come first in both directions; offline games sort by name ascending
                // regardless of _desc.
                if (a.Live != b.Live) return a.Live ? -1 : 1;
                if (!a.Live) return CompareName(a, b);
            }

            switch (_sort)
            {
                case ByMods: c = ModCount(a).CompareTo(ModCount(b)); break;
                case ByVersion: c = a.Version.CompareTo(b.Version); break;
                case ByPlayers: uint pa = a.D.m_playerCount, pb = b.D.m_playerCount; c = pa.CompareTo(pb); break;
                // For the name sort the index tie-break is negated too, so equal names reverse
                // their game order.
                default: return _desc ? -CompareName(a, b) : CompareName(a, b);
            }
            // Ties fall back to ascending name even when descending.
            return c != 0 ? (_desc ? -c : c) : CompareName(a, b);
        }

        private static int ModCount(JoinRow a) => a.D.m_modifiers == null ? 0 : a.D.m_modifiers.Length;
        private static int CompareName(JoinRow a, JoinRow b)
        {
            int c = string.Compare(a.Key, b.Key, StringComparison.OrdinalIgnoreCase);
            return c != 0 ? c : a.Index.CompareTo(b.Index);
        }

        /* server names can carry markup and leading symbols; the sort key is the
         * cleaned name from its first letter or digit, compared case-insensitively */
        private static Name Make(string raw)
        {
            var n = new Name { Clean = Clean(raw) };
            int k = 0;
            while (k < n.Clean.Length && !char.IsLetterOrDigit(n.Clean[k])) k++;
            // A name of only symbols keeps the whole cleaned name as its key rather than an empty
            // one.
            n.Key = k >= n.Clean.Length ? n.Clean : n.Clean.Substring(k);
            return n;
        }

        /// <summary>the name without Unity tags, whitespace collapsed</summary>
        public static string Clean(string s)
        {
            if (string.IsNullOrEmpty(s)) return "";
            // The shared builder makes Clean usable from one thread only.
            var b = Sb;
            bool gap = true;
            b.Length = 0;
            for (int i = 0; i < s.Length; ++i)
            {
                char c = s[i];
                if (c == '<')
                {
                    int e = s.IndexOf('>', i + 1);
                    // A '<' counts as a tag only when a '>' follows and the next character looks
                    // like tag start, so "a < b" survives. An unclosed '<' is kept.
                    if (e > i + 1 && IsTag(s[i + 1])) { i = e; continue; }
                }
                if (char.IsControl(c) || char.IsWhiteSpace(c))
                {
                    if (!gap) b.Append(' ');
                    gap = true;
                }
                else { b.Append(c); gap = false; }
            }
            // Only one trailing space can exist, since runs collapse to one; leading gaps never
            // append.
            if (b.Length > 0 && b[b.Length - 1] == ' ') b.Length--;
            return b.ToString();
        }

        private sealed class Name
        {
            public string Clean;
            public string Key;
        }

        private static bool IsTag(char c) => c == '/' || c == '#' || c == '!' || c == '-' || char.IsLetter(c);
        private static readonly AccessTools.FieldRef<ServerListGui, List<ServerListEntryData>> ListRef =
            AccessTools.FieldRefAccess<ServerListGui, List<ServerListEntryData>>("m_filteredList");
        private static readonly AccessTools.FieldRef<ServerListGui, bool> OutdatedRef =
            AccessTools.FieldRefAccess<ServerListGui, bool>("m_filteredListOutdated");

        private static readonly StringBuilder Sb = new StringBuilder(96);

        public void Reset()
        {
            _hash = int.MinValue;
            _count = -1;
        }
    }

    /// <summary>one cached list row: the game entry, sort keys, the version
    /// number, and the entry's online flag</summary>
    internal sealed class JoinRow
    {
        public ServerListEntryData D;
        public string Name, Key, ModsText;
        public int Index;
        public int Version;
        public bool Live;
    }
}
