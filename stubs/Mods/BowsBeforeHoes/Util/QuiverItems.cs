// Stand-in for BowsBeforeHoes' items (not the mod): its quiver, a utility item whose drop prefab
// carries QuiverSlot, made once and added to the game's item and network prefab lists (ModItems).
namespace BowsBeforeHoes.Util
{
    public static class QuiverItems
    {
        internal static void Init()
        {
            if (ModItems.Made) return;
            ModItems.Make("BBH_Quiver", "$item_bbh_quiver", ItemDrop.ItemData.ItemType.Utility, 1f).gameObject.AddComponent<QuiverSlot>();
        }
    }
}
