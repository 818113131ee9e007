using System.Collections.Generic;
using HarmonyLib;

namespace LanlaNia.Patches
{
    // Keeps coin stacks above 999 through an inventory load. Note records
    // them while Inventory.Load runs; the finalizer restores any such stack
    // that came back smaller.
    [HarmonyPatch]
    public static class CoinLoadPatches
    {
        static readonly int CoinHash = "Coins".GetStableHashCode();
        static readonly List<Vector2i> Cells = new(4);
        static readonly List<int> Stacks = new(4);
        static int _depth;

        // Both overloads: a second [HarmonyPatch] on one method is merged into the first, not added.
        static IEnumerable<System.Reflection.MethodBase> TargetMethods() =>
            AccessTools.GetDeclaredMethods(typeof(Inventory)).FindAll(m => m.Name == nameof(Inventory.Load));

        [HarmonyPrefix]
        static void LoadPre()
        {
            // A counter rather than a flag, so nested loads keep the recording on until the
            // outermost load ends.
            _depth++;
            Cells.Clear();
            Stacks.Clear();
        }

        [HarmonyFinalizer]
        static void LoadPost(Inventory __instance)
        {
            // Runs even when Load throws, so the counter always returns to balance.
            _depth--;
            for (int i = 0; i < Cells.Count; i++)
            {
                var item = __instance.GetItemAt(Cells[i].x, Cells[i].y);
                // Only raises the stack, and only if the cell still holds coins. A larger or
                // replaced stack is left as it is.
                if (item != null && item.m_shared.m_name == "$item_coins" && item.m_stack < Stacks[i])
                    item.m_stack = Stacks[i];
            }
            Cells.Clear();
            Stacks.Clear();
        }

        internal static void Note(int prefabHash, int stack, Vector2i pos)
        {
            // Records only during a load, and only coin stacks above 999.
            if (_depth == 0 || prefabHash != CoinHash || stack <= 999) return;
            Cells.Add(pos);
            Stacks.Add(stack);
        }
    }
}
