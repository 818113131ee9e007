using System;
using System.Collections.Generic;
using System.Threading;

namespace LanlaNia.Core
{
    /// <summary>
    /// What went wrong this session, for the fault badge and the log at the end of the Customize
    /// menu. Reports may come from a worker thread (the vanilla check), so everything goes
    /// through one lock. A repeat of the same kind and place only counts up.
    /// </summary>
    public static class Faults
    {
        public sealed class Entry
        {
            /// <summary>0 a patch, 1 an error, 2 a changed method, 3 a part switched off.</summary>
            public int Kind;
            public string Where;
            /// <summary>About another mod's code rather than the game's or ours.</summary>
            public bool External;
            public int Count;
        }

        private static readonly object Gate = new object();
        private static readonly List<Entry> All = new List<Entry>(16);
        private static readonly Queue<Entry> Toasts = new Queue<Entry>(4);
        private static int _version, _count;

        /// <summary>Goes up on every report, so the badge knows when to redraw.</summary>
        public static int Version => Volatile.Read(ref _version);

        public static int Count => Volatile.Read(ref _count);

        public static void Report(int kind, string where, string message, string detail)
        {
            where = where ?? "?";
            // Another mod's method is named "Mod · Ns.Type.Method(...)"; the game's and ours
            // carry no mod name.
            bool external = where.IndexOf(" · ", StringComparison.Ordinal) >= 0;
            bool first = true;
            lock (Gate)
            {
                Entry e = null;
                for (int i = 0; i < All.Count && e == null; i++)
                    if (All[i].Kind == kind && All[i].Where == where) e = All[i];
                if (e != null)
                {
                    e.Count++;
                    first = false;
                }
                else
                {
                    e = new Entry { Kind = kind, Where = where, External = external, Count = 1 };
                    All.Add(e);
                    Toasts.Enqueue(e);
                    _count = All.Count;
                }
                _version++;
            }
            // A repeat is counted, not logged again.
            if (!first) return;
            string line = "TalmeVik UI fault (" + where + "): " + message + (string.IsNullOrEmpty(detail) ? "" : "\n" + detail);
            if (kind == 1) Plugin.Log.LogError(line);
            else Plugin.Log.LogWarning(line);
        }

        /// <summary>Every fault, ours first and then the other mods'.</summary>
        public static void Snapshot(List<Entry> into)
        {
            into.Clear();
            lock (Gate)
            {
                for (int i = 0; i < All.Count; i++) if (!All[i].External) into.Add(All[i]);
                for (int i = 0; i < All.Count; i++) if (All[i].External) into.Add(All[i]);
            }
        }

        /// <summary>The next fault not yet shown as a toast, or null once all have been.</summary>
        public static Entry NextToast()
        {
            lock (Gate) return Toasts.Count > 0 ? Toasts.Dequeue() : null;
        }

        /// <summary>
        /// A name as plain text inside rich text: method keys hold brackets such as
        /// "&lt;Awake&gt;b__0" that would otherwise read as tags.
        /// </summary>
        public static string Plain(string s)
        {
            if (string.IsNullOrEmpty(s)) return "";
            return "<noparse>" + s.Replace("</noparse>", "") + "</noparse>";
        }
    }
}
