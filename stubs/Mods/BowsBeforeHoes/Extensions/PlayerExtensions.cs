// Stand-in for BowsBeforeHoes' BowsBeforeHoes.Extensions.PlayerExtensions (not the mod): each quiver
// holds its own one-row inventory; the worn quiver's is the player's quiver bar, and picking one of
// its items makes it the quiver's ammo in use.
using System.Collections.Generic;
using BowsBeforeHoes.Util;

namespace BowsBeforeHoes.Extensions
{
    public static class PlayerExtensions
    {
        static readonly Dictionary<ItemDrop.ItemData, Inventory> Quivers = new Dictionary<ItemDrop.ItemData, Inventory>();

        static ItemDrop.ItemData Worn(Player player)
        {
            foreach (ItemDrop.ItemData item in player.GetInventory().GetAllItems())
                if (item.m_equipped && item.m_dropPrefab && item.m_dropPrefab.GetComponent<QuiverSlot>()) return item;
            return null;
        }

        public static Inventory GetQuiverBarInventory(this Player player)
        {
            ItemDrop.ItemData quiver = player ? Worn(player) : null;
            if (quiver == null) return null;
            if (!Quivers.TryGetValue(quiver, out Inventory inv))
                Quivers[quiver] = inv = new Inventory("$item_quiver", null, BowsBeforeHoesPlugin.QuiverSlots.Value, 1);
            return inv;
        }

        public static void UseQuiverItem(this Player player, ItemDrop.ItemData item, bool fromInventoryGui)
        {
            Inventory inv = player.GetQuiverBarInventory();
            if (inv == null || !inv.ContainsItem(item)) return;
            foreach (ItemDrop.ItemData it in inv.GetAllItems()) it.m_equipped = it == item;
            inv.Changed(false, false);
        }
    }
}
