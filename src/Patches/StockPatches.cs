/*
 * Tracks containers and routes crafting and building checks and costs through Stock. Containers
 * with a ZDO join Stock.All, and Player prefixes replace the requirement checks and resource
 * consumption with Stock counts and removals. Stock.Build stays true for the whole of
 * UpdatePlacement and for each requirement check. ZNet patches register the policy and proof RPCs
 * on every connection. Clients ask for the policy, the server applies and logs its rules on start
 * and ticks integrity each frame, and both sides clear on shutdown.
 */
using System;
using System.Collections.Generic;
using HarmonyLib;
using LanlaNia.Core;

namespace LanlaNia.Patches;

// Every container with a ZDO registers itself in Stock.All on Awake.
[HarmonyPatch(typeof(Container))]
public static class ContainerTrackPatches
{
    /// <summary>
    /// True for containers whose Unity object has been destroyed.
    /// </summary>
    private static readonly Predicate<Container> Gone = c => !c;

    // Destroyed containers are pruned every 64 additions once the list holds 128.
    [HarmonyPostfix, HarmonyPatch("Awake")]
    private static void Awake(Container __instance)
    {
        ZNetView nv = Stock.Nview(__instance);
        // Containers without a network view or ZDO are not tracked.
        if (!nv || nv.GetZDO() == null) return;
        var all = Stock.All;
        // Count & 63 is zero on multiples of 64, so pruning happens at 128, 192, 256 and so on; if
        // pruning drops the count below 128, none happens until it reaches 128 again.
        if (all.Count >= 128 && (all.Count & 63) == 0) all.RemoveAll(Gone);
        all.Add(__instance);
    }
}

    [HarmonyPatch(typeof(Player))]
    public static class StockPatches
    {
        private static readonly AccessTools.FieldRef<Player, Dictionary<string, int>> KnownStations =
            AccessTools.FieldRefAccess<Player, Dictionary<string, int>>("m_knownStations");

        [HarmonyPrefix, HarmonyPatch("HaveRequirementItems")]
        private static bool HaveRequirementItems(Player __instance, Recipe piece, bool discover, int qualityLevel, int amount, ref bool __result)
        {
            // The original method runs for discovery checks, or when Stock is off and the player
            // has no pack.
            if (discover || (!Stock.On && Stock.Pack(__instance) == null)) return true;
            var station = __instance.GetCurrentCraftingStation();
            foreach (var req in piece.m_resources)
            {
                // With a station, only requirements whose upgrader flag matches the station's are
                // checked; without one, upgrader-only requirements are skipped.
                if (station != null && station.m_upgrader != req.m_upgraderResource) continue;
                if (station == null && req.m_upgraderResource) continue;
                if (!req.m_resItem) continue;
                int need = req.GetAmount(qualityLevel) * amount;
                var shared = req.m_resItem.m_itemData.m_shared;
                int have = 0;
                // have is the largest count at any single quality, not the sum: 3 at quality 1 and
                // 5 at quality 2 give 5.
                for (int q = 1; q < shared.m_maxQuality + 1; q++)
                {
                    int n = Stock.Count(__instance, shared.m_name, q);
                    if (n > have) have = n;
                }
                // For one-ingredient recipes the first requirement met returns true; otherwise the
                // first shortfall returns false.
                if (piece.m_requireOnlyOneIngredient)
                {
                    if (have >= need) { __result = true; return false; }
                }
                else if (have < need) { __result = false; return false; }
            }
            // Reaching here means every requirement was met for a normal recipe, or none was met
            // for a one-ingredient recipe.
            __result = !piece.m_requireOnlyOneIngredient;
            return false;
        }

        [HarmonyPrefix, HarmonyPatch("HaveRequirements", new Type[] { typeof(Piece), typeof(Player.RequirementMode) })]
        private static bool HaveRequirements(Player __instance, Piece piece, Player.RequirementMode mode, ref bool __result)
        {
            // IsKnown checks are left to the original method.
            if (!Stock.BuildOn || mode == Player.RequirementMode.IsKnown) return true;
            // The previous flag is restored rather than cleared, so a call made inside
            // UpdatePlacement leaves it true.
            bool was = Stock.Build; Stock.Build = true;
            __result = Requirements(__instance, piece, mode);
            Stock.Build = was;
            return false;
        }
        /// <summary>
        /// Repeats the game's order of checks: no-cost cheat, station, DLC and free build key, and
        /// only then the resources.
        /// </summary>
        private static bool Requirements(Player __instance, Piece piece, Player.RequirementMode mode)
        {
            if (mode != Player.RequirementMode.IsKnown && __instance.NoCostCheat()) return true;
            if (piece.m_craftingStation)
            {
                if (mode == Player.RequirementMode.CanAlmostBuild)
                {
                    // CanAlmostBuild only needs the station to be known, not in range.
                    if (!KnownStations(__instance).ContainsKey(piece.m_craftingStation.m_name)) return false;
                }
                else if (!CraftingStation.HaveBuildStationInRange(piece.m_craftingStation.m_name, __instance.transform.position) && !ZoneSystem.instance.GetGlobalKey(GlobalKeys.NoWorkbench))
                {
                    return false;
                }
            }
            if (piece.m_dlc.Length > 0 && !DLCMan.instance.IsDLCInstalled(piece.m_dlc)) return false;
            if (ZoneSystem.instance.GetGlobalKey(piece.FreeBuildKey())) return true;
            foreach (var req in piece.m_resources)
            {
                if (!req.m_resItem || req.m_amount <= 0) continue;
                string name = req.m_resItem.m_itemData.m_shared.m_name;
                // CanAlmostBuild passes if any of the item is available; other modes need a count,
                // taken with quality -1, of at least m_amount.
                if (mode == Player.RequirementMode.CanAlmostBuild
                    ? !Stock.Have(__instance, name)
                    : Stock.Count(__instance, name, -1) < req.m_amount)
                    return false;
            }
            return true;
        }

        [HarmonyPrefix, HarmonyPatch("UpdatePlacement")]
        private static void UpdatePlacementPre() { Stock.Build = true; }
        [HarmonyPostfix, HarmonyPatch("UpdatePlacement")]
        private static void UpdatePlacementPost() { Stock.Build = false; }

        [HarmonyPrefix, HarmonyPatch("ConsumeResources")]
        private static bool ConsumeResources(Player __instance, Piece.Requirement[] requirements, int qualityLevel, int itemQuality, int multiplier)
        {
            // Same fallback as HaveRequirementItems; when it passes, the original consumption is
            // always skipped.
            if (!Stock.On && Stock.Pack(__instance) == null) return true;
            var station = __instance.GetCurrentCraftingStation();
            for (int i = 0; i < requirements.Length; i++)
            {
                var req = requirements[i];
                if (station != null && station.m_upgrader != req.m_upgraderResource) continue;
                if (station == null && req.m_upgraderResource) continue;
                if (!req.m_resItem) continue;
                int amount = req.GetAmount(qualityLevel) * multiplier;
                // Zero or negative amounts remove nothing.
                if (amount <= 0) continue;
                Stock.Remove(__instance, req.m_resItem.m_itemData.m_shared.m_name, amount, itemQuality);
            }
            return false;
        }
    }

