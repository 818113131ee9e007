/*
 * Reads another mod's settings and activation check through reflection and exposes the boss powers
 * it has selected for a player: their status effects, keys, whether each can be activated, and the
 * shared cooldown. Probe must run first. It resets the cache, finds the mod's types, captures two
 * config fields and a delegate, sets On, and unpatches a bridge plugin if one is loaded. Count
 * then parses the player's power string into fixed arrays. Effect, CanActivate and Key index those
 * arrays, so callers keep i below the last Count result.
 */
using BepInEx;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using HarmonyLib;
using System;
using System.Reflection;
using UnityEngine;

namespace LanlaNia.Mods
{
    // The Passive Powers mod: bosses grant a power - a status effect plus
    // an optional active use. Its keys, cooldown and activation check are read from the mod.
    public static class PassivePowers
    {
        public const string Guid = "org.bepinex.plugins.passivepowers";
        public const string Bridge = "exampleuser.valheim.passivepowers.lanlania";
        public const int Max = 7;
        public static bool On;

        private static BepInEx.Configuration.ConfigEntry<BepInEx.Configuration.KeyboardShortcut>[] _keys;
        private static BepInEx.Configuration.ConfigEntry<int> _cooldown;
        private static Func<string, bool> _activeOn;
        /// <summary>
        /// Reads the player's private m_guardianPower field directly; Count treats its text as a
        /// comma-separated list of status effect names.
        /// </summary>
        private static readonly AccessTools.FieldRef<Player, string> Power =
            AccessTools.FieldRefAccess<Player, string>("m_guardianPower");
        private static readonly char[] Comma = new[] { ',' };

        public static void Probe(Harmony h)
        {
            // The reset comes before any early return, so a failed probe leaves On false, and the
            // next Count call reparses because _last no longer matches.
            On = false;
            _last = null;
            _count = 0;
            PluginInfo info;
            if (!Chainloader.PluginInfos.TryGetValue(Guid, out info) || info.Instance == null) return;
            Assembly a = info.Instance.GetType().Assembly;
            Type pp = a.GetType("PassivePowers.PassivePowers");
            Type utils = a.GetType("PassivePowers.Utils");
            if (pp == null || utils == null)
            {
                Plugin.Log.LogWarning("Passive Powers: its types were not found, its powers are not shown in the mod's style.");
                return;
            }
            try
            {
                // A missing field or one of another type yields null here, and CooldownMax and Key
                // then fall back to zero and KeyboardShortcut.Empty.
                _keys = AccessTools.Field(pp, "bossPowerKeys")?.GetValue(null) as BepInEx.Configuration.ConfigEntry<BepInEx.Configuration.KeyboardShortcut>[];
                _cooldown = AccessTools.Field(pp, "activeBossPowerCooldown")?.GetValue(null) as BepInEx.Configuration.ConfigEntry<int>;
                MethodInfo act = AccessTools.Method(utils, "ActivePowerEnabled", new Type[] { typeof(string) });
                // The catch only logs, so On still becomes true with whatever values were read
                // before the exception.
                _activeOn = act != null ? (Func<string, bool>)Delegate.CreateDelegate(typeof(Func<string, bool>), act) : null;
            }
            catch (Exception ex) { Plugin.Log.LogWarning("Passive Powers: " + ex.Message); }
            On = true;
            // The bridge would draw the powers a second time.
            if (Chainloader.PluginInfos.ContainsKey(Bridge))
            {
                // UnpatchAll with the bridge's id removes only the patches registered under that
                // id.
                new Harmony(Bridge).UnpatchAll(Bridge);
                Plugin.Log.LogInfo("Passive Powers: the PassivePowers TalmeVik UI bridge is switched off, the mod draws the powers itself.");
            }
            Plugin.Log.LogInfo("Passive Powers found: every selected boss power is shown in the Guardian power element with its key and the shared cooldown.");
        }

        // The selected powers, in the mod's order. Cached, the mod may change it.
        private static string _last;
        private static int _count;
        private static readonly string[] Names = new string[Max];
        private static readonly StatusEffect[] Effects = new StatusEffect[Max];
        private static readonly bool[] Active = new bool[Max];
        private static float _checkAt;

        public static int Count(Player player)
        {
            string raw = player ? Power(player) : null;
            // This is a reference comparison, so the same string instance skips parsing on every
            // call. Any newly assigned string reparses, even with equal text, and resetting
            // _checkAt forces an immediate activation recheck.
            if (!ReferenceEquals(raw, _last))
            {
                _last = raw;
                _count = 0;
                _checkAt = 0f;
                if (!string.IsNullOrEmpty(raw))
                    foreach (string name in raw.Split(Comma, StringSplitOptions.RemoveEmptyEntries))
                    {
                        // Names past Max are dropped. Unknown names are skipped without taking a
                        // slot: with "A,X,B" where X has no effect, Count returns 2 and index 1
                        // holds B.
                        if (_count >= Max) break;
                        StatusEffect se = ObjectDB.instance
                            ? ObjectDB.instance.GetStatusEffect(name.Trim().GetStableHashCode()) : null;
                        if (se == null) continue;
                        Names[_count] = name.Trim();
                        Effects[_count] = se;
                        _count++;
                    }
            }
            // Unscaled time keeps the once-per-second recheck running when the game's time scale
            // changes.
            float now = Time.unscaledTime;
            if (now >= _checkAt)
            {
                _checkAt = now + 1f;
                for (int i = 0; i < _count; i++)
                    try { Active[i] = _activeOn != null && _activeOn(Names[i]); }
                    catch { Active[i] = false; }
            }
            return _count;
        }

        public static StatusEffect Effect(int i) { return Effects[i]; }
        public static bool CanActivate(int i) { return Active[i]; }

        // The shared cooldown the mod adds to the effect's own duration.
        public static float CooldownMax { get { return _cooldown == null ? 0f : _cooldown.Value; } }

        /// <summary>
        /// An index past the array, or a null entry, gives an empty shortcut rather than throwing.
        /// </summary>
        public static KeyboardShortcut Key(int i)
        {
            return _keys == null || i >= _keys.Length || _keys[i] == null
                ? KeyboardShortcut.Empty : _keys[i].Value;
        }
    }
}
