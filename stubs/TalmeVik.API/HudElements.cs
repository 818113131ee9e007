// Small working replacement for the shared TalmeVik API (not the published assembly): the HUD element registry. Add hands a mod's panel to the
// registered provider's Added, Remove to Removed, and a change of the element (title, looks, options, skins)
// to Updated; a provider registered later is handed every element already added.
using System.Collections.Generic;
using UnityEngine;

namespace TalmeVik.API
{
    public static class HudElements
    {
        static readonly Providers<HudProvider> All = new Providers<HudProvider>();
        static readonly List<HudElement> List = new List<HudElement>(8);

        public static void Register(string owner, HudProvider provider)
        {
            if (All.Set(owner, provider)) Announce();
        }

        public static void Unregister(string owner)
        {
            if (All.Drop(owner)) Announce();
        }

        public static HudElement Add(string owner, string id, string title, RectTransform rect)
        {
            var e = new HudElement(owner, id, title, rect);
            List.Add(e);
            All.Current?.Added(e);
            return e;
        }

        public static void Remove(HudElement e)
        {
            if (e == null || !List.Remove(e)) return;
            e.Gone = true;
            All.Current?.Removed(e);
        }

        public static HudElement[] Snapshot() => List.ToArray();

        internal static void Changed(HudElement e)
        {
            if (List.Contains(e)) All.Current?.Updated(e);
        }

        static void Announce()
        {
            HudProvider p = All.Current;
            if (p == null) return;
            foreach (HudElement e in List.ToArray()) p.Added(e);
        }
    }
}
