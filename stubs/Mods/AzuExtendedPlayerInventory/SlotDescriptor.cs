// Stand-in for AzuExtendedPlayerInventory's AzuEPI.SlotDescriptor (not the mod): what one slot is.
using UnityEngine;

namespace AzuEPI
{
    public sealed class SlotDescriptor
    {
        public int Index { get; }
        public string Name { get; }
        public string OriginalName { get; }
        public bool IsQuickSlot { get; }
        public bool IsEquipmentSlot { get; }
        public bool IsCustom { get; }
        public Vector2 UiPosition { get; }

        internal SlotDescriptor(int index, string name, string original, bool quick, bool equip, bool custom, Vector2 ui)
        {
            Index = index; Name = name; OriginalName = original; IsQuickSlot = quick; IsEquipmentSlot = equip; IsCustom = custom; UiPosition = ui;
        }
    }
}
