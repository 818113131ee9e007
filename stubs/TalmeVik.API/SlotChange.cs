// Small working replacement for the shared TalmeVik API (not the published assembly): an item that went into or out of a custom slot.
namespace TalmeVik.API
{
    public class SlotChange
    {
        public SlotDef Slot { get; }
        public ItemDrop.ItemData Was { get; }
        public ItemDrop.ItemData Now { get; }

        public SlotChange(SlotDef def, ItemDrop.ItemData was, ItemDrop.ItemData now) { Slot = def; Was = was; Now = now; }
    }
}
