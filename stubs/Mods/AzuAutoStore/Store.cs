// Stand-in for AzuAutoStore's storing (not the mod): carried items go into the chests within its
// range that already hold their kind; equipped and favourited items stay.
using UnityEngine;

namespace AzuAutoStore
{
    internal static class Store
    {
        const float Range = 20f;

        internal static void Nearby(Player player)
        {
            Inventory bag = player.GetInventory();
            foreach (Object o in Object.FindObjectsByType(typeof(Container), FindObjectsSortMode.None))
            {
                var chest = (Container)o;
                if (Vector3.Distance(chest.transform.position, player.transform.position) > Range) continue;
                foreach (ItemDrop.ItemData item in bag.GetAllItems().ToArray())
                    if (!item.m_equipped && !Patches.Favoriting.UserConfig.IsItemNameOrSlotFavorited(item)
                        && chest.GetInventory().ContainsItemByName(item.m_shared.m_name))
                        chest.GetInventory().MoveItemToThis(bag, item);
            }
        }
    }
}
