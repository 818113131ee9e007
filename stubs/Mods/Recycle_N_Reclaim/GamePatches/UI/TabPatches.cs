// Stand-in for Recycle_N_Reclaim's crafting-panel patches (not the mod): its tab made with the
// inventory screen and shown while the player stands at a crafting station.
using HarmonyLib;

namespace Recycle_N_Reclaim.GamePatches.UI
{
    [HarmonyPatch(typeof(InventoryGui))]
    static class TabPatches
    {
        [HarmonyPostfix, HarmonyPatch("Awake")]
        static void Awake(InventoryGui __instance) => Recycle_N_ReclaimPlugin.RecyclingTabButtonHolder = new StationRecyclingTabHolder(__instance);

        [HarmonyPostfix, HarmonyPatch("UpdateCraftingPanel")]
        static void Panel()
        {
            Player player = Player.m_localPlayer;
            Recycle_N_ReclaimPlugin.RecyclingTabButtonHolder.Show(player && player.GetCurrentCraftingStation());
        }
    }
}
