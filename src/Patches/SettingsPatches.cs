using UnityEngine;
using HarmonyLib;
using Valheim.SettingsGui;

namespace LanlaNia.Patches
{ 
// Routes the Settings screen's update, Back and destruction through the
// HUD settings guard, which decides whether Back may go ahead.
[HarmonyPatch(typeof(Settings))]
public static class SettingsPatches {
    [HarmonyPostfix, HarmonyPatch("Update")]
    static void Update(Settings __instance) { Hud.SettingsGuard.Tick(__instance); }

    [HarmonyPrefix, HarmonyPatch("OnBack")]
    static bool OnBack(Settings __instance) { return Hud.SettingsGuard.OnBack(__instance); }

    [HarmonyPostfix, HarmonyPatch("OnDestroy")]
    static void OnDestroy(Settings __instance) { Hud.SettingsGuard.Forget(__instance); }
}
}
