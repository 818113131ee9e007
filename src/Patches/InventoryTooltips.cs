/*
 * While the tooltip preference is on, the game's own item tooltip text on inventory slots is
 * blanked, and only tooltips that Harvest reports as custom are kept. CreateItemTooltip is
 * skipped. A postfix then either marks a custom tooltip or unmarks and empties it. UITooltip.Set
 * is blocked for inventory elements unless they are marked, so a later Set call cannot restore the
 * vanilla text. Hover start always hands the tooltip to Harvest.
 */
using HarmonyLib;
using BepInEx;
using UnityEngine;
using LanlaNia.Core;
using LanlaNia.Inv;
namespace LanlaNia.Patches
{
    // Blank the vanilla item tooltip; custom ones are marked and kept.
    [HarmonyPatch(typeof(InventoryGrid), nameof(InventoryGrid.CreateItemTooltip))]
    public static class InventoryGridTooltipPatch
    {
        static bool Prefix(UITooltip tooltip)
        {
            if (!Prefs.Tooltips.Active) return true;
            tooltip.m_text = "";
            tooltip.m_topic = "";
            return false;
        }

        /// <summary>
        /// Runs after the other postfixes on this method, so Harvest.Custom inspects the tooltip as
        /// they left it.
        /// </summary>
        [HarmonyPriority(Priority.Last)]
        static void Postfix(ItemDrop.ItemData item, UITooltip tooltip)
        {
            if (!Prefs.Tooltips.Active) return;
            // A null item, or a tooltip Harvest does not report as custom, ends up unmarked with
            // empty text and topic.
            if (item != null && Harvest.Custom(tooltip))
            {
                Harvest.Mark(tooltip, item);
                return;
            }
            Harvest.Unmark(tooltip);
            tooltip.m_text = "";
            tooltip.m_topic = "";
        }
    }

    [HarmonyPatch(typeof(UITooltip), nameof(UITooltip.OnHoverStart))]
    public static class HarvestHoverPatch
    {
        [HarmonyPriority(Priority.Last)]
        static void Postfix(UITooltip __instance) => Harvest.Hover(__instance);
    }

    [HarmonyPatch(typeof(UITooltip), nameof(UITooltip.Set))]
    public static class UITooltipSetPatch
    {
        [HarmonyPriority(Priority.First)]
        static bool Prefix(UITooltip __instance)
        {
            if (!Prefs.Tooltips.Active) return true;
            // Only tooltips on inventory elements are affected; every other UI tooltip sets
            // normally.
            if (!__instance.GetComponent<InventoryElement>()) return true;
            if (Harvest.Marked(__instance)) return true;

            __instance.m_text = "";
            __instance.m_topic = "";
            return false;
        }
    }
}
