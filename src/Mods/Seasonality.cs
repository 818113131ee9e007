using System;
using System.Reflection;
using BepInEx;
using BepInEx.Bootstrap;
using HarmonyLib;
using LanlaNia.Core;
using UnityEngine;

namespace LanlaNia.Mods
{
    // Seasonality: the time card shows the season and the time left.
    public static class Seasonality
    {
        public const string Guid = "RustyMods.Seasonality";
        static Type _se;
        static MethodInfo _name, _icon, _time;
        /// <summary>
        /// -1 not probed yet, 0 off for good, 1 hooks found.
        /// </summary>
        static int _state = -1;
        static string _left, _title;
        static Sprite _sprite;
        static float _at = -1f;
        static bool _ok;

        public static bool On
        {
            get
            {
                // Once decided, the answer is never probed again in this session.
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
                var seasons = asm.GetType("Seasonality.SeasonSE");
                _se = asm.GetType("Seasonality.SeasonSE+SE_Season");
                _name = _se != null ? AccessTools.Method(_se, "GetSeasonName") : null;
                _icon = seasons != null ? AccessTools.Method(seasons, "GetIcon") : null;
                _time = seasons != null ? AccessTools.Method(seasons, "GetSeasonTime") : null;
                // The icon is optional; the season shows without it.
                if (_se == null || _name == null || _time == null)
                {
                    Plugin.Log.LogWarning("Seasonality: its season status was not found, the season is not shown in the time card.");
                    return false;
                }
                _state = 1;
                Plugin.Log.LogInfo("Seasonality found: the current season and the time left show in " +
                    ((Plugin.SeasonPlace?.Value ?? Plugin.SeasonSpot.Card) == Plugin.SeasonSpot.Card
                        ? "the time card" : "the status effects") + " ([Mods] SeasonPlace).");
                return true;
            }
        }

        // The season SE itself, shown as the game's own icon - out of the base status list.
        public static bool IsSeason(StatusEffect se) { return On && se.GetType() == _se; }

        // The player's current season: name, icon and the time left to its end; false while Seasonality is
        // not on, so the card may show the game's own time instead. Sampled twice a second.
        public static bool Sample(out Sprite icon, out string name, out string left)
        {
            Read();
            icon = _sprite; name = _title; left = _left;
            return _ok;
        }

        static void Read()
        {
            // Throttle: the reflection calls run at most every half second of real time, so paused
            // or slowed game time does not stop it.
            if (Time.unscaledTime < _at) return;
            _at = Time.unscaledTime + 0.5f;
            // Cleared before reading, so a failed or skipped read reports no season rather than
            // the last one.
            _ok = false;
            if (!On || !EnvMan.instance) return;
            try
            {
                _title = (string)_name.Invoke(null, null);
                _sprite = _icon != null ? _icon.Invoke(null, null) as Sprite : null;
                _left = (string)_time.Invoke(null, null);
                _ok = !string.IsNullOrEmpty(_title);
            }
            catch (Exception ex)
            {
                // A throw switches the add-on off for the rest of the session, so a broken hook
                // logs once instead of every half second.
                _state = 0;
                Plugin.Log.LogWarning("Seasonality: reading the season failed, the season is not shown in the time card: " + ex.Message);
            }
        }
    }
}
