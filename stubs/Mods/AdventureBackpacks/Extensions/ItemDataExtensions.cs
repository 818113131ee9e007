// Stand-in for Adventure Backpacks' item data extension (not the mod): the data the mod keeps with
// each item.
using System.Runtime.CompilerServices;
using AdventureBackpacks.Components;

namespace AdventureBackpacks.Extensions
{
    public static class ItemDataExtensions
    {
        static readonly ConditionalWeakTable<ItemDrop.ItemData, ItemInfo> Infos = new ConditionalWeakTable<ItemDrop.ItemData, ItemInfo>();

        public static ItemInfo Data(this ItemDrop.ItemData item) => Infos.GetValue(item, i => new ItemInfo(i));
    }
}
