/*
 * Notes whether either of two timer plugins is loaded, and keeps their hover-text patches on
 * Plant.GetHoverText and Pickable.GetHoverText stripped or restored to match the override setting.
 * Probe records both GUIDs, subscribes Sync to changes of the setting and runs Sync once. ModHub
 * does the actual stripping and restoring under the key "PlantTimers", and _stripped makes each
 * step happen once per switch of the setting.
 */
using System;
using BepInEx.Bootstrap;
using HarmonyLib;
using UnityEngine;

namespace LanlaNia.Mods
{
    public static class PlantTimers
    {
        public static bool Everything;
        public static bool Valharvest;

        /// <summary>
        /// True while the other plugins' patches are stripped. It stops Sync from stripping twice
        /// and from restoring what was never stripped.
        /// </summary>
        private static bool _stripped;

        public static bool Any { get { return Everything || Valharvest; } }
        public static bool Ours { get { return !Any || Plugin.OverridePlantTimers.Value; } }

        public static void Probe()
        {
            Everything = Chainloader.PluginInfos.ContainsKey("advize.PlantEverything");
            Valharvest = Chainloader.PluginInfos.ContainsKey("com.frenvius.Valharvest");
            Plugin.OverridePlantTimers.SettingChanged += delegate { Sync(); };
            Sync();
        }

        /// <summary>
        /// PlantEverything and Valharvest draw their own timer over Plant and
        /// Pickable, so with them installed the same line is drawn twice.
        /// Theirs is stripped while ours decides and restored when it does not.
        /// </summary>
        public static void Sync()
        {
            if (!Any) return;
            // Restoring happens only after an earlier strip, and it clears the flag first, so a
            // later switch back to true strips again.
            if (!Plugin.OverridePlantTimers.Value) { if (_stripped) { _stripped = false; ModHub.Restore("PlantTimers"); } return; }
            if (_stripped) return;
            _stripped = true;

            var mPlant  = AccessTools.Method(typeof(Plant),   "GetHoverText");
            var mPickup = AccessTools.Method(typeof(Pickable), "GetHoverText");
            var mine = "this mod shows plant and bush timers itself ([Mods] PlantTimers); set it to false to use the other mod's timers.";

            foreach (var pair in new[] { (Guid: "advize.PlantEverything", What: "PlantEverything"), (Guid: "com.frenvius.Valharvest", What: "Valharvest") })
            {
                // A GUID seen at Probe whose plugin has no live instance now is skipped. Only that
                // plugin's own assembly is handed on, so other patches on the same methods are
                // left alone.
                if (!Chainloader.PluginInfos.TryGetValue(pair.Guid, out var plugin) || !plugin.Instance) continue;
                var asm = plugin.Instance.GetType().Assembly;
                ModHub.StripAssembly(mPlant,  asm, pair.What, mine, "PlantTimers");
                ModHub.StripAssembly(mPickup, asm, pair.What, mine, "PlantTimers");
            }
        }
    }
}
