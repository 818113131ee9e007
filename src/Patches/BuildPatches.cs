/*
 * Lets the plugin's build menu take over from BuildUi while Prefs.BuildMenu.Active is set, and
 * otherwise lets the patched game methods run. With the menu on, the game's piece-button and Hud
 * piece-list repaints are skipped and only m_availablePieceCount is kept in step with the current
 * tool. BuildUi.Update hands close keys to BuildMenuView first and stops while it is typing.
 * Pieces learned through AddKnownPiece are kept out of the recent list.
 */
using HarmonyLib;
using LanlaNia.Core;
using LanlaNia.Hud;
using LanlaNia.Mods;
using UnityEngine;

namespace LanlaNia.Patches
{
    [HarmonyPatch(typeof(BuildUi))]
    public static class BuildPatches
    {
        static readonly AccessTools.FieldRef<BuildUi, int> Available =
            AccessTools.FieldRefAccess<BuildUi, int>("m_availablePieceCount");
        static readonly AccessTools.FieldRef<BuildUi, PieceTable> Tool =
            AccessTools.FieldRefAccess<BuildUi, PieceTable>("m_currentBuildTool");
        static bool _unlocking;

        [HarmonyPrefix, HarmonyPatch("Update")]
        static bool UpdatePre()
        {
            if (!Prefs.BuildMenu.Active) return true;

            // A close key is swallowed only when EscDialog reports it handled one; returning false
            // then skips the game's Update for this frame.
            if ((ZInput.GetKeyDown(KeyCode.Escape, true) || ZInput.GetButtonDown("JoyButtonB") || ZInput.GetButtonDown("BuildMenu"))
                && BuildMenuView.EscDialog()) return false;

            return !BuildMenuView.Typing;
        }

        [HarmonyPrefix, HarmonyPatch("UpdatePieceButtons")]
        static bool UpdatePieceButtons(BuildUi __instance)
        {
            if (!Prefs.BuildMenu.Active) return true;

            // Our panel repaints the list itself; only the piece count is
            // kept current.
            SetAvailable(__instance);
            return false;
        }

        [HarmonyPrefix, HarmonyPatch(typeof(global::Hud), "UpdatePieceList")]
        static bool UpdatePieceList() => !Prefs.BuildMenu.Active;

        // Learning a piece does not add it to the recent pieces while our
        // menu is on.
        [HarmonyPrefix, HarmonyPatch(typeof(Player), "AddKnownPiece")]
        static void AddKnownPiecePre() { _unlocking = true; }

        [HarmonyPostfix, HarmonyPatch(typeof(Player), "AddKnownPiece")]
        static void AddKnownPiecePost() { _unlocking = false; }

        /// <summary>
        /// _unlocking is true only between the AddKnownPiece prefix and postfix, so AddRecentPiece
        /// calls made from inside AddKnownPiece return false.
        /// </summary>
        [HarmonyPrefix, HarmonyPatch("AddRecentPiece")]
        static bool AddRecentPiece() => !_unlocking || !Prefs.BuildMenu.Active;

        public static void Invalidate(BuildUi ui)
        {
            Available(ui) = -1;
        }

        // Runs at priority 800, ahead of patches on ZNetScene.Awake at the
        // default priority.
        [HarmonyPrefix, HarmonyPatch(typeof(ZNetScene), "Awake"), HarmonyPriority(800)]
        static void Snapshot(ZNetScene __instance)
        {
            Origin.Snapshot(__instance);
        }

        static void SetAvailable(BuildUi ui)
        {
            var tool = Tool(ui);
            // With no current tool, the previous count is left as it is.
            if (tool) Available(ui) = tool.m_availablePieces.Count;
        }
    }
}
