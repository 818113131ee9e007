/*
 * Limits the automatic refuelling done by two other mods to the buildings switched on in this
 * plugin's window. Probe first checks Runic Crafting and prefixes its three fuel-preparing
 * methods, then finds OttoFuel's fireplace and smelter postfix methods by nested type name and
 * prefixes those as well. Every prefix defers to Allowed; a false result makes Harmony skip the
 * patched method for that building. With the OverrideOttoFuel setting off, Allowed lets every live
 * component through.
 */
using System.Reflection;
using HarmonyLib;
using LanlaNia.Inv;
using UnityEngine;

namespace LanlaNia.Mods
{
    // Otto_Fuel: tops up fires and smelters near the player. Here its two postfixes get a prefix
    // of ours that skips them for every building switched off in its window - with the override
    // off, nothing changes.
    //
    // API: OttoFuel.GameClasses.Fireplace_Patches.Fireplace_UpdateFireplace_Patch.Postfix(Fireplace),
    //      OttoFuel.GameClasses.Smelters.Smelter_FixedUpdate_Patch.Postfix(Smelter)
    public static class OttoFuel
    {
        /// <summary>
        /// Key into the chainloader's PluginInfos table.
        /// </summary>
        public const string Guid = "potto007.OttoFuel";
        /// <summary>
        /// True once the plugin is found with an instance, even if its postfix methods were not.
        /// </summary>
        public static bool On;

        // Runic Crafting: its own fuel fetching from chests gets the same guard on its three
        // paths, for fires, smelters and cooking stations.
        public static bool RunicOn;

        /// <summary>
        /// True when either mod was found.
        /// </summary>
        public static bool Any
        {
            get { return On || RunicOn; }
        }

        public static void Probe(Harmony h)
        {
            // Runic Crafting is probed on its own, so its guard is installed even when OttoFuel is
            // absent.
            ProbeRunic(h);
            BepInEx.PluginInfo info;
            On = BepInEx.Bootstrap.Chainloader.PluginInfos.TryGetValue(Guid, out info)
                && info.Instance != null;
            if (!On)
                return;
            var asm = info.Instance.GetType().Assembly;
            var mFire = AccessTools.Method(asm.GetType("OttoFuel.GameClasses.Fireplace_Patches"
                + "+Fireplace_UpdateFireplace_Patch"), "Postfix");
            var mSmelt = AccessTools.Method(asm.GetType("OttoFuel.GameClasses.Smelters"
                + "+Smelter_FixedUpdate_Patch"), "Postfix");
            // Each method is patched on its own, so one found path still gets its guard when the
            // other is missing.
            if (mFire != null)
                h.Patch(mFire, new HarmonyMethod(typeof(OttoFuel), nameof(FirePrefix)));
            if (mSmelt != null)
                h.Patch(mSmelt, new HarmonyMethod(typeof(OttoFuel), nameof(SmelterPrefix)));
            // The success message is logged only when both methods were found.
            if (mFire == null || mSmelt == null)
            {
                Plugin.Log.LogWarning("TalmeVik UI: OttoFuel changed, its refuelling of fires and "
                    + "smelters cannot be limited to the switched-on ones here.");
                return;
            }
            Plugin.Log.LogInfo("TalmeVik UI: OttoFuel detected, it refuels only fires and smelters "
                + "switched on in their window ([Mods] OttoFuel).");
        }

        private static void ProbeRunic(Harmony h)
        {
            BepInEx.PluginInfo info;
            RunicOn = BepInEx.Bootstrap.Chainloader.PluginInfos.TryGetValue("chazman.RunicCrafting",
                out info) && info.Instance != null;
            if (!RunicOn)
                return;
            var t = info.Instance.GetType().Assembly
                .GetType("RunicCrafting.Integration.ManualInteractionRuntime");
            var fire = t != null ? AccessTools.Method(t, "PrepareFire") : null;
            var smelter = t != null ? AccessTools.Method(t, "PrepareSmelterFuel") : null;
            var cook = t != null ? AccessTools.Method(t, "PrepareCookingFuel") : null;
            // As with OttoFuel, each Runic method found is patched even if the others are missing.
            if (fire != null)
                h.Patch(fire, new HarmonyMethod(typeof(OttoFuel), nameof(RunicFire)));
            if (smelter != null)
                h.Patch(smelter, new HarmonyMethod(typeof(OttoFuel), nameof(RunicSmelter)));
            if (cook != null)
                h.Patch(cook, new HarmonyMethod(typeof(OttoFuel), nameof(RunicCook)));
            if (fire == null || smelter == null || cook == null)
            {
                Plugin.Log.LogWarning("TalmeVik UI: Runic Crafting changed, its refuelling from chests "
                    + "cannot be limited to the switched-on buildings here.");
                return;
            }
            Plugin.Log.LogInfo("TalmeVik UI: Runic Crafting detected, it fetches fuel from chests only "
                + "for fires, smelters and cooking stations switched on in their window "
                + "([Mods] OttoFuel).");
        }

        // false skips Runic's fuel fetching for that station
        private static bool RunicFire(Fireplace station)
        {
            // A bool prefix returning false makes Harmony skip the patched method.
            return Allowed(station);
        }

        private static bool RunicSmelter(Smelter station)
        {
            return Allowed(station);
        }

        private static bool RunicCook(CookingStation station)
        {
            return Allowed(station);
        }

        private static bool Allowed(Component c)
        {
            // A null or destroyed component is refused; with the override off every building
            // passes, otherwise SmelterPrefs.Any decides.
            return c && (!Plugin.OverrideOttoFuel.Value || SmelterPrefs.Any(c));
        }

        // false skips Otto_Fuel's postfix for that building
        private static bool FirePrefix(Fireplace __0)
        {
            // Harmony binds __0 to the first argument whatever its name in the patched method.
            return Allowed(__0);
        }

        private static bool SmelterPrefix(Smelter __0)
        {
            return Allowed(__0);
        }
    }
}
