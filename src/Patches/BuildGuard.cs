using System;
using System.Collections.Generic;
using HarmonyLib;
using LanlaNia.Core;
using LanlaNia.Mods;
using UnityEngine;

namespace LanlaNia.Patches
{
    // Recovers from another mod's patch on PieceTable.UpdateAvailable that
    // cannot run on the current game build. The failed rebuild is redone with
    // the game's own code, and every later rebuild goes straight there.
    [HarmonyPatch]
    public static partial class BuildGuard
    {
        /// <summary>
        /// These fields and methods are private, so they are bound by name through reflection. If
        /// the game renames them, that fails when the class loads.
        /// </summary>
        static readonly System.Action<Player> Ghost = AccessTools.MethodDelegate<System.Action<Player>>(
            AccessTools.Method(typeof(Player), "SetupPlacementGhost"));
        static readonly AccessTools.FieldRef<Player, PieceTable> Pieces =
            AccessTools.FieldRefAccess<Player, PieceTable>("m_buildPieces");
        static readonly AccessTools.FieldRef<Player, HashSet<string>> Known =
            AccessTools.FieldRefAccess<Player, HashSet<string>>("m_knownRecipes");
        static readonly AccessTools.FieldRef<Player, bool> NoCost =
            AccessTools.FieldRefAccess<Player, bool>("m_noPlacementCost");

        // Once set, every rebuild of the piece list goes through Rebuild below.
        public static bool Bypassed { get; private set; }

        [HarmonyPrefix, HarmonyPatch(typeof(Player), "UpdateAvailablePiecesList")]
        static bool Pre(Player __instance)
        {
            if (!Bypassed) return true;

            Rebuild(__instance);
            return false;
        }

        [HarmonyFinalizer, HarmonyPatch(typeof(Player), "UpdateAvailablePiecesList")]
        static Exception Fin(Player __instance, Exception __exception)
        {
            // Only the first error of the version-mismatch kind switches the bypass on. Any other
            // error passes through unchanged.
            if (__exception == null || Bypassed || !Broken(__exception)) return __exception;

            // Switched over before the redo, so the prefix above takes every
            // later call.
            Bypassed = true;

            Plugin.Log.LogWarning($"Another mod's patch on PieceTable.UpdateAvailable cannot run on this game version ({__exception.GetType().Name}: {__exception.Message}). TalmeVik UI builds the list of pieces with the game's own code instead, so the hammer keeps working; only that mod's extra change to the list is skipped. Updating that mod removes this message.");
            try
            {
                // The player is told on screen, since the log need not be open.
                Rebuild(__instance);
                if (__instance == Player.m_localPlayer)
                    __instance.Message(MessageHud.MessageType.TopLeft, Loc.BuildGuardNotice);
                // Returning null swallows the original exception, so the caller sees a normal
                // completion.
                return null;
            }
            catch (Exception e)
            {
                Plugin.Log.LogWarning($"TalmeVik UI could not rebuild the list of pieces either: {e.Message}");
                // If the redo fails too, the original error is rethrown, not the new one.
                return __exception;
            }
        }

        // Only failures of code built against another game version count.
        static bool Broken(Exception e)
        {
            // Walks the inner exceptions, since a patch failure can arrive wrapped.
            for (var cur = e; cur != null; cur = cur.InnerException)
                if (cur is MissingMemberException or TypeLoadException or InvalidProgramException) return true;
            return false;
        }

        // Clean refill, then the ghost the game would have set up after it.
        static void Rebuild(Player p)
        {
            var table = Pieces(p);
            // Building costs nothing if either the player flag or the world's no-build-cost key is
            // set.
            if (table != null) Clean(table, Known(p), p, false, NoCost(p) || ZoneSystem.instance.GetGlobalKey(GlobalKeys.NoBuildCost));
            // The ghost is set up even when there is no table, just as after the game's own
            // rebuild.
            Ghost(p);
        }
    }
}
