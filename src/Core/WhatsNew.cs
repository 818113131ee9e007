/*
 * Tracks which registered entries the user has already seen. The seen keys persist in the plugin's
 * SeenNew setting as one comma-separated string. Load reparses that string only when it differs
 * from the last one read. Entries whose When returns false are ignored by the unseen checks.
 * Version goes up on every register, reload and mark, so that callers can tell when to refresh.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace LanlaNia.Core
{
    /// <summary>
    /// Entries the user has not yet seen, stored by key; a translated label
    /// maps back to its key through <see cref="KeyOf"/>.
    /// </summary>
    public static class WhatsNew
    {
        public struct Entry
        {
            public string Key;
            public int Tab;
            public Func<bool> When;
        }

        public static int Version { get; private set; }

        public static void Register(Entry[] entries)
        {
            // Clearing the stamp makes the next KeyOf rebuild its label map from the new entries.
            _entries = entries;
            _stamp = null;
            Version++;
        }

        static bool Live(Entry e) => e.When == null || e.When();

        static void Load()
        {
            string raw = Plugin.SeenNew == null ? "" : (Plugin.SeenNew.Value ?? "");
            // _raw starts as null, so the first call always parses, even when the stored value is
            // empty.
            if (raw == _raw) return;
            _raw = raw;
            Seen.Clear();
            foreach (string k in raw.Split(','))
            {
                if (k.Length > 0) Seen.Add(k);
            }
            Version++;
        }

        public static bool Unseen(string key)
        {
            Load();
            // The key does not need to be registered. Any key not in the seen set reads as unseen.
            return key != null && !Seen.Contains(key);
        }

        public static bool AnyUnseen
        {
            get
            {
                Load();
                for (int i = 0; i < _entries.Length; i++)
                {
                    if (Live(_entries[i]) && !Seen.Contains(_entries[i].Key)) return true;
                }
                return false;
            }
        }

        public static bool TabUnseen(int tab)
        {
            Load();
            for (int i = 0; i < _entries.Length; i++)
            {
                if (_entries[i].Tab == tab && Live(_entries[i]) && !Seen.Contains(_entries[i].Key))
                {
                    return true;
                }
            }
            return false;
        }

        static Entry[] _entries = new Entry[0];

        static readonly HashSet<string> Seen = new HashSet<string>();
        static string _raw;

        // Rebuilt when the language changes, so this is not one allocation per frame.
        static readonly Dictionary<string, string> ByText = new Dictionary<string, string>(32);
        static string _stamp;

        public static string KeyOf(string label)
        {
            if (string.IsNullOrEmpty(label)) return null;
            // Only the identity of the stamp object is compared. Any new stamp object, even one
            // with equal text, triggers a rebuild.
            if (!ReferenceEquals(_stamp, Loc.Stamp))
            {
                _stamp = Loc.Stamp;
                ByText.Clear();
                foreach (Entry e in _entries)
                {
                    string t = Loc.T(e.Key);
                    // If two keys translate to the same text, the later entry wins. Keys with an
                    // empty translation cannot be found by their label.
                    if (!string.IsNullOrEmpty(t)) ByText[t] = e.Key;
                }
            }
            string k;
            return ByText.TryGetValue(label, out k) ? k : null;
        }

        public static void MarkSeen(IEnumerable<string> keys)
        {
            Load();
            bool any = false;
            foreach (string k in keys)
            {
                // any becomes true only when a key is newly added, so marking keys already seen
                // writes nothing.
                any |= k != null && Seen.Add(k);
            }
            if (!any || Plugin.SeenNew == null) return;
            // The keys are stored sorted, so the same set always gives the same string. Setting
            // _raw first keeps the next Load from reparsing the value just written.
            _raw = string.Join(",", Seen.OrderBy(x => x));
            Plugin.SeenNew.Value = _raw;
            Version++;
        }
    }
}
