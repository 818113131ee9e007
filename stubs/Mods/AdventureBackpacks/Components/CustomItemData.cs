// Stand-in for Adventure Backpacks' base of per-item data (not the mod): knows its item.
namespace AdventureBackpacks.Components
{
    public abstract class CustomItemData
    {
        public ItemDrop.ItemData Item;
    }
}
