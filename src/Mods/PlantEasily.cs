/*
 * Finds another loaded plugin by its GUID and, when it has a live instance, prefixes two of its
 * methods, looked up by type and method name, through the given Harmony instance. Probe must run
 * once before either prefix exists. After that, each call to the patched methods asks Ours, so
 * changing the override setting or the area-pick flag takes effect without patching again.
 */
using System;
using System.Collections.Generic;
using HarmonyLib;
using BepInEx;
using BepInEx.Bootstrap;
using UnityEngine;

namespace LanlaNia.Mods
{
    public static class PlantEasily
    {
        public const string Guid = "advize.PlantEasily";

        public static bool On;
        /// <summary>
        /// True when the other plugin is absent, or when both the override setting and area picking
        /// are on. Each prefix lets the original run only when this is false.
        /// </summary>
        public static bool Ours { get { return !On || (Plugin.OverridePlantEasily.Value && Patches.AreaPickPatches.On); } }

        /// <summary>
        /// While ours decides, PlantEasily's radius search comes back empty and
        /// its hint line stays hidden; otherwise both are its as before.
        /// </summary>
        public static void Probe(Harmony h)
        {
            On = Chainloader.PluginInfos.TryGetValue(Guid, out var plugin) && plugin.Instance;
            if (!On) return;

            var asm  = plugin.Instance.GetType().Assembly;
            var util = AccessTools.Method(asm.GetType("Advize_PlantEasily.ModUtils"), "FindResourcesInRadius");
            var show = AccessTools.Method(asm.GetType("Advize_PlantEasily.HoverTextPatches"), "ShouldShowHints");

            if (util != null) h.Patch(util, prefix: new HarmonyMethod(typeof(PlantEasily), "Find"));
            if (show != null) h.Patch(show, prefix: new HarmonyMethod(typeof(PlantEasily), "Hints"));

            if (util == null || show == null)
            {
                // If only one of the two methods was found, its prefix is still in place; only the
                // warning is logged.
                Plugin.Log.LogWarning("TalmeVik UI: PlantEasily changed, its bulk harvest cannot be switched off here ([Mods] PlantEasily).");
                return;
            }
            Plugin.Log.LogInfo("TalmeVik UI: PlantEasily detected, bulk harvest follows [Mods] PlantEasily.");
        }

        private static readonly HashSet<Interactable> None = new HashSet<Interactable>();

        private static bool Find(ref HashSet<Interactable> __result)
        {
            if (!Ours) return true;
            // The same set is cleared and handed back on every call instead of allocating one, so
            // anything a caller added last time is gone.
            None.Clear();
            __result = None;
            return false;
        }

        private static bool Hints(ref bool __result)
        {
            if (!Ours) return true;
            __result = false;
            return false;
        }
    }
}
