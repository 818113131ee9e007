/*
 * Fires unlock events only when an item becomes newly known. Each prefix stores in __state whether
 * the recipe, piece or material was already known, and the matching postfix calls Unlocks only
 * when it was not known before and is known after. Item and station additions also open a cause
 * context in the prefix, which the postfix closes with EndCause. Saving the player profile also
 * saves the unlocks and the stat history.
 */
using HarmonyLib;

namespace LanlaNia.Patches;

[HarmonyPatch]
public static class UnlockPatches
{
    [HarmonyPrefix, HarmonyPatch(typeof(Player), "AddKnownRecipe")]
    private static void RecipePre(Player __instance, Recipe recipe, out bool __state)
    {
        // A null recipe or item gives false here; the postfix repeats the null checks, so nothing
        // fires for it.
        __state = recipe != null && recipe.m_item && __instance.IsRecipeKnown(recipe.m_item.m_itemData.m_shared.m_name);
    }

    [HarmonyPostfix, HarmonyPatch(typeof(Player), "AddKnownRecipe")]
    private static void RecipePost(Player __instance, Recipe recipe, bool __state)
    {
        if (!__state && recipe != null && recipe.m_item && __instance.IsRecipeKnown(recipe.m_item.m_itemData.m_shared.m_name)) Inv.Unlocks.OnRecipe(__instance, recipe);
    }

    [HarmonyPrefix, HarmonyPatch(typeof(Player), "AddKnownPiece")]
    private static void PiecePre(Player __instance, Piece piece, out bool __state)
    {
        __state = piece && __instance.IsRecipeKnown(piece.m_name);
    }

    [HarmonyPostfix, HarmonyPatch(typeof(Player), "AddKnownPiece")]
    private static void PiecePost(Player __instance, Piece piece, bool __state)
    {
        if (!__state && piece && __instance.IsRecipeKnown(piece.m_name)) Inv.Unlocks.OnPiece(__instance, piece);
    }

    [HarmonyPrefix, HarmonyPatch(typeof(Player), "AddKnownItem")]
    private static void ItemPre(Player __instance, ItemDrop.ItemData item, out bool __state)
    {
        // A null item counts as known, so the postfix returns early and neither CauseItem nor
        // EndCause runs; otherwise each CauseItem is paired with an EndCause.
        __state = item == null || __instance.IsMaterialKnown(item.m_shared.m_name);
        if (!__state) Inv.Unlocks.CauseItem(__instance, item);
    }
    [HarmonyPostfix, HarmonyPatch(typeof(Player), "AddKnownItem")]
    private static void ItemPost(Player __instance, ItemDrop.ItemData item, bool __state)
    {
        if (__state) return;
        Inv.Unlocks.EndCause();
        if (__instance.IsMaterialKnown(item.m_shared.m_name)) Inv.Unlocks.OnItem(__instance, item);
    }

    [HarmonyPrefix, HarmonyPatch(typeof(Player), "AddKnownStation")]
    private static void StationPre(Player __instance, CraftingStation station)
    {
        // The station cause is opened on every call, with no known check, and StationPost always
        // closes it.
        Inv.Unlocks.CauseStation(__instance, station);
    }
    [HarmonyPostfix, HarmonyPatch(typeof(Player), "AddKnownStation")]
    private static void StationPost()
    {
        Inv.Unlocks.EndCause();
    }

    [HarmonyPostfix, HarmonyPatch(typeof(Game), "SavePlayerProfile")]
    private static void SaveProfile()
    {
        // Runs after the game has saved the player profile.
        Inv.Unlocks.Save();
        Inv.StatHistory.Save();
    }
}
