// Stand-in for OttoFuel's OttoFuel.GameClasses.Fireplace_Patches (not the mod): after the fire's
// update, it is topped up with fuel.
using HarmonyLib;

namespace OttoFuel.GameClasses
{
    public static class Fireplace_Patches
    {
        [HarmonyPatch(typeof(Fireplace), "UpdateFireplace")]
        public static class Fireplace_UpdateFireplace_Patch
        {
            public static void Postfix(Fireplace __instance)
            {
                if (!__instance.m_infiniteFuel) Refuel.TopUp(__instance, __instance.m_fuelItem, __instance.m_maxFuel);
            }
        }
    }
}
