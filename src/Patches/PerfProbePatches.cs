using HarmonyLib;
using System.Diagnostics;
using System.Text;
using UnityEngine;

namespace LanlaNia.Patches
{ 

// The game's two refresh passes of the crafting page, timed on the probe.
[HarmonyPatch(typeof(InventoryGui))]
public static class PerfProbePatches {

    /// <summary>
    /// Slots are registered once, when the type is first initialised.
    /// </summary>
    static readonly int SlotPanel = Core.Perf.Slot("game.craftpanel");
    static readonly int SlotList = Core.Perf.Slot("game.recipelist");

    [HarmonyPrefix, HarmonyPatch("UpdateCraftingPanel")] static void PanelPre() => _panel = Core.Perf.Begin();
    [HarmonyPostfix, HarmonyPatch("UpdateCraftingPanel")] static void PanelPost() => Done(SlotPanel, _panel, "UpdateCraftingPanel");
    [HarmonyPrefix, HarmonyPatch("UpdateRecipeList")] static void ListPre() => _list = Core.Perf.Begin();
    [HarmonyPostfix, HarmonyPatch("UpdateRecipeList")] static void ListPost() => Done(SlotList, _list, "UpdateRecipeList");

    // A pass that takes 40 ms or more is logged with up to ten of its
    // callers in " < Type.Method" form, at most once every two seconds.
    static void Done(int slot, long t, string name) {
        if (!Core.Perf.On) return;
        // Measured before End so that the logged time matches the span the probe records. For
        // example, 480000 ticks at a 10000000 Hz frequency gives 48 ms.
        var ms = (Stopwatch.GetTimestamp() - t) * 1000.0 / Stopwatch.Frequency;
        Core.Perf.End(slot, t);
        if (ms < 40 || Time.unscaledTime < _logAt) return;
        _logAt = Time.unscaledTime + 2f;
        // Skipping two frames leaves out this method and the postfix, so the list starts at the
        // game's caller.
        var st = new StackTrace(2, false);
        var sb = new StringBuilder(256);
        for (int i = 0; i < st.FrameCount && i < 10; i++) {
            var m = st.GetFrame(i).GetMethod();
            if (m != null) sb.Append(" < ").Append(m.DeclaringType != null ? m.DeclaringType.Name : "?").Append('.').Append(m.Name);
        }
        Plugin.Log.LogInfo("[perf] " + name + " took " + ms.ToString("0") + " ms" + sb);
    }

    static long _panel, _list; static float _logAt;
}
}
