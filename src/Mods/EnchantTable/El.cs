using System;
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using UnityEngine;
using LanlaNia.Core;

namespace LanlaNia.Mods.EnchantTable
{
    /// <summary>
    /// Reflection over EpicLoot_UnityLib's enchanting table classes, looked up
    /// by name. Field lookups are cached per type; method calls by name are
    /// not, as they only run on clicks.
    /// </summary>
    internal static class El
    {
        /// <summary>
        /// A sentinel no real level takes, told apart from a zero level.
        /// </summary>
        public const int NoLevel = -99;

        public static readonly Type Element  = TypeLookup.Find("EpicLoot_UnityLib.MultiSelectItemListElement");
        public static readonly Type List     = TypeLookup.Find("EpicLoot_UnityLib.MultiSelectItemList");
        public static readonly Type Panel    = TypeLookup.Find("EpicLoot_UnityLib.EnchantingTableUIPanelBase");
        public static readonly Type Status   = TypeLookup.Find("EpicLoot_UnityLib.FeatureStatus");
        public static readonly Type Table    = TypeLookup.Find("EpicLoot_UnityLib.EnchantingTableUI");
        public static readonly Type Bonus    = TypeLookup.Find("EpicLoot_UnityLib.EnchantBonus");

        static readonly Dictionary<Type, Dictionary<string, FieldInfo>> Fields =
            new Dictionary<Type, Dictionary<string, FieldInfo>>(16);

        /// <summary>
        /// The maximum level of a status's feature, from the stock's own
        /// EnchantingTableUpgrades.GetFeatureMaxLevel. Zero on no live status.
        /// </summary>
        public static int FeatureMax(object status)
        {
            // Returns 0 here before the lookup, so a null status never triggers the probe.
            object f = Raw(status, "Feature");
            if (f == null) return 0;
            if (!_maxProbed)
            {
                // The probe runs once; if the method is not found every later call returns 0
                // without retrying.
                _maxProbed = true;
                var res = AccessTools.Method(
                    TypeLookup.Find("EpicLoot_UnityLib.EnchantingTableUpgrades"),
                    "GetFeatureMaxLevel");
                _max = res;
            }
            // The invoked method is static, hence the null target.
            return _max != null ? (int)_max.Invoke(null, new[] { f }) : 0;
        }
        static MethodInfo _max;
        static bool _maxProbed;

        public static FieldInfo Field(Type t, string name)
        {
            if (t == null) return null;
            Dictionary<string, FieldInfo> byName;
            if (!Fields.TryGetValue(t, out byName))
                Fields[t] = byName = new Dictionary<string, FieldInfo>(16);

            FieldInfo fi;
            if (!byName.TryGetValue(name, out fi))
                byName[name] = fi = Quiet(t, name);
            return fi;
        }

        public static FieldInfo Quiet(Type t, string name)
        {
            // DeclaredOnly with a walk up BaseType reaches private fields of base classes, which a
            // plain lookup on the derived type would not return.
            for (Type c = t; c != null; c = c.BaseType)
            {
                var fi = c.GetField(name, BindingFlags.Instance | BindingFlags.NonPublic
                                        | BindingFlags.Public | BindingFlags.Static
                                        | BindingFlags.DeclaredOnly);
                if (fi != null) return fi;
            }
            return null;
        }

        public static T Get<T>(object o, string name) where T : class
        {
            if (o == null) return null;
            return Field(o.GetType(), name)?.GetValue(o) as T;
        }

        public static object Raw(object o, string name)
        {
            if (o == null) return null;
            return Field(o.GetType(), name)?.GetValue(o);
        }

        public static bool Flag(object o, string name)
        {
            object v = Raw(o, name);
            // Anything that is not a boxed bool, including a missing field, reads as false.
            return v is bool b && b;
        }

        public static void Set(object o, string name, object value)
        {
            if (o == null) return;
            Field(o.GetType(), name)?.SetValue(o, value);
        }

        public static float Num(object o, string name)
        {
            object v = Raw(o, name);
            // Only an exact float is read; a double or int field reads as 0.
            return v is float f ? f : 0f;
        }

        /// <summary>
        /// The live table's level for a status's feature, from the source
        /// table's GetFeatureLevel. NoLevel when there is no live table or no
        /// status, so a caller holds its last value.
        /// </summary>
        public static int FeatureLevel(object status)
        {
            object f = Raw(status, "Feature");
            if (f == null) return NoLevel;
            if (!_levelProbed)
            {
                _levelProbed = true;
                _inst = AccessTools.Property(Table, "instance");
                _src  = AccessTools.Property(Table, "SourceTable");
                var st = _src?.PropertyType;
                _level = st != null ? AccessTools.Method(st, "GetFeatureLevel") : null;
            }
            if (_inst == null || _src == null || _level == null) return NoLevel;
            object t = _inst.GetValue(null, null);
            object s = t != null ? _src.GetValue(t, null) : null;
            // A destroyed Unity object is not null to the runtime but compares false, so both
            // cases give NoLevel.
            if (s == null || (s is UnityEngine.Object uo && !uo)) return NoLevel;
            // The cast assumes the method returns an int.
            return (int)_level.Invoke(s, new object[] { f });
        }
        static PropertyInfo _inst, _src;
        static MethodInfo _level;
        static bool _levelProbed;

        /// <summary>
        /// Runs the action and plays our own click, unless the table's own
        /// Audio source was already playing or started playing because of it.
        /// </summary>
        public static void Clicked(Action act)
        {
            AudioSource audio = null;
            if (!_audioProbed)
            {
                _audioProbed = true;
                _audio = AccessTools.Field(Table, "Audio");
            }
            // _inst is set only by FeatureLevel's probe or by the branch below, so the first click
            // before either finds no audio and always plays our click.
            if (_audio != null && _inst != null)
            {
                object t = _inst.GetValue(null, null);
                audio = t != null ? _audio.GetValue(t) as AudioSource : null;
            }
            else if (_audio != null)
                _inst = AccessTools.Property(Table, "instance");
            // Checked before the action so a sound already playing is not taken as the action's
            // own.
            bool played = audio && audio.isPlaying;
            act();
            // Our click plays only when the table's source was silent both before and after the
            // action.
            if (!played && (!audio || !audio.isPlaying)) Click.Play();
        }
        static FieldInfo _audio;
        static bool _audioProbed;

        /// <summary>The item behind a list element, through its _item's
        /// GetItem().</summary>
        public static ItemDrop.ItemData ItemOf(object el)
        {
            if (el == null) return null;
            object item = Raw(el, "_item");
            if (item == null) return null;
            // Public instance methods only; a missing GetItem gives null.
            var m = item.GetType().GetMethod("GetItem");
            return m?.Invoke(item, null) as ItemDrop.ItemData;
        }

        /// <summary>
        /// Invoke by name with loose args. Not cached: these are UI verbs
        /// and run on clicks, never per frame.
        /// </summary>
        public static object Call(object o, string method, params object[] args)
        {
            if (o == null) return null;
            // An overload with this name but other parameters makes Invoke throw.
            return AccessTools.Method(o.GetType(), method)?.Invoke(o, args);
        }
    }
}
