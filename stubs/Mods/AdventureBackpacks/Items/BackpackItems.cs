// Stand-in for Adventure Backpacks' items (not the mod): its two backpacks, shoulder items made once
// and added to the game's item and network prefab lists (ModItems).
namespace AdventureBackpacks.Items
{
    public static class BackpackItems
    {
        internal static void Init()
        {
            if (ModItems.Made) return;
            ModItems.Make("BackpackMeadows", "$item_ab_backpack_meadows", ItemDrop.ItemData.ItemType.Shoulder, 4f);
            ModItems.Make("BackpackIron", "$item_ab_backpack_iron", ItemDrop.ItemData.ItemType.Shoulder, 4f);
        }
    }
}
