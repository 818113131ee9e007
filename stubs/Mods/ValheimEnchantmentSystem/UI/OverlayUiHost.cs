// Stand-in for Valheim Enchantment System's kg.ValheimEnchantmentSystem.UI.OverlayUiHost (not the mod):
// whether one of its windows is up; while one is, closing the inventory closes that window first.
using HarmonyLib;

namespace kg.ValheimEnchantmentSystem.UI
{
    public static class OverlayUiHost
    {
        public static bool AnyVisible() => VES_UI.IsVisible() || Info_UI.IsVisible();

        public static bool BlocksInventoryHide() => AnyVisible();

        [HarmonyPatch(typeof(InventoryGui), nameof(InventoryGui.Hide))]
        static class KeepInventory
        {
            static bool Prefix()
            {
                if (!BlocksInventoryHide()) return true;
                if (Info_UI.IsVisible()) Info_UI.Hide(); else VES_UI.Hide();
                return false;
            }
        }
    }
}
