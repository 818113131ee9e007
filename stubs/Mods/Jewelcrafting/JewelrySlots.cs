// Stand-in for Jewelcrafting's own equipment slots (not the mod): while its ring or necklace slot
// setting is on, its rings and necklaces are worn in that slot of their own (OwnSlots), beside the
// game's utility slot, one item a slot.
namespace Jewelcrafting
{
    static class JewelrySlots
    {
        internal static string SlotOf(ItemDrop.ItemData item)
        {
            string name = item?.m_shared.m_name ?? "";
            if (name.StartsWith("$jc_necklace_") && Jewelcrafting.necklaceSlot.Value == Jewelcrafting.Toggle.On) return "necklace";
            if (name.StartsWith("$jc_ring_") && Jewelcrafting.ringSlot.Value == Jewelcrafting.Toggle.On) return "ring";
            return null;
        }
    }
}
