// Stand-in for Path of Valheiman's PassiveTree.ThrownSlots (not the mod): its thrown slots, whose items
// the player locks there (the lock is kept in the item's data) so they are not thrown away.
namespace PassiveTree
{
    public static class ThrownSlots
    {
        public const string LockKey = "pt.thrownlock";

        public static bool Locked(ItemDrop.ItemData item) =>
            item?.m_customData != null && item.m_customData.TryGetValue(LockKey, out string v) && v == "1";
    }
}