[HarmonyPatch(typeof(ZNet))]
public static class SyncPatches
{
    [HarmonyPostfix, HarmonyPatch("OnNewConnection")]
    private static void OnNewConnection(ZNet __instance, ZNetPeer peer)
    {
        // Peers without an RPC channel get no handlers.
        if (peer == null || peer.m_rpc == null) return;
        // Both handlers are registered on server and client, so either side can receive these
        // RPCs.
        peer.m_rpc.Register<ZPackage>("LanlaNia_Policy", Net.Policy.Handle);
        peer.m_rpc.Register<ZPackage>("LanlaNia_Proof", Net.Integrity.Handle);
        // Only clients mark the policy as asked and send an empty request to the server.
        if (__instance.IsServer()) return;
        Net.Policy.Asked();
        peer.m_rpc.Invoke("LanlaNia_Policy", new ZPackage());
    }

    [HarmonyPostfix, HarmonyPatch("Start")]
    private static void Start(ZNet __instance)
    {
        if (!__instance.IsServer()) return;
        // Single player and Enforce = false both return before integrity warmup and
        // Policy.Applied.
        if (ZNet.IsSinglePlayer)
        {
            Plugin.Log.LogInfo("TalmeVik UI: single player, the [Server] rules are not applied.");
            return;
        }
        if (!Net.Policy.Enforce.Value)
        {
            Plugin.Log.LogInfo("TalmeVik UI: hosting with [Server] Enforce = false, players keep their own settings.");
            return;
        }
        Plugin.Log.LogInfo("TalmeVik UI: hosting with server rules - " + Net.Policy.Describe(Net.Policy.Own));
        Net.Integrity.Warm();
        if (Net.Integrity.On) Plugin.Log.LogInfo("TalmeVik UI: players must run this build (sha256 " + Net.Integrity.SelfHex + "), [Server] VerifyClients = " + Net.Integrity.Verify.Value + ".");
        Net.Policy.Applied();
    }

    [HarmonyPostfix, HarmonyPatch("Update")]
    private static void Update(ZNet __instance)
    {
        // Integrity ticks only on the server.
        if (__instance.IsServer()) Net.Integrity.Tick();
    }

    [HarmonyPostfix, HarmonyPatch("Shutdown")]
    private static void Shutdown()
    {
        Net.Policy.Clear();
        Net.Integrity.Clear();
    }
}
