/*
 * Finds AzuCraftyBoxes and reads its API by reflection in Probe. Count then returns how many of an
 * item, by shared name, lie in nearby chests the plugin is allowed to pull from. Chest totals are
 * rebuilt at most every 0.5 s unless the player has moved at least 1 m. Pull permissions are
 * cached per chest prefab and item, and that cache is emptied every 10 s. A failed count returns 0
 * and backs off for a period that grows with each failure.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using BepInEx;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;

namespace LanlaNia.Mods
{
    // AzuCraftyBoxes pulls crafting materials from nearby chests: the crafting and
    // building panels count what it can pull. Its API is read by reflection.
    public static class CraftyBoxes
    {
        public const string Guid = "Azumatt.AzuCraftyBoxes";
        private const float Every = 0.5f;

        private static readonly Dictionary<string, int> Totals = new Dictionary<string, int>(64);
        private static readonly Dictionary<string, bool> Pull = new Dictionary<string, bool>(64);
        private static readonly object[] NearArgs = new object[2];
        private static readonly object[] PullArgs = new object[2];
        private static bool _found;
        private static float _at = -1f, _pullAt;
        private static int _fails;
        private static float _quietUntil;
        private static Vector3 _pos;
        private static ConfigEntryBase _enabled;
        private static ConfigEntry<float> _range;
        private static MethodInfo _near, _canPull, _prefab, _inventory;

        public static bool On
        {
            // A missing ModEnabled entry counts as enabled; a present one must read "On" as text.
            get { return _found && Plugin.Active && (_enabled == null || _enabled.BoxedValue.ToString() == "On"); }
        }

        public static void Probe()
        {
            // Cleared first, so a probe that fails turns the counting off.
            _found = false;
            if (!Chainloader.PluginInfos.TryGetValue(Guid, out PluginInfo info) || info.Instance == null) return;
            Assembly asm = info.Instance.GetType().Assembly;
            Type api = asm.GetType("AzuCraftyBoxes.API");
            Type mod = info.Instance.GetType();
            Type ct = asm.GetType("AzuCraftyBoxes.IContainers.IContainer");
            try
            {
                MethodInfo near = api != null ? AccessTools.Method(api, "GetNearbyContainers") : null;
                // The API method is generic, so it is closed over Player before use.
                _near = near != null ? near.MakeGenericMethod(typeof(Player)) : null;
                _canPull = api != null ? AccessTools.Method(api, "CanItemBePulled", new[] { typeof(string), typeof(string) }) : null;
                _prefab = ct != null ? AccessTools.Method(ct, "GetPrefabName") : null;
                _inventory = ct != null ? AccessTools.Method(ct, "GetInventory") : null;
                _enabled = AccessTools.Field(mod, "ModEnabled")?.GetValue(null) as ConfigEntryBase;
                _range = AccessTools.Field(mod, "mRange")?.GetValue(null) as ConfigEntry<float>;
            }
            catch (Exception e) { Plugin.Log.LogWarning("AzuCraftyBoxes: " + e.Message); }
            // All of these are required; only the ModEnabled entry may be missing.
            if (_near == null || _canPull == null || _prefab == null || _inventory == null || _range == null)
            {
                Plugin.Log.LogWarning("AzuCraftyBoxes: its API was not found, the crafting panel counts the inventory only.");
                return;
            }
            _found = true;
            Plugin.Log.LogInfo("AzuCraftyBoxes found: it takes materials from chests, the crafting and building panels count what it can pull and the mod's own chest crafting stays off.");
        }

        public static int Count(Player p, string name)
        {
            // Returns 0 during the failure backoff as well as when off.
            if (!On || p == null || Time.unscaledTime < _quietUntil) return 0;
            Refresh(p);
            // Totals are keyed by the item's shared name, so the same item found in different
            // chests adds up.
            return Totals.TryGetValue(name, out int n) ? n : 0;
        }

        private static void Refresh(Player p)
        {
            float now = Time.unscaledTime;
            Vector3 at = p.transform.position;
            // Example: a refresh at t=10 sets _at to 10.5; a call at 10.3 after moving 0.5 m (0.25
            // squared) reuses the totals, while moving 1.2 m rebuilds them.
            if (now < _at && (at - _pos).sqrMagnitude < 1f) return;
            _at = now + Every;
            _pos = at;

            if (now >= _pullAt) { _pullAt = now + 10f; Pull.Clear(); }

            // Emptied before the API call, so a null chest list counts nothing.
            Totals.Clear();
            try
            {
                NearArgs[0] = p;
                NearArgs[1] = _range.Value;
                var chests = _near.Invoke(null, NearArgs) as System.Collections.IList;
                if (chests == null) return;
                for (int c = 0; c < chests.Count; c++)
                {
                    object chest = chests[c];
                    if (chest == null) continue;
                    var chest_inventory = _inventory.Invoke(chest, null) as Inventory;
                    if (chest_inventory == null) continue;
                    // A chest with no prefab name is checked under the empty name.
                    string box = _prefab.Invoke(chest, null) as string ?? "";
                    var items = chest_inventory.GetAllItems();
                    for (int i = 0; i < items.Count; i++)
                    {
                        ItemDrop.ItemData it = items[i];
                        string prefab = it.m_dropPrefab ? it.m_dropPrefab.name : null;
                        // Items without a drop prefab cannot be checked for pulling, so they are
                        // not counted.
                        if (prefab == null || !CanPull(box, prefab)) continue;
                        int small;
                        Totals.TryGetValue(it.m_shared.m_name, out small);
                        Totals[it.m_shared.m_name] = small + it.m_stack;
                    }
                }
            }
            catch (Exception e)
            {
                Totals.Clear();
                _fails++;
                // The wait is 2 s after the first failure, 4 s after the second, and reaches the
                // 60 s cap at the 30th; only the first three failures are logged.
                _quietUntil = now + Mathf.Min(60f, 2f * _fails);
                if (_fails <= 3)
                    Plugin.Log.LogWarning("AzuCraftyBoxes: counting chests failed (" + e.Message + "), the panel shows the inventory only for a moment; AzuCraftyBoxes still takes materials from chests and the mod's own chest crafting stays off.");
            }
        }

        private static bool CanPull(string box, string prefab)
        {
            // One cache entry for each pair of chest prefab and item prefab.
            string key = box + "|" + prefab;
            if (Pull.TryGetValue(key, out bool allowed)) return allowed;
            PullArgs[0] = box;
            PullArgs[1] = prefab;
            allowed = (bool)_canPull.Invoke(null, PullArgs);
            Pull[key] = allowed;
            return allowed;
        }
    }
}
