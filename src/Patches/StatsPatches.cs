/*
 * A prefix that takes over the connection stats panel's update. It hides the panel on Escape, or
 * when the console or a menu is open. It toggles the panel on F2 or a gamepad chord and then ticks
 * the custom skin. When the fonts are not ready or the skin cannot attach, the original update
 * runs instead.
 */
using HarmonyLib;
using LanlaNia.Hud;
using LanlaNia.Theme;
using UnityEngine;

namespace LanlaNia.Patches;

// ConnectPanel.Update is where the stats panel appears, hides and toggles.
[HarmonyPatch(typeof(ConnectPanel), "Update")]
public static class StatsPatches
{
    private static bool Prefix(ConnectPanel __instance)
    {
        GameObject go = __instance.m_root.gameObject;
        if (go.activeSelf)
        {
            if (Overlays.EscDown())
            {
                go.SetActive(false);
                // Records the frame on which Escape closed this panel.
                Overlays.EscFrame = Time.frameCount;
            }
            else if (Console.IsVisible() || Overlays.MenuOpen())
            {
                go.SetActive(false);
            }
        }
        bool toggle = (ZInput.GetKeyDown(KeyCode.F2, true) || (ZInput.GetButton("JoyLTrigger") && ZInput.GetButton("JoyLBumper") && ZInput.GetButtonDown("JoyChat"))) && DemoMode.Disabled;
        // Opening the panel closes the console and menu first, so the hide check above does not
        // close it again on the next frame.
        if (toggle && !go.activeSelf)
        {
            Overlays.CloseConsole();
            Overlays.CloseMenu();
        }
        // Returning true runs the original Update; any closing done above still stands.
        if (!Fonts.Ready || !StatsSkin.Attach(__instance)) return true;
        if (toggle) go.SetActive(!go.activeSelf);
        StatsSkin.Tick(go.activeInHierarchy);
        // Skips the original Update so it cannot toggle or hide the panel a second time.
        return false;
    }
}
