using HarmonyLib;
using UnityEngine;

namespace LanlaNia.Patches
{ 
// ===========================================================================
// While the start-game view drives the server list, the list's own update is
// skipped; the view is told so, and the list's buttons are marked outdated.
[HarmonyPatch(typeof(ServerListGui), "UpdateServerListGuiInternal")]
public static class ServerListPatches {
    static readonly AccessTools.FieldRef<ServerListGui, bool> Buttons =
        AccessTools.FieldRefAccess<ServerListGui, bool>("m_buttonsOutdated");

    [HarmonyPrefix]
    static bool Skip(ServerListGui __instance) {
        if (!Hud.StartGameView.Drives()) return true;
        Hud.StartGameView.Skipped = true;
        // The buttons are rebuilt once the list's own update runs again.
        Buttons(__instance) = true;
        return false;
    }
}
}
