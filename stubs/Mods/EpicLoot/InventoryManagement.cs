// Stand-in for Epic Loot's EpicLoot_UnityLib.InventoryManagement (not the mod): the items the
// enchanting table may use, from the local player's inventory and the registered inventory
// providers, less the items that are bound (kept out of every list).
using System.Collections.Generic;

namespace EpicLoot_UnityLib
{
    public static class InventoryManagement
    {
        // The custom data key that marks an item the player has bound.
        internal const string BoundKey = EpicLoot.EpicLoot.Guid + "#bound";

        public static List<ItemDrop.ItemData> GetBoundItems()
        {
            var bound = new List<ItemDrop.ItemData>();
            Player p = Player.m_localPlayer;
            if (!p) return bound;
            foreach (ItemDrop.ItemData it in p.GetInventory().GetAllItems())
                if (it.m_customData.ContainsKey(BoundKey)) bound.Add(it);
            return bound;
        }

        // The player's own items first, then each provider's, without the bound ones.
        internal static List<ItemDrop.ItemData> GetItems()
        {
            var all = new List<ItemDrop.ItemData>();
            Player p = Player.m_localPlayer;
            if (!p) return all;
            List<ItemDrop.ItemData> bound = GetBoundItems();
            foreach (ItemDrop.ItemData it in p.GetInventory().GetAllItems())
                if (!bound.Contains(it)) all.Add(it);
            foreach (EpicLoot.API.Provider pr in EpicLoot.API.Providers.Values)
            {
                foreach (ItemDrop.ItemData it in pr.Items())
                    if (!bound.Contains(it) && !all.Contains(it)) all.Add(it);
            }
            return all;
        }

        // How many items of this name the player and the providers hold together.
        internal static int Count(string name)
        {
            int n = 0;
            Player p = Player.m_localPlayer;
            if (p) n += p.GetInventory().CountItems(name);
            foreach (EpicLoot.API.Provider pr in EpicLoot.API.Providers.Values)
                n += pr.Count(name);
            return n;
        }

        // Takes this many items of this name, from the player first, then from the items each provider
        // lists, item by item; the number taken.
        internal static int Take(string name, int amount)
        {
            int taken = 0;
            Player p = Player.m_localPlayer;
            if (p)
            {
                int own = System.Math.Min(amount, p.GetInventory().CountItems(name));
                if (own > 0) { p.GetInventory().RemoveItem(name, own); taken += own; }
            }
            foreach (EpicLoot.API.Provider pr in EpicLoot.API.Providers.Values)
                foreach (ItemDrop.ItemData it in new List<ItemDrop.ItemData>(pr.Items()))
                    if (taken < amount && it.m_shared.m_name == name) taken += pr.TakeExact(it, amount - taken);
            return taken;
        }
    }
}
