// Stand-in for Quick Stack Store's QuickStackStore.RestockModule (not the mod): carried stacks are
// filled up from the chests in range, except in the cells it counts as equipment slots.
using UnityEngine;

namespace QuickStackStore
{
    public static class RestockModule
    {
        public static void DoRestock(Player player)
        {
            Inventory bag = player.GetInventory();
            foreach (ItemDrop.ItemData stack in bag.GetAllItems().ToArray())
            {
                if (CompatibilitySupport.IsEquipSlot(bag.GetHeight(), bag.GetWidth(), stack.m_gridPos)) continue;
                foreach (Container chest in Nearby.Chests(player))
                    foreach (ItemDrop.ItemData item in chest.GetInventory().GetAllItems().ToArray())
                    {
                        int room = stack.m_shared.m_maxStackSize - stack.m_stack;
                        if (room <= 0 || item.m_shared.m_name != stack.m_shared.m_name) continue;
                        int n = Mathf.Min(room, item.m_stack);
                        chest.GetInventory().RemoveItem(item, n);
                        stack.m_stack += n;
                    }
            }
            bag.Changed(false, false);
        }
    }
}
