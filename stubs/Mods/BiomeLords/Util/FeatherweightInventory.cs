// Stand-in for BiomeLords' BiomeLords.Util.FeatherweightInventory (not the mod): under Featherweight
// the local player's inventory is cut to the configured rows and what lies below them is dropped,
// unless another inventory slot mod is loaded (then its rows stay off).
using BepInEx.Bootstrap;
using HarmonyLib;
using UnityEngine;

namespace BiomeLords.Util
{
    [HarmonyPatch(typeof(Player), "Update")]
    public static class FeatherweightInventory
    {
        // The slot mods whose inventory rows Featherweight would fight with.
        static readonly string[] SlotMods = { "Azumatt.AzuExtendedPlayerInventory", "exampleauthor.mods.equipmentandquickslots" };

        public static bool IncompatibleSlotModLoaded
        {
            get
            {
                foreach (string guid in SlotMods)
                    if (Chainloader.PluginInfos.ContainsKey(guid)) return true;
                return false;
            }
        }

        static void Postfix(Player __instance)
        {
            if (__instance != Player.m_localPlayer || IncompatibleSlotModLoaded) return;
            Inventory inv = __instance.GetInventory();
            int rows = BiomeLordsPlugin.FeatherweightRows.Value;
            if (inv.GetHeight() <= rows) return;
            inv.SetHeight(rows);
            foreach (ItemDrop.ItemData item in inv.GetAllItems().ToArray())
                if (item.m_gridPos.y >= rows) __instance.DropItem(inv, item, item.m_stack);
        }
    }
}
