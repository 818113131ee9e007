// Stand-in for Path of Valheiman's gear patches (not the mod): a piece put on goes to its gear cell
// when that cell is free, and the pack keeps the gear rows when the game sizes it.
using HarmonyLib;

namespace PassiveTree.Gear
{
    [HarmonyPatch]
    public static class Patches
    {
        [HarmonyPostfix, HarmonyPatch(typeof(Humanoid), nameof(Humanoid.EquipItem))]
        private static void EquipItem(Humanoid __instance, ItemDrop.ItemData item, bool __result)
        {
            if (!__result || item == null || !(__instance is Player p) || p != Player.m_localPlayer) return;
            int slot = State.WornSlot(item);
            if (slot < 0) return;
            Vector2i cell = State.Cell(p, (Slot)slot);
            if (State.Open(p, (Slot)slot) && p.GetInventory().GetItemAt(cell.x, cell.y) == null)
            {
                item.m_gridPos = cell;
                p.GetInventory().Changed(false, false);
            }
        }

        [HarmonyPostfix, HarmonyPatch(typeof(Player), nameof(Player.SetInventorySize))]
        private static void SetInventorySize(Player __instance) => State.TickRows(__instance);
    }
}
