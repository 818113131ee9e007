// Stand-in for RunicStorage's inventory actions (not the mod): quick stack into, and restock from,
// the chests within its range, and consolidating carried stacks; an item it counts as protected
// (IsProtected: an equipped one) is never moved or merged.
using System.Collections.Generic;
using UnityEngine;

namespace RunicStorage.Runtime
{
    internal sealed class InventoryActions
    {
        const float Range = 20f;

        internal static bool IsProtected(ItemDrop.ItemData item) => item.m_equipped;

        // Carried items go into the chests in range that already hold their kind.
        public void QuickStack()
        {
            Player player = Player.m_localPlayer;
            if (!player) return;
            Inventory bag = player.GetInventory();
            foreach (Container chest in Near(player))
                foreach (ItemDrop.ItemData item in bag.GetAllItems().ToArray())
                    if (!IsProtected(item) && chest.GetInventory().ContainsItemByName(item.m_shared.m_name))
                        chest.GetInventory().MoveItemToThis(bag, item);
        }

        // Carried stacks are filled up from the chests in range.
        public void Restock()
        {
            Player player = Player.m_localPlayer;
            if (!player) return;
            foreach (ItemDrop.ItemData stack in player.GetInventory().GetAllItems().ToArray())
            {
                if (IsProtected(stack)) continue;
                foreach (Container chest in Near(player))
                    foreach (ItemDrop.ItemData item in chest.GetInventory().GetAllItems().ToArray())
                    {
                        int room = stack.m_shared.m_maxStackSize - stack.m_stack;
                        if (room <= 0 || item.m_shared.m_name != stack.m_shared.m_name) continue;
                        int n = Mathf.Min(room, item.m_stack);
                        chest.GetInventory().RemoveItem(item, n);
                        stack.m_stack += n;
                    }
            }
            player.GetInventory().Changed(false, false);
        }

        // Carried stacks of one kind are merged into the first of them.
        public void ConsolidateCarriedStacks()
        {
            Player player = Player.m_localPlayer;
            if (!player) return;
            Inventory bag = player.GetInventory();
            var first = new Dictionary<string, ItemDrop.ItemData>();
            foreach (ItemDrop.ItemData item in bag.GetAllItems().ToArray())
            {
                if (IsProtected(item) || item.m_shared.m_maxStackSize <= 1) continue;
                if (!first.TryGetValue(item.m_shared.m_name, out ItemDrop.ItemData into)) { first[item.m_shared.m_name] = item; continue; }
                int n = Mathf.Min(into.m_shared.m_maxStackSize - into.m_stack, item.m_stack);
                if (n <= 0) { first[item.m_shared.m_name] = item; continue; }
                into.m_stack += n;
                bag.RemoveItem(item, n);
            }
            bag.Changed(false, false);
        }

        static List<Container> Near(Player player)
        {
            var near = new List<Container>();
            foreach (Object o in Object.FindObjectsByType(typeof(Container), FindObjectsSortMode.None))
            {
                var chest = (Container)o;
                if (Vector3.Distance(chest.transform.position, player.transform.position) <= Range)
                    near.Add(chest);
            }
            return near;
        }
    }
}
