using System.Collections.Generic;
using System.Text;
using TalmeVik.API;
using LanlaNia.Core;
using static LanlaNia.Core.Prefs;
using UnityEngine;

namespace LanlaNia.Hud
{
    // The HUD panels other mods add, as SLUI elements - so they go through the
    // same place/hide/scale/find/lock kit as the rest of the HUD, and read the
    // mod's prefs font and accent. Nobody registers these; a mod calls
    // TalmeVik.API.HudElement.Add with what it already wears.
    public static class ExtElements
    {
        /// <summary>
        /// Keeps only the six look bits that ExtRig knows (1 to 32).
        /// </summary>
        private const int LookMask = 63;

        // Bumps when the set changes, so the page knows the pick-list under it is stale.
        public static int Version { get; private set; }

        private static readonly List<ExtRig> Rigs = new List<ExtRig>(8);
        private static readonly Dictionary<string, Elem> Elems = new Dictionary<string, Elem>(8);
        private static ExtHost _host;

        // What the page lists, one target per panel.
        public static ExtTarget[] Targets()
        {
            var list = new ExtTarget[Rigs.Count];
            for (int i = 0; i < list.Length; i++)
                list[i] = new ExtTarget(Rigs[i]);

            return list;
        }

        /// <summary>
        /// Re-adding the same source first drops its old rig. With no config loaded, nothing is
        /// registered.
        /// </summary>
        public static void Add(HudElement src)
        {
            Remove(src);
            if (Prefs.Cfg == null)
                return;

            string key = Key(src);
            int look = (int)src.Looks & LookMask;
            // The Elem is kept by key across re-adds, so its saved options carry over. It is
            // rebuilt only when the looks mask changes. When the lookup misses, e is null and the
            // Remove call passes null.
            if (!Elems.TryGetValue(key, out var e) || e.ExtLook != look)
            {
                Prefs.All.Remove(e);
                e = new Elem(
                    Prefs.Cfg,
                    key,
                    true,
                    true,
                    "The " + src.Id + " element of " + src.Owner,
                    true,
                    true,
                    true,
                    true,
                    look
                );
                Elems[key] = e;
            }

            if (!Prefs.All.Contains(e))
                Prefs.All.Add(e);

            // Each Add builds a new rig, which takes the panel's current position and scale as its
            // home.
            Rigs.Add(new ExtRig(src, e, new ExtOptions(src, key)));
            Version++;
            Host();
        }

        // Redraw after the mod changed its own card. Collected rather than done
        // at once: a panel re-applies a whole group of patches when one thing
        // moves, and each one comes through here.
        public static void Update(HudElement src)
        {
            // Each source is listed at most once; Rebuild re-adds it once, on the next Tick.
            if (!Dirty.Contains(src))
                Dirty.Add(src);
        }

        // Whether a mod's panel has been dragged into a place of its own.
        public static bool Placed(string owner, string id)
        {
            return Elems.TryGetValue(Key(owner, id), out var e) && e.Placed;
        }

        public static void Remove(HudElement src)
        {
            // Walks backward, since Drop removes from the list.
            for (int i = Rigs.Count - 1; i >= 0; i--)
                if (ReferenceEquals(Rigs[i].Source, src))
                {
                    Drop(i);
                    Version++;
                }
        }

        public static void Clear()
        {
            for (int i = Rigs.Count - 1; i >= 0; i--)
                Drop(i);
            Version++;
        }

        public static void Tick()
        {
            if (Dirty.Count > 0)
                Rebuild();

            // Walks backward. Dead panels are collected first and removed after the loop, because
            // Remove changes Rigs.
            for (int i = Rigs.Count - 1; i >= 0; i--)
            {
                var r = Rigs[i];
                if (r.Alive)
                    r.Tick();
                else
                    Dead.Add(r.Source);
            }

            if (Dead.Count == 0)
                return;

            for (int i = 0; i < Dead.Count; i++)
                Remove(Dead[i]);
            Dead.Clear();
        }

        private static readonly List<HudElement> Dead = new List<HudElement>(2);
        private static readonly List<HudElement> Dirty = new List<HudElement>(2);

        private static void Rebuild()
        {
            for (int i = 0; i < Dirty.Count; i++)
            {
                var src = Dirty[i];
                bool have = false;
                for (int j = 0; j < Rigs.Count && !have; j++)
                    have = ReferenceEquals(Rigs[j].Source, src);

                // Only sources still registered and alive are rebuilt, so a panel removed before
                // the tick does not come back.
                if (have && src.Alive)
                    Add(src);
            }

            Dirty.Clear();
        }

        private static void Drop(int i)
        {
            var rig = Rigs[i];
            Rigs.RemoveAt(i);
            // Release puts back the panel's alpha, scale and position before the Elem can leave
            // Prefs.All.
            rig.Release();

            bool shared = false;
            for (int j = 0; j < Rigs.Count; j++)
                shared |= ReferenceEquals(Rigs[j].E, rig.E);
            if (!shared)
                Prefs.All.Remove(rig.E);
        }

        private static string Key(HudElement src)
        {
            return Key(src.Owner, src.Id);
        }

        // One element's own config key, exactly as the page and the place files
        // name it - what else has to find a block fastens onto has to say it the
        // same way, or finds it in a file with nothing attached.
        public static string OptionKey(string key, string id)
        {
            // For example, key "x.Mod.Bar" with id "a b" gives "x.Mod.Bar.a_b".
            var sb = new StringBuilder(key.Length + 1 + id.Length);
            sb.Append(key).Append('.');
            Append(sb, id);

            return sb.ToString();
        }

        private static string Key(string owner, string id)
        {
            // For example, owner "My Mod" with id "bar" gives "x.My_Mod.bar". Any character other
            // than a letter, digit, '.', '-' or '_' becomes '_'.
            var sb = new StringBuilder(8 + owner.Length + id.Length);
            sb.Append("x.");
            Append(sb, owner);
            sb.Append('.');
            Append(sb, id);

            return sb.ToString();
        }

        private static void Append(StringBuilder sb, string s)
        {
            for (int i = 0; i < s.Length; i++)
            {
                char c = s[i];
                sb.Append(
                    char.IsLetterOrDigit(c) || c == '.' || c == '-' || c == '_' ? c : '_'
                );
            }
        }

        private static void Host()
        {
            // One persistent host is made on the first Add and kept across scenes.
            if (_host)
                return;

            var go = new GameObject("LanlaNia_ExtHud");
            HotReload.Track(go);
            Object.DontDestroyOnLoad(go);
            _host = go.AddComponent<ExtHost>();
        }
    }
}
