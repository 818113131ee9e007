using System;
using System.Collections.Generic;
using HarmonyLib;

namespace LanlaNia.Patches
{
    public static partial class BuildGuard
    {
        // The game's own PieceTable.UpdateAvailable, copied as it was before any patch: the
        // refill runs without the other mod's change. Harmony puts the copy in place of this
        // body when the patches are applied.
        [HarmonyReversePatch(HarmonyReversePatchType.Original)]
        [HarmonyPatch(typeof(PieceTable), "UpdateAvailable")]
        static void Clean(PieceTable table, HashSet<string> known, Player player, bool hideUnavailable, bool noPlacementCost)
        {
            throw new NotImplementedException("BuildGuard.Clean runs only as Harmony's copy of PieceTable.UpdateAvailable");
        }
    }
}
