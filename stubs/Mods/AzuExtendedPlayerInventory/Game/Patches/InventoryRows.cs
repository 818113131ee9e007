// Stand-in for AzuExtendedPlayerInventory's inventory patches (not the mod): a player's inventory
// gets the mod's slot rows below the bag, worn items go to their slot cells and come back into the
// bag when taken off, and new items are never put into the slot rows.
using AzuEPI.Core.InventoryHandlers;
using HarmonyLib;

namespace AzuEPI.Game.Patches
{
    [HarmonyPatch(typeof(Player), "Awake")]
    static class PlayerAwakeRows
    {
        static void Postfix(Player __instance) => __instance.GetInventory().SetHeight(__instance.GetInventory().GetHeight() + API.Rows);
    }

    [HarmonyPatch(typeof(Humanoid), nameof(Humanoid.EquipItem))]
    static class EquipToSlot
    {
        static void Postfix(Humanoid __instance, bool __result)
        {
            if (__result && __instance is Player p) Layout.ProjectEquippedIntoGridTail(p, null);
        }
    }

    [HarmonyPatch(typeof(Humanoid), nameof(Humanoid.UnequipItem))]
    static class UnequipFromSlot
    {
        static void Postfix(Humanoid __instance, ItemDrop.ItemData item)
        {
            if (item == null || !(__instance is Player p)) return;
            Inventory inv = p.GetInventory();
            if (!inv.ContainsItem(item) || item.m_gridPos.y != API.FirstRow(inv)) return;
            Vector2i free = Layout.FreeBagCell(inv);
            if (free.x < 0) return;
            item.m_gridPos = free;
            inv.Changed(false, false);
        }
    }

    [HarmonyPatch(typeof(Inventory), "FindEmptySlot")]
    static class KeepSlotRowsFree
    {
        static void Postfix(Inventory __instance, ref Vector2i __result)
        {
            if (!Player.m_localPlayer || __instance != Player.m_localPlayer.GetInventory() || __result.y < API.FirstRow(__instance)) return;
            __result = Layout.FreeBagCell(__instance);
        }
    }
}
