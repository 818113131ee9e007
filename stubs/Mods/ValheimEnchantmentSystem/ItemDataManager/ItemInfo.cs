// Stand-in for Valheim Enchantment System's ItemDataManager.ItemInfo (not the mod): the typed data of one
// item, each type under its own custom-data key (type name and a sub key).
namespace ItemDataManager
{
    public class ItemInfo
    {
        public readonly ItemDrop.ItemData Item;

        public ItemInfo(ItemDrop.ItemData item) { Item = item; }

        static string KeyOf<T>(string key) => typeof(T).FullName + (string.IsNullOrEmpty(key) ? "" : "#" + key);

        // The stored data of that type, or null when the item has none.
        public T Get<T>(string key = "") where T : ItemData, new()
        {
            if (Item == null || !Item.m_customData.TryGetValue(KeyOf<T>(key), out string value)) return null;
            T data = new T { Info = this, Key = KeyOf<T>(key), Value = value };
            data.Load();
            return data;
        }

        // The stored data of that type, made and stored when the item has none.
        public T GetOrCreate<T>(string key = "") where T : ItemData, new()
        {
            T data = Get<T>(key);
            if (data != null) return data;
            data = new T { Info = this, Key = KeyOf<T>(key), Value = "" };
            data.Load();
            data.Save();
            return data;
        }
    }
}
