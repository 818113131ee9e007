// Stand-in for OttoFuel's OttoFuel.GameClasses.Smelters (not the mod): after the smelter's update, it
// is topped up with fuel.
using HarmonyLib;

namespace OttoFuel.GameClasses
{
    public static class Smelters
    {
        [HarmonyPatch(typeof(Smelter), "FixedUpdate")]
        public static class Smelter_FixedUpdate_Patch
        {
            public static void Postfix(Smelter __instance)
            {
                Refuel.TopUp(__instance, __instance.m_fuelItem, __instance.m_maxFuel);
            }
        }
    }
}
