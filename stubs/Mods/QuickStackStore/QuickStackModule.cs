// Stand-in for Quick Stack Store's QuickStackStore.QuickStackModule (not the mod): carried items go
// into the chests in range that already hold their kind; equipped items and the cells it counts as
// equipment or quick slots stay.
using UnityEngine;

namespace QuickStackStore
{
    public static class QuickStackModule
    {
        public static void DoQuickStack(Player player)
        {
            Inventory bag = player.GetInventory();
            foreach (Container chest in Nearby.Chests(player))
                foreach (ItemDrop.ItemData item in bag.GetAllItems().ToArray())
                {
                    if (item.m_equipped || CompatibilitySupport.IsEquipOrQuickSlot(bag.GetHeight(), bag.GetWidth(), item.m_gridPos)) continue;
                    if (chest.GetInventory().ContainsItemByName(item.m_shared.m_name)) chest.GetInventory().MoveItemToThis(bag, item);
                }
        }
    }
}
