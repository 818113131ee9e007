// Small working replacement for the shared TalmeVik API (not the published assembly): the gauge registry. Add hands a mod's gauge to the registered
// provider's Added, Remove to Removed, Update (after the mod changed more than the value) to Updated; a provider
// registered later is handed every gauge already added.
using System.Collections.Generic;

namespace TalmeVik.API
{
    public static class HudGauges
    {
        static readonly Providers<GaugeProvider> All = new Providers<GaugeProvider>();
        static readonly List<HudGauge> List = new List<HudGauge>(4);

        public static void Register(string owner, GaugeProvider provider)
        {
            if (All.Set(owner, provider)) Announce();
        }

        public static void Unregister(string owner)
        {
            if (All.Drop(owner)) Announce();
        }

        // True when a provider draws it.
        public static bool Add(string owner, HudGauge g)
        {
            g.Owner = owner;
            if (!List.Contains(g)) List.Add(g);
            GaugeProvider p = All.Current;
            return p != null && p.Added(g);
        }

        public static void Remove(HudGauge g)
        {
            if (List.Remove(g)) All.Current?.Removed(g);
        }

        public static void Update(HudGauge g)
        {
            if (!List.Contains(g)) return;
            g.Revision++;
            All.Current?.Updated(g);
        }

        static void Announce()
        {
            GaugeProvider p = All.Current;
            if (p == null) return;
            foreach (HudGauge g in List.ToArray()) p.Added(g);
        }
    }
}
