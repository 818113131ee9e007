// Stand-in for Valheim Enchantment System's ItemDataManager.ItemExtensions (not the mod): an item's
// typed data, kept in the item's custom data so that it is saved and loaded with the item.
namespace ItemDataManager
{
    public static class ItemExtensions
    {
        public static ItemInfo Data(this ItemDrop.ItemData item) => new ItemInfo(item);
    }
}
