// Stand-in for Magic Supremacy's Magic_Supremacy.CustomSlotSystem (not the mod): which items go to
// the mod's own slot, its tomes (utility items of the names it adds); a tome is worn there (OwnSlots),
// beside the game's utility slot, one tome a player.
using System.Collections.Generic;

namespace Magic_Supremacy
{
    public static class CustomSlotSystem
    {
        static readonly HashSet<string> Tomes = new HashSet<string> { "$item_ms_tome_inspiration", "$item_ms_tome_knowledge" };

        public static bool IsCustomSlotItem(ItemDrop.ItemData item) =>
            item != null && item.m_shared.m_itemType == ItemDrop.ItemData.ItemType.Utility && Tomes.Contains(item.m_shared.m_name);
    }
}
