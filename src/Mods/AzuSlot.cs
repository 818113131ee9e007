/*
 * A plain record of one slot: its identity, flags, UI and grid positions, held item and several
 * indices. Copy is a shallow memberwise copy, so the copy shares the same Item object.
 */
using UnityEngine;

namespace LanlaNia.Mods
{
    public sealed class AzuSlot
    {
        public int Index;
        public string Name;
        public string Original;
        public bool Quick, Equip, Custom, Occupied, Closed;
        public Vector2 Ui;
        public Vector2i Grid;
        public int Linear;
        public ItemDrop.ItemData Item;
        public int Our;
        public int Pov = -1;
        public int QuickIndex;
        public int Kind, KindIndex;

        public AzuSlot Copy() { return (AzuSlot)MemberwiseClone(); }
    }
}
