// Stand-in for Runic Crafting's crafting and building patches (not the mod): requirements count
// what the chests in range hold, the shortfall is taken from them just before the game spends the
// resources, the requirement rows show what the chests add, and the chests are scanned again at
// each placement, crafting and requirement-list step.
using HarmonyLib;
using TMPro;
using UnityEngine;

namespace RunicCrafting.Patches
{
    [HarmonyPatch]
    internal static class ChestPatches
    {
        [HarmonyPrefix, HarmonyPatch(typeof(Player), "UpdatePlacement")]
        static void ScanWhilePlacing(Player __instance) => Chests.Scan(__instance.transform.position);

        [HarmonyPrefix, HarmonyPatch(typeof(Player), "TryPlacePiece")]
        static void ScanBeforeTrying(Player __instance) => Chests.Scan(__instance.transform.position);

        [HarmonyPrefix, HarmonyPatch(typeof(Player), "PlacePiece")]
        static void ScanBeforePlacing(Player __instance) => Chests.Scan(__instance.transform.position);

        [HarmonyPrefix, HarmonyPatch(typeof(InventoryGui), "DoCrafting")]
        static void ScanAtCrafter(Player player) => Chests.Scan(player.transform.position);

        [HarmonyPrefix, HarmonyPatch(typeof(InventoryGui), "SetupRequirementList")]
        static void ScanAtList(Player player) => Chests.Scan(player.transform.position);

        [HarmonyPostfix, HarmonyPatch(typeof(Player), "HaveRequirementItems")]
        static void CraftWithChests(Player __instance, Recipe piece, int qualityLevel, int amount, ref bool __result)
        {
            if (!__result && piece) __result = Chests.Enough(__instance, piece.m_resources, qualityLevel, amount);
        }

        [HarmonyPostfix, HarmonyPatch(typeof(Player), "HaveRequirements", typeof(Piece), typeof(Player.RequirementMode))]
        static void BuildWithChests(Player __instance, Piece piece, Player.RequirementMode mode, ref bool __result)
        {
            if (!__result && piece && mode == Player.RequirementMode.CanBuild) __result = Chests.Enough(__instance, piece.m_resources, 0, 1);
        }

        // What the inventory lacks is brought from the chests first, so the game's own spending finds it.
        [HarmonyPrefix, HarmonyPatch(typeof(Player), "ConsumeResources")]
        static void BringFromChests(Player __instance, Piece.Requirement[] requirements, int qualityLevel, int multiplier)
        {
            foreach (Piece.Requirement req in requirements)
            {
                if (!req.m_resItem) continue;
                string name = req.m_resItem.m_itemData.m_shared.m_name;
                int lack = req.GetAmount(qualityLevel) * multiplier - __instance.GetInventory().CountItems(name);
                if (lack > 0) Chests.Take(name, lack, __instance.GetInventory());
            }
        }

        // The amount reads "need (+ in chests)" and is not red while the chests make up the lack.
        [HarmonyPostfix, HarmonyPatch(typeof(InventoryGui), "SetupRequirement")]
        static void ShowChests(Transform elementRoot, Piece.Requirement req, Player player, int quality, int craftMultiplier, bool __result)
        {
            if (!__result) return;
            string name = req.m_resItem.m_itemData.m_shared.m_name;
            int inChests = Chests.Count(name);
            TMP_Text amount = elementRoot.Find("res_amount").GetComponent<TMP_Text>();
            amount.text += " (+" + inChests + ")";
            if (player.GetInventory().CountItems(name) + inChests >= req.GetAmount(quality) * craftMultiplier) amount.color = Color.white;
        }
    }
}
