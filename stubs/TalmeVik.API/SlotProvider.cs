// Small working replacement for the shared TalmeVik API (not the published assembly): what keeps the items of custom slots.
namespace TalmeVik.API
{
    public abstract class SlotProvider
    {
        public abstract void Added(SlotDef s);
        public abstract void Removed(SlotDef s);
        public abstract ItemDrop.ItemData Get(SlotDef s);
        public abstract bool Set(SlotDef s, ItemDrop.ItemData item);
    }
}
