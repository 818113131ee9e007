/*
 * Hands each PlayerCustomizaton update to BarberView.Drive while the plugin is active; the first
 * exception is logged and sets _failed, after which the postfix returns at once.
 */
using HarmonyLib;
using LanlaNia.Hud;

namespace LanlaNia.Patches
{
    [HarmonyPatch(typeof(PlayerCustomizaton))]
    public static class BarberPatches
    {
        static bool _failed;

        [HarmonyPostfix, HarmonyPatch("Update")]
        static void Update(PlayerCustomizaton __instance)
        {
            if (_failed || !Plugin.Active) return;
            try
            {
                BarberView.Drive(__instance);
            }
            catch (System.Exception e)
            {
                Plugin.Log.LogError("Barber window failed: " + e);
                _failed = true;
            }
        }
    }
}
