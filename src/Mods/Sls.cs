/*
 * Detects Star Level System and, for the HUD, measures how much of the raid at the local player's
 * position is left. Probe only checks the plugin map and sets On. Own further requires the
 * SlsStars setting. RaidLeft resolves the raid types once, on its first real refresh. After that
 * it recomputes at most every quarter second of unscaled time and returns the cached value in
 * between.
 */
using System;
using System.Reflection;
using BepInEx.Bootstrap;
using HarmonyLib;
using LanlaNia.Core;
using UnityEngine;

namespace LanlaNia.Mods
{
    // Star Level System: its stars on enemy nameplates and the time left of its raids.
    public static class Sls
    {
        public const string Guid = "MidnightsFX.StarLevelSystem";

        public static bool On;
        static bool _raidTried;
        /// <summary>
        /// Bound to the static GetActiveRaidAt, which gives the raid runner at a position, or null
        /// when there is none.
        /// </summary>
        static Func<Vector3, Component> _runnerAt;
        static FieldInfo _startF, _cacheF, _durF;
        /// <summary>
        /// _raidNext starts at 0, so the first call always refreshes. _raidLeft holds the last
        /// answer, and -1 means no raid.
        /// </summary>
        static float _raidNext, _raidLeft = -1f;

        public static bool Own { get { return On && Plugin.SlsStars.Value; } }

        // The raid the player is standing in, how much of its time is left between 0 and 1 - -1 while there is none.
        public static float RaidLeft()
        {
            var t = Time.unscaledTime;
            if (t < _raidNext) return _raidLeft;
            // Resetting to -1 before the checks makes every early return below report "no raid"
            // until the next refresh.
            _raidNext = t + 0.25f; _raidLeft = -1f;
            if (!_raidTried)
            {
                // Set before the try, so a failed lookup is never retried and the timer stays at
                // -1 from then on.
                _raidTried = true;
                try
                {
                    var rc = TypeLookup.Find("StarLevelSystem.modules.Raids.RaidControl");
                    var rr = TypeLookup.Find("StarLevelSystem.modules.Raids.RaidRunner");
                    if (rc != null && rr != null)
                    {
                        _runnerAt = AccessTools.MethodDelegate<Func<Vector3, Component>>(AccessTools.Method(rc, "GetActiveRaidAt"));
                        _startF = AccessTools.Field(rr, "raidStartTimeCache");
                        _cacheF = AccessTools.Field(rr, "raidCache");
                    }
                }
                catch (Exception ex) { Plugin.Log.LogWarning("Star Level System raid timer unavailable: " + ex.Message); _runnerAt = null; }
            }
            var player = Player.m_localPlayer;
            if (_runnerAt == null || _startF == null || _cacheF == null || !player || !ZNet.instance) return _raidLeft;
            var r = _runnerAt(player.transform.position);
            if (!r) return _raidLeft;
            var cache = _cacheF.GetValue(r);
            if (cache == null) return _raidLeft;
            // Resolved from the first cache object seen and kept for later raids.
            if (_durF == null) _durF = AccessTools.Field(cache.GetType(), "Duration"); // looked up off the cache's own type
            if (_durF == null) return _raidLeft;
            var dur = Convert.ToSingle(_durF.GetValue(cache));
            double start = (double)_startF.GetValue(r);
            // Example: Duration 600, start 1000, server time 1150 gives 1 - 150/600 = 0.75. An
            // overdue raid clamps to 0, and a zero duration or start leaves -1.
            if (dur > 0 && start > 0) _raidLeft = Mathf.Clamp01(1f - (float)((ZNet.instance.GetTimeSeconds() - start) / dur));
            return _raidLeft;
        }

        // detection is a plain map check
        internal static void Probe()
        {
            if (!Chainloader.PluginInfos.ContainsKey(Guid)) return;
            On = true;
            Plugin.Log.LogInfo("Star Level System detected: its stars on enemy nameplates are hidden by default, [Mods] SlsStars switches to them.");
        }
    }
}
