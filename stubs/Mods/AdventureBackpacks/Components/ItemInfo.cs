// Stand-in for Adventure Backpacks' per-item data (not the mod): components kept with one item, one
// of each kind under a key, made on first use.
using System;
using System.Collections.Generic;

namespace AdventureBackpacks.Components
{
    public class ItemInfo
    {
        readonly ItemDrop.ItemData _item;
        readonly Dictionary<(Type, string), CustomItemData> _data = new Dictionary<(Type, string), CustomItemData>();

        public ItemInfo(ItemDrop.ItemData item) { _item = item; }

        public T GetOrCreate<T>(string key) where T : CustomItemData, new()
        {
            if (!_data.TryGetValue((typeof(T), key), out CustomItemData d))
                _data[(typeof(T), key)] = d = new T { Item = _item };
            return (T)d;
        }
    }
}
