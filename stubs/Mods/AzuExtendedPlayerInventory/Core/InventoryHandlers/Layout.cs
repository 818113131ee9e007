// Stand-in for AzuExtendedPlayerInventory's AzuEPI.Core.InventoryHandlers.Layout (not the mod):
// each equipped item goes to its equipment slot's cell below the bag (what lay there takes its old
// place), and an unequipped item left in such a cell goes back into the bag.
using UnityEngine;

namespace AzuEPI.Core.InventoryHandlers
{
    public static class Layout
    {
        public static void ProjectEquippedIntoGridTail(Player player, InventoryGrid grid)
        {
            Inventory inv = grid && grid.GetInventory() != null ? grid.GetInventory() : player.GetInventory();
            if (inv != player.GetInventory() || inv.GetHeight() <= API.Rows) return;
            bool moved = false;
            for (int i = 0; i < API.Slots.Count; i++)
            {
                API.Slot s = API.Slots[i];
                if (!s.Equip) continue;
                Vector2i cell = API.CellOf(inv, i);
                ItemDrop.ItemData item = s.Get(player), at = inv.GetItemAt(cell.x, cell.y);
                if (at != null && at != item && !at.m_equipped)
                {
                    Vector2i free = FreeBagCell(inv);
                    if (free.x < 0) continue;
                    at.m_gridPos = free;
                    moved = true;
                }
                if (item == null || !inv.ContainsItem(item) || item.m_gridPos.x == cell.x && item.m_gridPos.y == cell.y) continue;
                at = inv.GetItemAt(cell.x, cell.y);
                if (at != null) at.m_gridPos = item.m_gridPos;
                item.m_gridPos = cell;
                moved = true;
            }
            if (moved) inv.Changed(false, false);
        }

        internal static Vector2i FreeBagCell(Inventory inv)
        {
            for (int y = 0; y < API.FirstRow(inv); y++)
                for (int x = 0; x < inv.GetWidth(); x++)
                    if (inv.GetItemAt(x, y) == null) return new Vector2i(x, y);
            return new Vector2i(-1, -1);
        }
    }
}
