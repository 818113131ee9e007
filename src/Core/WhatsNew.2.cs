using System;
using System.Collections.Generic;
using System.Linq;

namespace LanlaNia.Core;

/// <summary>
/// A "new" dot that clears on its own once the tab has been opened. What counts as new is
/// the caller's list, keyed by what it means rather than where it is; the seen keys are one
/// setting, so a tab can move without the dot coming back.
/// </summary>
public static class WhatsNew
{
    /// <summary>
    /// Key names the feature and stays fixed across tab moves; Tab is the tab that shows the dot.
    /// </summary>
    public struct Entry
    {
        public string Key;
        public int    Tab;
        public Func<bool> When;          // optional — not shown when this is false
    }

    private static Entry[] _entries = new Entry[0];
    public static void Register(Entry[] entries)
    {
        // Replaces the whole list; clearing _stamp forces KeyOf to rebuild its label map against
        // the new entries.
        _entries = entries;
        _stamp = null;
        Version++;
    }

    private static readonly HashSet<string> Seen = new HashSet<string>();

    private static string _raw;
    private static string _stamp;

    private static bool Live(Entry e) => e.When == null || e.When();

    public static int Version { get; private set; }

    private static void Load()
    {
        // A missing setting reads as empty, so every entry counts as unseen.
        string raw = Plugin.SeenNew == null ? "" : (Plugin.SeenNew.Value ?? "");
        // The set is rebuilt only when the stored text has changed; MarkSeen keeps _raw in step
        // with what it writes, so its own save does not cause a rebuild.
        if (raw == _raw) return;
        _raw = raw;
        Seen.Clear();
        foreach (string s in raw.Split(new char[] { ',' }))
        {
            // Empty pieces from ",," or from a trailing comma are dropped.
            if (s.Length > 0) Seen.Add(s);
        }
        // Bumped on every change to the seen set so that listeners can redraw.
        Version++;
    }

    public static bool Unseen(string key)
    {
        Load();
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
            if (_entries[i].Tab == tab && Live(_entries[i]) && !Seen.Contains(_entries[i].Key)) return true;
        }
        return false;
    }

    // The same text under two keys would be ambiguous; the last one registered wins.
    private static readonly Dictionary<string, string> ByText = new Dictionary<string, string>(32);

    public static string KeyOf(string label)
    {
        if (string.IsNullOrEmpty(label)) return null;
        // A reference comparison on purpose: any new Loc.Stamp object means the texts may have
        // changed language and the map must be rebuilt.
        if ((object)_stamp != Loc.Stamp)
        {
            _stamp = Loc.Stamp;
            ByText.Clear();
            for (int i = 0; i < _entries.Length; i++)
            {
                // Labels are matched by their translated text, so a key whose text is empty cannot
                // be found from a label.
                string text = Loc.T(_entries[i].Key);
                if (string.IsNullOrEmpty(text)) continue;
                ByText[text] = _entries[i].Key;
            }
        }
        return ByText.TryGetValue(label, out string key) ? key : null;
    }

    public static void MarkSeen(IEnumerable<string> keys)
    {
        Load();
        bool changed = false;
        // Null keys are skipped, and only keys that are actually new count as a change, so there
        // is no write when nothing changed.
        foreach (string key in keys) changed |= key != null && Seen.Add(key);
        if (!changed || Plugin.SeenNew == null) return;

        // The keys are written sorted, so the same set always saves as the same string, whatever
        // order the keys were added in.
        _raw = string.Join(",", Seen.OrderBy(x => x));
        Plugin.SeenNew.Value = _raw;
        Version++;
    }
}
