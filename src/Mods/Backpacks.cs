/*
 * Detects a separate backpack plugin through BepInEx's plugin table and reaches its API only by
 * reflection. The rest of the mod can then ask whether an item is a backpack, read the equipped
 * backpack's inventory, read any backpack item's contents, and recognise backpack proxy
 * containers. Probe must run first, and until it sets On every query returns false or null.
 * Answers are memoised: backpack checks per shared item data, container checks per instance id,
 * and the equipped inventory per frame. Bypass drives the plugin's private move flag through a
 * counter so nested callers can share it.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using BepInEx;
using BepInEx.Bootstrap;
using UnityEngine;

namespace LanlaNia.Mods
{
    // AdventureBackpacks is reflection-only — TalmeVik never links it.
    public static class Backpacks
    {
        /// <summary>
        /// Set only at the end of a Probe that found the required API. It gates every query below.
        /// </summary>
        public static bool On;
        private static Func<ItemDrop.ItemData, bool> _isBackpack;
        private static Func<Player, Inventory> _inventory;
        private static MethodInfo _data, _getOrCreate, _getInventory;
        private static FieldInfo _moving;
        /// <summary>
        /// Nesting depth of Bypass(true) calls. The plugin's flag stays set while this is above
        /// zero.
        /// </summary>
        private static int _bypass;

        // The equipped backpack's inventory is memoised for one frame.
        private static Inventory _invCache;
        private static int _invFrame = -1;

        /// <summary>
        /// Keyed by shared item data, so every item of one kind shares one answer. This cache is
        /// never cleared.
        /// </summary>
        private static readonly Dictionary<ItemDrop.ItemData.SharedData, bool> Cache = new Dictionary<ItemDrop.ItemData.SharedData, bool>(16);
        /// <summary>
        /// Keyed by Unity instance id and emptied wholesale once it holds more than 256 entries,
        /// which bounds its growth.
        /// </summary>
        private static readonly Dictionary<int, bool> ContCache = new Dictionary<int, bool>(64);

        public static bool Slot
        {
            // The backpack slot exists only when the plugin was detected and the SlotBackpack
            // setting is enabled.
            get { return On && Plugin.SlotBackpack.Value; }
        }

        internal static void Probe()
        {
            PluginInfo info;

            // A missing plugin, or one with no live instance, leaves On false, so every backpack
            // feature stays off.
            if (!Chainloader.PluginInfos.TryGetValue("someauthor.mods.adventurebackpacks", out info) || (info.Instance == null))
            {
                return;
            }

            Type api = info.Instance.GetType().Assembly.GetType("AdventureBackpacks.API.ABAPI");
            MethodInfo one = (api == null)
                ? null
                    : api.GetMethod("IsBackpack", BindingFlags.Public | BindingFlags.Static, null, new Type[] { typeof(ItemDrop.ItemData) }, null);

            if (one == null)
            {
                Plugin.Log.LogWarning("AdventureBackpacks found but its API is missing; no backpack slot.");
                return;
            }

            // IsBackpack is the one required entry point. Each lookup after it is optional, and an
            // absent member leaves its field null, which disables only the feature that needs it.
            _isBackpack = (Func<ItemDrop.ItemData, bool>)Delegate.CreateDelegate(typeof(Func<ItemDrop.ItemData, bool>), one);

            MethodInfo equipped = api.GetMethod("GetEquippedBackpackInventory", BindingFlags.Public | BindingFlags.Static, null, new Type[] { typeof(Player) }, null);

            if (equipped != null)
            {
                _inventory = (Func<Player, Inventory>)Delegate.CreateDelegate(typeof(Func<Player, Inventory>), equipped);
            }

            Assembly asm = api.Assembly;
            Type comp = asm.GetType("AdventureBackpacks.Components.BackpackComponent");

            // The class exposing a static Data(ItemData) is found by scanning, because C# static
            // classes appear in reflection as both abstract and sealed. The first match wins.
            foreach (Type t in asm.GetTypes())
            {
                if (!t.IsAbstract || !t.IsSealed)
                {
                    continue;
                }

                MethodInfo m = t.GetMethod("Data", BindingFlags.Public | BindingFlags.Static, null, new Type[] { typeof(ItemDrop.ItemData) }, null);

                if (m != null)
                {
                    _data = m;
                    break;
                }
            }

            if (comp != null && _data != null)
            {
                // GetOrCreate is generic, so it is matched by name and a single parameter on
                // Data's return type, then closed over the component type.
                foreach (MethodInfo m in _data.ReturnType.GetMethods(BindingFlags.Public | BindingFlags.Instance))
                {
                    if (m.Name == "GetOrCreate" && m.IsGenericMethodDefinition && (m.GetParameters().Length == 1))
                    {
                        _getOrCreate = m.MakeGenericMethod(comp);
                        break;
                    }
                }

                _getInventory = comp.GetMethod("GetInventory", BindingFlags.Public | BindingFlags.Instance, null, Type.EmptyTypes, null);
            }

            Type patches = asm.GetType("AdventureBackpacks.Patches.InventoryPatches");
            _moving = (patches == null) ? null : patches.GetField("_movingItemBetweenContainers", BindingFlags.NonPublic | BindingFlags.Static);

            // Bypass writes a bool into this field, so a field of any other type is dropped.
            if ((_moving != null) && (_moving.FieldType != typeof(bool)))
            {
                _moving = null;
            }

            On = true;
            Plugin.Log.LogInfo("AdventureBackpacks detected: backpack slot enabled.");
            Epi.ShoulderCheck();
        }

        public static void Bypass(bool on)
        {
            if (_moving == null)
            {
                return;
            }

            // For example, two Bypass(true) calls then one Bypass(false) leave the count at 1, so
            // the flag stays true until the last matching false.
            _bypass += on ? 1 : -1;

            if (_bypass < 0)
            {
                // Surplus false calls clamp at zero. A later single true therefore still sets the
                // flag.
                _bypass = 0;
            }

            try
            {
                _moving.SetValue(null, _bypass > 0);
            }
            catch
            {
                // A failed write nulls the field, so from then on Bypass does nothing.
                _moving = null;
            }
        }

        public static Inventory Inventory(Player player)
        {
            if (!On || !player || (_inventory == null))
            {
                return null;
            }

            // Calls within the same frame reuse the first result, even a null, so the reflected
            // call runs at most once per frame.
            if (_invFrame == Time.frameCount)
            {
                return _invCache;
            }

            // The frame is stamped before the call, so a call that throws is also cached as null
            // for the rest of this frame.
            _invFrame = Time.frameCount;

            try
            {
                _invCache = _inventory(player);
            }
            catch
            {
                _invCache = null;
            }

            return _invCache;
        }

        public static Inventory Contents(ItemDrop.ItemData item)
        {
            // Needs both reflected members from Probe and an item confirmed as a backpack.
            // Anything else yields null.
            if (_getOrCreate == null || _getInventory == null || !IsBackpack(item))
            {
                return null;
            }

            try
            {
                object container = _data.Invoke(null, new object[] { item });
                // The chain calls Data on the item, GetOrCreate on that result with an empty
                // string, and GetInventory on the component. A null at any step, or any exception,
                // returns null.
                object side = (container == null) ? null : _getOrCreate.Invoke(container, new object[] { "" });

                return (side == null) ? null : _getInventory.Invoke(side, null) as Inventory;
            }
            catch
            {
                return null;
            }
        }

        public static bool IsBackpack(ItemDrop.ItemData item)
        {
            // Only shoulder items reach the reflected check. Other item types return false without
            // touching the cache.
            if (!On || item == null || item.m_shared == null || (item.m_shared.m_itemType != ItemDrop.ItemData.ItemType.Shoulder))
            {
                return false;
            }

            bool isPack;

            if (Cache.TryGetValue(item.m_shared, out isPack))
            {
                return isPack;
            }

            try
            {
                isPack = _isBackpack(item);
            }
            catch
            {
                // An exception counts as not a backpack and is cached like any other answer, so
                // that item kind is never retried.
                isPack = false;
            }

            Cache[item.m_shared] = isPack;
            return isPack;
        }

        public static bool IsContainer(Container c)
        {
            if (!On || !c)
            {
                return false;
            }

            int id = c.GetInstanceID();
            bool v;

            if (ContCache.TryGetValue(id, out v))
            {
                return v;
            }

            if (ContCache.Count > 256)
            {
                ContCache.Clear();
            }

            // Proxy containers are recognised purely by game object name, and the answer is stored
            // against the instance id.
            return ContCache[id] = c.gameObject.name == "AB_BackpackProxy";
        }
    }
}
