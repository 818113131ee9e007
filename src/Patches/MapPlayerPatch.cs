/*
 * Ties MapPins state to the local player: it is unloaded whenever the local player is set and
 * loaded after that player's data loads, while Load calls for other players are ignored.
 */
using HarmonyLib;
using LanlaNia.Map;
namespace LanlaNia.Patches
{
    [HarmonyPatch(typeof(Player))]
    public static class MapPlayerPatch
    {
        [HarmonyPostfix, HarmonyPatch(nameof(Player.SetLocalPlayer))]
        static void SetLocal() => MapPins.Unload();

        [HarmonyPostfix, HarmonyPatch(nameof(Player.Load))]
        static void Load(Player __instance)
        {
            if (__instance == Player.m_localPlayer) MapPins.Load(__instance);
        }
    }
}
