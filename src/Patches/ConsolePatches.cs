/*
 * Patches the console and the game camera so that game input fields get the keyboard and cursor
 * handling a menu would get. While the console is visible, an Esc press is stamped into
 * Overlays.EscFrame before the console updates, and the stats and menu overlays are closed after
 * it updates. Once fonts are ready, ConsoleSkin is attached and ticked every frame. Two camera
 * postfixes run after the camera's own mouse capture and unlock and show the cursor whenever a
 * skinned input needs it.
 */
using HarmonyLib;
using LanlaNia.Hud;
using LanlaNia.Theme;
using UnityEngine;

namespace LanlaNia.Patches
{
    [HarmonyPatch(typeof(Console))]
    public static class ConsolePatches
    {
        [HarmonyPrefix]
        [HarmonyPatch("Update")]
        static void UpdatePre()
        {
            // Runs before Console.Update, so the frame number is recorded before the console can
            // act on the same Esc press.
            if (Console.IsVisible() && Overlays.EscDown())
                Overlays.EscFrame = Time.frameCount;
        }
        [HarmonyPostfix]
        [HarmonyPatch("Update")]
        static void Update(Console __instance)
        {
            // Opening the console closes the stats and menu overlays, so they never sit open
            // behind it.
            if (Console.IsVisible())
            {
                Overlays.CloseStats();
                Overlays.CloseMenu();
            }
            // Attach is called on every frame once fonts are ready, before Tick, so the skin is in
            // place before it is ticked.
            if (!Fonts.Ready) return;
            ConsoleSkin.Attach(__instance);
            ConsoleSkin.Tick();
        }
    }

    /// <summary>
    /// GameCamera unlocks the cursor because Console.InputFocused; ours is a
    /// game input field, which that flag ignores. Raise the cursor whenever
    /// the console is open, same as a menu.
    /// </summary>
    [HarmonyPatch(typeof(GameCamera), "UpdateMouseCapture")]
    public static class ConsoleCursorPatch
    {
        static void Postfix()
        {
            // As a postfix this overrides whatever lock the camera just chose, but only while the
            // console skin, a notice modal or the HUD editor is open.
            if (!ConsoleSkin.Visible && !NoticeModal.Open && !HudEditor.Open) return;
            ZCursor.LockState = CursorLockMode.None;
            ZCursor.Show();
        }
    }

    /// <summary>
    /// GameCamera frees the cursor on kb_menu; chat's own game input field
    /// needs the same.
    /// </summary>
    [HarmonyPatch(typeof(GameCamera), "UpdateMouseCapture")]
    public static class ChatCursorPatch
    {
        static void Postfix()
        {
            if (!ChatSkin.WantsCursor) return;
            ZCursor.LockState = CursorLockMode.None;
            ZCursor.Show();
        }
    }
}
