using System;
using System.Collections.Generic;
using System.Reflection;
using BepInEx.Bootstrap;
using HarmonyLib;
using UnityEngine;

namespace LanlaNia.Mods
{
    /// <summary>
    /// Whether Jewelcrafting is installed and whether its two slots are on.
    /// </summary>
    public static class Jewels
    {
        public const string Guid = "org.bepinex.plugins.jewelcrafting";

        private const string RingPrefix = "$jc_ring_";
        private const string NeckPrefix = "$jc_necklace_";

        private static int _state = -1;
        private static BepInEx.Configuration.ConfigEntryBase _ring, _neck;

        /// <summary>Jewelcrafting is loaded, whatever this mod does with its slots.</summary>
        public static bool On
        {
            get
            {
                if (_state >= 0) return _state == 1;
                // Before the object database exists the plugin list may still be filling, so a
                // miss is retried.
                if (!Chainloader.PluginInfos.ContainsKey(Guid))
                {
                    // Once the object database exists the absence is remembered.
                    if (ObjectDB.instance) _state = 0;
                    return false;
                }
                // _state is 0 while the slots are read, so a throw below leaves the mod counted as
                // absent.
                _state = 0;
                Type main = LanlaNia.Core.TypeLookup.Find("Jewelcrafting.Jewelcrafting");
                _ring = main != null ? AccessTools.Field(main, "ringSlot")?.GetValue(null) as BepInEx.Configuration.ConfigEntryBase : null;
                _neck = main != null ? AccessTools.Field(main, "necklaceSlot")?.GetValue(null) as BepInEx.Configuration.ConfigEntryBase : null;
                _state = 1;
                Plugin.Log.LogInfo("Jewelcrafting found: neck and finger slots on the equipment doll.");
                return true;
            }
        }

        private static bool Enabled(BepInEx.Configuration.ConfigEntryBase e)
        {
            // A missing setting counts as on; otherwise only the value 1 counts.
            return e == null || Convert.ToInt32(e.BoxedValue) == 1;
        }

        /// <summary>Jewelcrafting's neck slot is on and this mod shows it.</summary>
        public static bool NeckOn => On && Enabled(_neck) && Plugin.SlotNeck.Value;

        /// <summary>Jewelcrafting's ring slot is on and this mod shows it.</summary>
        public static bool FingerOn => On && Enabled(_ring) && Plugin.SlotFinger.Value;

        // An item's colour is read again at most every half second.
        private sealed class Tint
        {
            public bool Has;
            public Color Color;
            public float Until;
        }

        private static readonly Dictionary<ItemDrop.ItemData, Tint> Tints = new Dictionary<ItemDrop.ItemData, Tint>(64);

        /// <summary>
        /// The colour Jewelcrafting gives a socketable item, if it gives one.
        /// </summary>
        public static bool ItemColor(ItemDrop.ItemData item, out Color color)
        {
            color = Color.white;
            if (item == null || !Probe()) return false;
            if (!Tints.TryGetValue(item, out Tint entry))
            {
                // Over 512 items the whole cache is dropped rather than pruned, so all colours are
                // read again.
                if (Tints.Count > 512) Tints.Clear();
                Tints[item] = entry = new Tint();
            }
            if (Time.unscaledTime >= entry.Until)
            {
                // The next read is set before the call, so a throwing call is also retried only
                // after half a second.
                entry.Until = Time.unscaledTime + 0.5f;
                entry.Has = false;
                try
                {
                    object o = _socketColor.Invoke(null, new object[] { item });
                    // Anything but a Color leaves Has false and the colour white.
                    if (o is Color c) { entry.Has = true; entry.Color = c; }
                }
                catch (Exception)
                {
                }
            }
            color = entry.Color;
            return entry.Has;
        }

        private static MethodInfo _socketColor;
        private static bool _probed;

        private static bool Probe()
        {
            // Unlike On, a failed lookup is remembered only once Jewelcrafting is loaded.
            if (_probed) return _socketColor != null;
            if (!On) return false;
            _probed = true;
            Type api = LanlaNia.Core.TypeLookup.Find("Jewelcrafting.API");
            _socketColor = api != null
                ? AccessTools.Method(api, "GetSocketableItemColor", new Type[] { typeof(ItemDrop.ItemData) })
                : null;
            return _socketColor != null;
        }

        public static bool IsNeck(ItemDrop.ItemData item)
        {
            // Matched by the item name's prefix, ordinal and case sensitive; the slot must be on
            // as well.
            return item?.m_shared != null && item.m_shared.m_name.StartsWith(NeckPrefix, StringComparison.Ordinal) && NeckOn;
        }

        /// <summary>
        /// A number that changes when either slot's enabled states change,
        /// for caches keyed per equipment list.
        /// </summary>
        public static int Key => On ? (NeckOn ? 1 : 0) | (FingerOn ? 2 : 0) : 0;

        public static bool NeckItem(ItemDrop.ItemData item)
        {
            // Matches by name only, whether or not the slot is on.
            return item?.m_shared != null && item.m_shared.m_name.StartsWith(NeckPrefix, StringComparison.Ordinal);
        }

        public static bool FingerItem(ItemDrop.ItemData item)
        {
            return item?.m_shared != null && item.m_shared.m_name.StartsWith(RingPrefix, StringComparison.Ordinal);
        }

        public static bool IsFinger(ItemDrop.ItemData item)
        {
            return item?.m_shared != null && item.m_shared.m_name.StartsWith(RingPrefix, StringComparison.Ordinal) && FingerOn;
        }
    }
}
