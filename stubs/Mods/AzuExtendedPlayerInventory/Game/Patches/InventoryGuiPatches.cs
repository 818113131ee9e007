// Stand-in for AzuExtendedPlayerInventory's inventory window patches (not the mod): opening the
// inventory builds its slot panel beside the player's grid.
using HarmonyLib;
using UnityEngine;

namespace AzuEPI.Game.Patches
{
    static class InventoryGuiPatches
    {
        [HarmonyPatch(typeof(InventoryGui), nameof(InventoryGui.Show))]
        static class InventoryGuiShowPatch
        {
            static void Postfix(InventoryGui __instance)
            {
                if (__instance.m_player.Find("AzuEPI_SlotPanel")) return;
                var panel = new GameObject("AzuEPI_SlotPanel", typeof(RectTransform));
                panel.transform.SetParent(__instance.m_player, false);
            }
        }
    }
}
