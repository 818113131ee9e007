// Stand-in for Valheim Enchantment System's ItemDataManager.ItemData (not the mod): the base of a typed
// item data; Value is its text in the item's custom data, Save writes it back.
namespace ItemDataManager
{
    public abstract class ItemData
    {
        public ItemInfo Info;
        public string Key;
        public string Value;

        public ItemDrop.ItemData Item => Info.Item;

        public virtual void Load() { }

        public virtual void Save() => Item.m_customData[Key] = Value ?? "";
    }
}
