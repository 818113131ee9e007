// Stand-in for Runic Crafting's chest stock (not the mod): the chests within its range of the local
// player, scanned again at each crafting and building step, what they hold of an item, and taking
// from them into the player's inventory.
using System.Collections.Generic;
using UnityEngine;

namespace RunicCrafting
{
    internal static class Chests
    {
        const float Range = 20f;
        static readonly List<Container> Near = new List<Container>();

        internal static void Scan(Vector3 at)
        {
            Near.Clear();
            foreach (Object o in Object.FindObjectsByType(typeof(Container), FindObjectsSortMode.None))
            {
                var chest = (Container)o;
                if (Vector3.Distance(chest.transform.position, at) <= Range)
                    Near.Add(chest);
            }
        }

        internal static int Count(string name)
        {
            int n = 0;
            foreach (Container chest in Near)
                if (chest) n += chest.GetInventory().CountItems(name);
            return n;
        }

        // Moves up to amount of the item from the chests into the inventory.
        internal static void Take(string name, int amount, Inventory into)
        {
            int moved = 0;
            foreach (Container chest in Near)
            {
                if (!chest) continue;
                foreach (ItemDrop.ItemData item in chest.GetInventory().GetAllItems().ToArray())
                {
                    if (moved >= amount) return;
                    if (item.m_shared.m_name != name) continue;
                    int n = Mathf.Min(amount - moved, item.m_stack);
                    ItemDrop.ItemData part = item.Clone();
                    part.m_stack = n;
                    if (!into.AddItem(part)) return;
                    chest.GetInventory().RemoveItem(item, n);
                    moved += n;
                }
            }
        }

        // Whether the inventory and the chests together hold every requirement.
        internal static bool Enough(Player player, Piece.Requirement[] requirements, int quality, int times)
        {
            foreach (Piece.Requirement req in requirements)
            {
                if (!req.m_resItem) continue;
                string name = req.m_resItem.m_itemData.m_shared.m_name;
                if (player.GetInventory().CountItems(name) + Count(name) < req.GetAmount(quality) * times) return false;
            }
            return true;
        }
    }
}
