// Stand-in for Quick Stack Store's QuickStackStore.CompatibilitySupport (not the mod): whether an
// inventory cell belongs to equipment (or quick) slots rather than the grid it moves items from:
// by its own reckoning, the cells past the inventory's height, where equipment slot mods put theirs.
using UnityEngine;

namespace QuickStackStore
{
    public static class CompatibilitySupport
    {
        public static bool IsEquipOrQuickSlot(int inventoryHeight, int inventoryWidth, Vector2i itemPos) => itemPos.y >= inventoryHeight || itemPos.x >= inventoryWidth;

        public static bool IsEquipSlot(int inventoryHeight, int inventoryWidth, Vector2i itemPos) => itemPos.y >= inventoryHeight || itemPos.x >= inventoryWidth;
    }
}
