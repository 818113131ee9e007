// Stand-in for BetterArchery's item (not the mod): its quiver, a utility item whose drop prefab
// carries a CustomSlotItem of the "quiver" slot, made once and added to the game's item and network
// prefab lists (ModItems).
using Common;

namespace BetterArchery
{
    static class QuiverItem
    {
        internal static void Init()
        {
            if (ModItems.Made) return;
            ModItems.Make("BA_Quiver", "$item_quiver", ItemDrop.ItemData.ItemType.Utility, 1f).gameObject.AddComponent<CustomSlotItem>().m_slotName = "quiver";
        }
    }
}
