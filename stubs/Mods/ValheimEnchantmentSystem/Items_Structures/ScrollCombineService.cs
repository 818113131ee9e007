// Stand-in for Valheim Enchantment System's kg.ValheimEnchantmentSystem.Items_Structures.ScrollCombineService
// (not the mod): three plain scrolls make one blessed scroll; a right click on a plain scroll in the
// player's bags combines them.
using HarmonyLib;

namespace kg.ValheimEnchantmentSystem.Items_Structures
{
    public static class ScrollCombineService
    {
        const int Needed = 3;

        // How many blessed scrolls the inventory's plain scrolls make.
        public static bool CanCombine(ItemDrop.ItemData item, Inventory inv, out int count)
        {
            count = ScrollRegistry.IsUpgradeableScroll(item) && inv != null ? inv.CountItems(item.m_shared.m_name) / Needed : 0;
            return count > 0;
        }

        static bool Combine(ItemDrop.ItemData item, Inventory inv)
        {
            if (!CanCombine(item, inv, out _)) return false;
            string name = item.m_shared.m_name;
            inv.RemoveItem(name, Needed);
            inv.AddItem(ScrollRegistry.BlessedPrefab, 1);
            return true;
        }

        [HarmonyPatch(typeof(InventoryGui), "OnRightClickItem")]
        static class RightClick
        {
            static void Postfix(InventoryGrid grid, ItemDrop.ItemData item)
            {
                Player p = Player.m_localPlayer;
                if (p && item != null && grid.GetInventory() == p.GetInventory()) Combine(item, p.GetInventory());
            }
        }
    }
}
