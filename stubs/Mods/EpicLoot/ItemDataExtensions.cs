// Stand-in for Epic Loot's EpicLoot.ItemDataExtensions (not the mod): what a magic item is, read from
// the rarity the mod keeps in the item's custom data (so it is saved and loaded with the item).
using System;
using UnityEngine;

namespace EpicLoot
{
    public static class ItemDataExtensions
    {
        // The custom data key under which a magic item keeps its rarity.
        public const string RarityKey = EpicLoot.Guid + "#rarity";

        public static bool IsMagic(this ItemDrop.ItemData item) => TryGetRarity(item, out _);

        public static ItemRarity GetRarity(this ItemDrop.ItemData item) => TryGetRarity(item, out ItemRarity rarity) ? rarity : ItemRarity.Magic;

        static bool TryGetRarity(ItemDrop.ItemData item, out ItemRarity rarity)
        {
            rarity = ItemRarity.Magic;
            return item != null && item.m_customData.TryGetValue(RarityKey, out string r) && Enum.TryParse(r, out rarity);
        }

        // White for an item that is not magic, the rarity's colour otherwise.
        public static Color GetRarityColor(ItemDrop.ItemData item) =>
            item.IsMagic() ? EpicLoot.GetRarityColor(item.GetRarity()) : Color.white;

        // A magic item's name carries its rarity word: "$mod_epicloot_Rare $item_axe_stone".
        public static string GetDisplayName(ItemDrop.ItemData item) =>
            item.IsMagic() ? EpicLoot.GetRarityDisplayName(item.GetRarity()) + " " + item.m_shared.m_name : item.m_shared.m_name;

        // Makes the item magic of this rarity, as enchanting does.
        internal static void SetRarity(ItemDrop.ItemData item, ItemRarity rarity) => item.m_customData[RarityKey] = rarity.ToString();
    }
}
