/*
 * When the inventory texts view is applied, the stats entry in the texts dialog becomes a topic
 * with empty text and is moved to the top of the list. Running last keeps other postfixes from
 * moving it again.
 */
using System.Collections.Generic;
using HarmonyLib;

namespace LanlaNia.Patches;

[HarmonyPatch(typeof(TextsDialog))]
public static class TextsPatches
{
    [HarmonyPrefix, HarmonyPatch("AddStats")]
    private static bool AddStats(List<TextsDialog.TextInfo> ___m_texts)
    {
        var v = InventoryGuiPatches.Texts;
        if (v == null || !v.Applied) return true;
        ___m_texts.Add(new TextsDialog.TextInfo(Localization.instance.Localize("$inventory_stats"), ""));
        // Skips the original AddStats so its stats entry is not added as well.
        return false;
    }

    [HarmonyPostfix, HarmonyPatch("UpdateTextsList"), HarmonyPriority(Priority.Last)]
    private static void UpdateTextsList(List<TextsDialog.TextInfo> ___m_texts)
    {
        var v = InventoryGuiPatches.Texts;
        if (v == null || !v.Applied) return;
        var l = ___m_texts; string stats = Localization.instance.Localize("$inventory_stats");
        // The search starts at 1 because an entry at index 0 is already first; only the first
        // match is moved.
        for (int i = 1; i < l.Count; i++)
        {
            if (l[i].m_topic != stats) continue;
            var info = l[i];
            l.RemoveAt(i);
            l.Insert(0, info);
            break;
        }
    }
}
