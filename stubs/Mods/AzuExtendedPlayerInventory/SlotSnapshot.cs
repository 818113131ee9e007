// Stand-in for AzuExtendedPlayerInventory's AzuEPI.SlotSnapshot (not the mod): one slot in one
// inventory, its cell and whether it holds an item.
namespace AzuEPI
{
    public sealed class SlotSnapshot
    {
        public SlotDescriptor Descriptor { get; }
        public bool Occupied { get; }
        public Vector2i GridPos { get; }
        public int LinearGridIndex { get; }

        internal SlotSnapshot(SlotDescriptor descriptor, bool occupied, Vector2i gridPos, int linear)
        {
            Descriptor = descriptor; Occupied = occupied; GridPos = gridPos; LinearGridIndex = linear;
        }
    }
}
