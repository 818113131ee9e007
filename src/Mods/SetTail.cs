using HarmonyLib;
using UnityEngine;

namespace LanlaNia.Mods
{
    // With EpicLoot on, an item's set-effect block is moved behind whatever
    // follows it in the tooltip.
    [HarmonyPatch(typeof(ItemDrop.ItemData), nameof(ItemDrop.ItemData.GetTooltip),
        typeof(ItemDrop.ItemData), typeof(int), typeof(bool), typeof(float), typeof(int), typeof(bool))]
    public static class SetTail
    {
        const string SetHead = "\n\n$item_seteffect";

        // After Valheim Enchantment System, before EpicLoot.
        [HarmonyPostfix, HarmonyPriority(Priority.Last), HarmonyAfter("kg.ValheimEnchantmentSystem"), HarmonyBefore("randyknapp.mods.epicloot")]
        static void Postfix(ItemDrop.ItemData item, ref string __result)
        {
            if (!EpicLoot.On || __result == null) return;
            __result = Move(__result, item);
        }

        // The end of the set-effect block: right after the set effect's own
        // tooltip text where that follows the head, otherwise the next blank
        // line or the adrenaline line, whichever comes first.
        static int End(string t, int headEnd, ItemDrop.ItemData item)
        {
            var se = item != null && item.m_shared != null ? item.m_shared.m_setStatusEffect : null;
            if ((Object)se != (Object)null)
            {
                string own = null;
                try { own = se.GetTooltipString(); } catch { }
                // The status effect's own text is matched only when it starts right after the head
                // line's newline and fits in the string; this is an exact ordinal match.
                if (!string.IsNullOrEmpty(own) && headEnd + 1 + own.Length <= t.Length
                    && string.CompareOrdinal(t, headEnd + 1, own, 0, own.Length) == 0)
                    return headEnd + 1 + own.Length;
            }
            int end = t.IndexOf("\n\n", headEnd, System.StringComparison.Ordinal);
            int adrenaline = t.IndexOf("\n$item_fulladrenaline", headEnd, System.StringComparison.Ordinal);
            // Whichever marker comes first ends the block; with neither present, End returns -1
            // and Move leaves the text as is.
            if (end < 0 || (adrenaline >= 0 && adrenaline < end)) end = adrenaline;
            return end;
        }

        public static string Move(string text, ItemDrop.ItemData item)
        {
            int head = text.IndexOf(SetHead, System.StringComparison.Ordinal);
            if (head < 0) return text;
            // The search starts at head + 2 to skip the two leading newlines of SetHead, so
            // headEnd is the newline ending the head line.
            int headEnd = text.IndexOf('\n', head + 2);
            if (headEnd < 0) return text;
            int end = End(text, headEnd, item);
            // A block reaching the end of the text has nothing after it to move behind.
            if (end < 0 || end >= text.Length) return text;
            string before = text.Substring(0, head), block = text.Substring(head, end - head);
            string rest = text.Substring(end);
            // When only whitespace follows, the text is returned unchanged. Otherwise
            // "A\n\n$item_seteffect…B" becomes A, then B, then the block, and the block keeps its
            // leading blank line.
            return rest.Trim().Length == 0 ? text
                : before + rest + block;
        }
    }
}
