using HarmonyLib;

namespace LanlaNia.Patches
{
    [HarmonyPatch(typeof(InventoryGui))]
    public static class ForeignTabLeavePatch
    {
        // leave the foreign tab whenever the craft or upgrade tab is chosen
        [HarmonyPostfix]
        [HarmonyPatch("OnTabCraftPressed")]
        static void Craft() => InventoryGuiPatches.Craft?.LeaveForeign();
        [HarmonyPostfix]
        [HarmonyPatch("OnTabUpgradePressed")]
        static void Upgrade() => InventoryGuiPatches.Craft?.LeaveForeign();

    }
}
