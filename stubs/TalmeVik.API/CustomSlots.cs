// Small working replacement for the shared TalmeVik API (not the published assembly): the custom slot registry. Add and RemoveAll reach the
// registered provider's Added and Removed (a provider registered later is handed every slot); Get and Set of
// a Storage or Equipment slot reach its Get and Set, Linked and Show slots read their owner's Source; what the
// provider Reports goes to Changed.
using System;
using System.Collections.Generic;
using System.Linq;

namespace TalmeVik.API
{
    public static class CustomSlots
    {
        static readonly Providers<SlotProvider> All = new Providers<SlotProvider>();
        static readonly List<SlotDef> List = new List<SlotDef>(8);

        // AzuEPI manages the inventory (set by the host).
        public static bool AzuManaged { get; set; }

        // Items that went into or out of a slot, as the provider reports them.
        public static event Action<SlotChange> Changed;

        public static void Register(string owner, SlotProvider provider)
        {
            if (All.Set(owner, provider)) Announce();
        }

        public static void Unregister(string owner)
        {
            if (All.Drop(owner)) Announce();
        }

        // A slot of the same owner and id is replaced.
        public static SlotDef Add(string owner, SlotDef def)
        {
            SlotDef old = Find(owner, def.Id);
            if (old != null) Drop(old);
            def.Owner = owner;
            List.Add(def);
            All.Current?.Added(def);
            return def;
        }

        public static void RemoveAll(string owner)
        {
            foreach (SlotDef d in List.Where(x => x.Owner == owner).ToArray()) Drop(d);
        }

        // Every slot, by Order, then in the order added.
        public static SlotDef[] Snapshot() => List.OrderBy(d => d.Order).ToArray();

        public static ItemDrop.ItemData Get(string owner, string id)
        {
            SlotDef d = Find(owner, id);
            if (d == null) return null;
            if (d.Mode == SlotMode.Linked || d.Mode == SlotMode.Show)
                return d.Source != null && Player.m_localPlayer != null ? d.Source(Player.m_localPlayer) : null;
            SlotProvider p = All.Current;
            return p != null ? p.Get(d) : null;
        }

        // Null empties the slot; false when it doesn't take the item.
        public static bool Set(string owner, string id, ItemDrop.ItemData item)
        {
            SlotDef d = Find(owner, id);
            SlotProvider p = All.Current;
            if (d == null || p == null || (item != null && !d.Allows(item))) return false;
            return p.Set(d, item);
        }

        // The mod a slot id came from.
        public static string OriginOf(string id)
        {
            SlotDef d = List.Find(x => x.Id == id);
            return d == null ? null : string.IsNullOrEmpty(d.Origin) ? d.Owner : d.Origin;
        }

        public static void Report(SlotChange change) => Changed?.Invoke(change);

        static SlotDef Find(string owner, string id) => List.Find(x => x.Owner == owner && x.Id == id);

        static void Drop(SlotDef d)
        {
            List.Remove(d);
            All.Current?.Removed(d);
        }

        static void Announce()
        {
            SlotProvider p = All.Current;
            if (p == null) return;
            foreach (SlotDef d in List.ToArray()) p.Added(d);
        }
    }
}
