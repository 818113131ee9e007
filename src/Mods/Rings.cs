/*
 * Decides which items count as rings for the second ring slot, and only while EpicLoot is on. Any
 * classifies Utility items by their drop prefab's name and caches the answer per SharedData. Is
 * and Slot add the SlotRings setting on top of that.
 */
using System;
using System.Collections.Generic;

namespace LanlaNia.Mods
{
    // The second ring slot. Only rings, plus Andvaranaut.
    public static class Rings
    {
        public const int Count = 2;

        public static bool On => EpicLoot.On;
        public static bool Slot { get { return On && Plugin.SlotRings.Value; } }
        public static bool Is(ItemDrop.ItemData item) { return Plugin.SlotRings.Value && Any(item); }

        // Whether the item is a ring, regardless of the slot option.
        public static bool Any(ItemDrop.ItemData item)
        {
            if (!On || item == null || item.m_shared == null
                || item.m_shared.m_itemType != ItemDrop.ItemData.ItemType.Utility) return false;
            bool r;
            // The cache is keyed by SharedData, so all items of one kind are classified once. The
            // On check runs before the lookup, so disabling EpicLoot still returns false.
            if (Cache.TryGetValue(item.m_shared, out r)) return r;
            string n = item.m_dropPrefab ? item.m_dropPrefab.name : "";
            // Examples: a prefab named "GoldRing" counts, "SilverEarring" does not, and any item
            // whose name starts with "$jc_" never counts. With no drop prefab the name is empty,
            // so the result is false.
            r = !item.m_shared.m_name.StartsWith("$jc_", StringComparison.Ordinal)
                && ((n.EndsWith("Ring", StringComparison.OrdinalIgnoreCase)
                     && !n.EndsWith("Earring", StringComparison.OrdinalIgnoreCase))
                    || n == "Andvaranaut");
            Cache[item.m_shared] = r;
            return r;
        }

        static readonly Dictionary<ItemDrop.ItemData.SharedData, bool> Cache
            = new Dictionary<ItemDrop.ItemData.SharedData, bool>(16);
    }
}
