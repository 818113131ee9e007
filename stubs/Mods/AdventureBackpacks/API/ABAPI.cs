// Stand-in for Adventure Backpacks' AdventureBackpacks.API.ABAPI (not the mod): whether an item is
// one of its backpacks, and the inventory of the backpack a player wears.
using System.Collections.Generic;
using AdventureBackpacks.Components;
using AdventureBackpacks.Extensions;

namespace AdventureBackpacks.API
{
    public static class ABAPI
    {
        static readonly HashSet<string> Backpacks = new HashSet<string> { "$item_ab_backpack_meadows", "$item_ab_backpack_iron" };

        public static bool IsBackpack(ItemDrop.ItemData item) =>
            item != null && item.m_shared.m_itemType == ItemDrop.ItemData.ItemType.Shoulder && Backpacks.Contains(item.m_shared.m_name);

        public static Inventory GetEquippedBackpackInventory(Player player)
        {
            if (!player) return null;
            foreach (ItemDrop.ItemData item in player.GetInventory().GetAllItems())
                if (item.m_equipped && IsBackpack(item) && player.IsItemEquiped(item))
                    return item.Data().GetOrCreate<BackpackComponent>("").GetInventory();
            return null;
        }
    }
}
