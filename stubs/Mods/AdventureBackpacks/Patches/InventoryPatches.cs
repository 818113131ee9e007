// Stand-in for Adventure Backpacks' AdventureBackpacks.Patches.InventoryPatches (not the mod): items
// go into or out of the worn backpack only through the backpack's own window or while a move
// between containers is under way (the flag set by whoever moves them); other moves are refused.
using AdventureBackpacks.API;
using HarmonyLib;

namespace AdventureBackpacks.Patches
{
    public static class InventoryPatches
    {
        static bool _movingItemBetweenContainers;

        static bool Allowed(Inventory to, Inventory from)
        {
            Inventory pack = ABAPI.GetEquippedBackpackInventory(Player.m_localPlayer);
            if (pack == null || to == from || (to != pack && from != pack) || _movingItemBetweenContainers) return true;
            return BackpackProxy.Open;
        }

        [HarmonyPatch(typeof(Inventory), nameof(Inventory.MoveItemToThis), typeof(Inventory), typeof(ItemDrop.ItemData))]
        static class MoveAll
        {
            static bool Prefix(Inventory __instance, Inventory fromInventory, ref bool __result) => __result = Allowed(__instance, fromInventory);
        }

        [HarmonyPatch(typeof(Inventory), nameof(Inventory.MoveItemToThis), typeof(Inventory), typeof(ItemDrop.ItemData), typeof(int), typeof(int), typeof(int))]
        static class MoveSome
        {
            static bool Prefix(Inventory __instance, Inventory fromInventory, ref bool __result) => __result = Allowed(__instance, fromInventory);
        }
    }
}
