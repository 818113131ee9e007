// Stand-in for the entry behind one of Epic Loot's list rows (not the mod): the item it stands for.
namespace EpicLoot_UnityLib
{
    public class ListEntry
    {
        readonly ItemDrop.ItemData _item;

        public ListEntry(ItemDrop.ItemData item) { _item = item; }

        public ItemDrop.ItemData GetItem() => _item;
    }
}
