// Stand-in for BetterArchery's custom slots (not the mod): an item whose drop prefab carries a
// CustomSlotItem is worn in that named slot (OwnSlots), beside the game's own equipment (one item a slot).
using Common;

namespace BetterArchery
{
    static class CustomSlots
    {
        internal static string SlotOf(ItemDrop.ItemData item)
        {
            CustomSlotItem c = item != null && item.m_dropPrefab ? item.m_dropPrefab.GetComponent<CustomSlotItem>() : null;
            return c ? c.m_slotName : null;
        }
    }
}
