using HarmonyLib;
using System;
using System.Collections.Generic;

namespace LanlaNia.Patches
{ 

[HarmonyPatch]
public static class SingleIngredientPatches {

    [HarmonyPrefix, HarmonyPatch(typeof(Player), "GetFirstRequiredItem")]
    static bool First(Player __instance, Inventory inventory, Recipe recipe, int qualityLevel, ref int amount, ref int extraAmount, int craftMultiplier, ref ItemDrop.ItemData __result) {
        // Building costs are left to the game; this answers crafting only.
        if (!Core.Stock.CraftOn || Core.Stock.Build) return true;
        // Only the player's own inventory is answered from the stock.
        if (inventory == null || inventory != __instance.GetInventory()) return true;
        var station = __instance.GetCurrentCraftingStation();
        foreach (var r in recipe.m_resources) {
            // At a station, only the resources whose upgrader flag matches that station count;
            // without one, upgrader resources are skipped.
            if (station != null && station.m_upgrader != r.m_upgraderResource) continue;
            if (station == null && r.m_upgraderResource) continue;
            if (!r.m_resItem) continue;
            var need = r.GetAmount(qualityLevel) * craftMultiplier;
            var shared = r.m_resItem.m_itemData.m_shared;
            // Qualities are tried lowest first and the first that covers the whole amount wins; no
            // mixing across qualities.
            for (int q = 1; q <= shared.m_maxQuality; q++) {
                if (Core.Stock.Count(__instance, shared.m_name, q) >= need) {
                    amount = need; extraAmount = r.m_extraAmountOnlyOneIngredient;
                    // When nothing is carried, a sample item from the stock stands in so the game
                    // has an item to show.
                    __result = inventory.GetItem(shared.m_name, q) ?? Core.Stock.Sample(__instance, shared.m_name, q);
                    return false;
                }
            }
        }
        // Nothing covers a single ingredient, so the game's lookup is not run.
        amount = 0; extraAmount = 0; __result = null; return false;
    }

    // _crafting is set while a craft runs; _inside keeps removals made
    // while this prefix serves one from being served again.
    static bool _crafting;
    static bool _inside;

    // _crafting must not survive an exception anywhere in the consumption calls below,
    // or every later removal would passthrough into a stock remove forever.
    [HarmonyPrefix, HarmonyPatch(typeof(InventoryGui), "DoCrafting")]
    static void CraftStart() => _crafting = true;

    /// <summary>
    /// A finalizer runs even when DoCrafting throws, so the flag is always cleared.
    /// </summary>
    [HarmonyFinalizer, HarmonyPatch(typeof(InventoryGui), "DoCrafting")]
    static void CraftEnd() => _crafting = false;

    [HarmonyPrefix, HarmonyPatch(typeof(Inventory), "RemoveItem", new Type[] { typeof(string), typeof(int), typeof(int), typeof(bool) })]
    static bool Remove(Inventory __instance, string name, int amount, int itemQuality) {
        if (!_crafting || _inside || !Core.Stock.CraftOn) return true;
        // The carried stack is used first; the stock is asked only when the inventory alone cannot
        // cover the amount.
        var p = Player.m_localPlayer; if (!p || __instance != p.GetInventory() || Core.Stock.Own(__instance, name, itemQuality) >= amount) return true;
        // Stock removal may call RemoveItem again; the guard sends those calls to the game
        // unchanged.
        _inside = true;
        try { Core.Stock.Remove(p, name, amount, itemQuality); }
        finally { _inside = false; }
        return false;
    }
}
}
