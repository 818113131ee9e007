// Stand-in for Magic Supremacy's items (not the mod): its two tomes, utility items of the names its
// slot system takes, made once and added to the game's item and network prefab lists (ModItems).
using UnityEngine;

namespace Magic_Supremacy
{
    public static class TomeItems
    {
        internal static void Init()
        {
            if (ModItems.Made) return;
            ModItems.Make("MS_Tome_Inspiration", "$item_ms_tome_inspiration", ItemDrop.ItemData.ItemType.Utility, 1f);
            ModItems.Make("MS_Tome_Knowledge", "$item_ms_tome_knowledge", ItemDrop.ItemData.ItemType.Utility, 1f);
        }
    }
}
