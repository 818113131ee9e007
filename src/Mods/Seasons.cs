using System;
using System.Reflection;
using BepInEx;
using BepInEx.Bootstrap;
using HarmonyLib;
using LanlaNia.Core;
using UnityEngine;

namespace LanlaNia.Mods
{
    // The season, read from Seasons: state, current season, time left to its end, day length -
    // days left from the two, clock below a day left.
    public static class Seasons
    {
        public const string Guid = "shudnal.Seasons";
        static Type _se;
        static FieldInfo _stateF;
        static MethodInfo _season, _toEnd, _dayLen, _name, _icon;
        static int _state = -1;
        static string _left, _title;
        static Sprite _sprite;
        static float _at = -1f;
        static bool _ok;

        public static bool On
        {
            get
            {
                // -1 not probed yet, 0 off for good, 1 hooks found.
                if (_state >= 0) return _state == 1;
                PluginInfo plInfo;
                if (!Chainloader.PluginInfos.TryGetValue(Guid, out plInfo) || !plInfo.Instance)
                {
                    // Before the game data exists a missing plugin may still be loading, so the
                    // state stays unknown and is asked again.
                    if (ObjectDB.instance) _state = 0; // found once the game data is ready
                    return false;
                }
                _state = 0;
                var asm = plInfo.Instance.GetType().Assembly;
                var seasons = asm.GetType("Seasons.Seasons");
                _se = asm.GetType("Seasons.SE_Season");
                _stateF = seasons != null ? AccessTools.Field(seasons, "seasonState") : null;
                var stateT = _stateF != null ? _stateF.FieldType : null; // the state's type, looked up off its field
                _season = stateT != null ? AccessTools.Method(stateT, "GetCurrentSeason") : null;
                _toEnd = stateT != null ? AccessTools.Method(stateT, "GetTimeToCurrentSeasonEnd") : null;
                _dayLen = stateT != null ? AccessTools.Method(stateT, "GetDayLengthInSeconds") : null;
                _name = seasons != null ? AccessTools.Method(seasons, "GetSeasonName") : null;
                _icon = seasons != null ? AccessTools.Method(seasons, "GetSeasonIcon") : null;
                // The icon is optional; the season shows without it.
                if (_se == null || _stateF == null || _season == null || _toEnd == null || _dayLen == null || _name == null)
                {
                    Plugin.Log.LogWarning("Seasons: its season state was not found, the season is not shown in the time card.");
                    return false;
                }
                _state = 1;
                Plugin.Log.LogInfo("Seasons found: the current season and the days left show in " +
                    ((Plugin.SeasonPlace?.Value ?? Plugin.SeasonSpot.Card) == Plugin.SeasonSpot.Card
                        ? "the time card" : "the status effects") + " ([Mods] SeasonPlace).");
                return true;
            }
        }

        // The season SE itself stays hidden with the rest of the base statuses, its days left show on the card.
        public static bool IsSeason(StatusEffect se) { return On && se.GetType() == _se; }

        // The days left in the current season rounded down, or below a day left - the clock.
        public static string Left { get { Read(); return _left; } }

        // The player's current season: name, icon and the days left at the end; false while Seasons is
        // not on - the card falls back to the game's own time. Sampled twice a second.
        public static bool Sample(out Sprite icon, out string name, out string left)
        {
            Read();
            icon = _sprite; name = _title; left = _left;
            return _ok;
        }

        static void Read()
        {
            // Throttle: the reflection calls run at most every half second of real time.
            if (Time.unscaledTime < _at) return;
            _at = Time.unscaledTime + 0.5f;
            // Cleared before reading, so a failed or skipped read reports no season rather than
            // the last one.
            _ok = false;
            if (!On) return;
            try
            {
                var state = _stateF.GetValue(null);
                // The state can be null before a world is loaded; this returns without switching
                // the add-on off.
                if (state == null) return;
                var season = _season.Invoke(state, null);
                double end = Convert.ToDouble(_toEnd.Invoke(state, null)),
                       day = Math.Max(1.0, Convert.ToDouble(_dayLen.Invoke(state, null)));
                // Example: 5000 s to the end with 1800 s days gives 2 days; below 1800 s it falls
                // to the clock.
                int days = (int)Math.Floor(end / day);
                _title = Localization.instance.Localize((string)_name.Invoke(null, new[] { season }));
                _sprite = _icon != null ? _icon.Invoke(null, new[] { season }) as Sprite : null;
                _left = days >= 1 ? string.Format(Loc.SeasonDays, days) : Clock(end);
                _ok = !string.IsNullOrEmpty(_title);
            }
            catch (Exception ex)
            {
                // A throw switches the add-on off for the rest of the session, so a broken hook
                // logs once.
                _state = 0;
                Plugin.Log.LogWarning("Seasons: reading the season failed, the season is not shown in the time card: " + ex.Message);
            }
        }

        // Seconds as a clock, hours kept until the last of them.
        static string Clock(double secs)
        {
            // Negative time left is shown as 0:00.
            TimeSpan ts = TimeSpan.FromSeconds(Math.Max(0.0, secs));
            // Example: 5400 s gives "1:30" (hours:minutes), 300 s gives "5:00" (minutes:seconds).
            return ts.Hours > 0 ? ts.Hours + ":" + ts.Minutes.ToString("00") : ts.Minutes + ":" + ts.Seconds.ToString("00");
        }
    }
}
