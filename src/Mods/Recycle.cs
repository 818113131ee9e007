/*
 * Links to the Valheim Recycle plugin when it is loaded, reaching its tab flag, tab object, select
 * method, resource share and popup-skip flag through reflection. Probe must run first: it resets
 * On, fills the delegates and config entries, and only then sets On, so the other members check On
 * (or _skip) before using them. Intercept, Release and Confirmed share the plugin's static skip
 * flag. Intercept raises it and hands the selected item to the recycle mode, Confirmed raises it
 * only around a craft press, and Release lowers it only if Intercept raised it.
 */
using System;
using System.Reflection;
using BepInEx;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using HarmonyLib;
using LanlaNia.Core;
using LanlaNia.Inv;
using LanlaNia.Patches;
using UnityEngine;

namespace LanlaNia.Mods
{
    public static class Recycle
    {
        public const string Guid = "org.lafchi.plugins.valheim_recycle";

        public static bool On;
        private static AccessTools.FieldRef<bool> _active;
        private static Action                     _select;
        private static Func<GameObject>           _tab;

        public static void Probe()
        {
            // Reset first, so a later probe that no longer finds the plugin leaves the other
            // members disabled.
            On = false;
            if (!Chainloader.PluginInfos.TryGetValue(Guid, out var info) || !info.Instance)
                return;

            var type   = info.Instance.GetType();
            var active = AccessTools.Field(type,  "IsRecycleTabActive");
            var select = AccessTools.Method(type, "SelectRecycleTab");
            var tab    = AccessTools.Field(type,  "recycleObject");
            var mult   = AccessTools.Field(type,  "resourceMultiplier");
            // The resource share is optional here. The tab flag must be static, because it is read
            // through a static field reference with no instance.
            if (active == null || !active.IsStatic || select == null || tab == null)
            {
                Plugin.Log.LogWarning("Valheim Recycle: its recycle tab was not found, the crafting panel shows only Craft and Upgrade.");
                return;
            }
            var self = info.Instance;
            _active = AccessTools.StaticFieldRefAccess<bool>(active);
            _select = () => select.Invoke(self, null);
            _tab    = () => tab.GetValue(self) as GameObject;
            // These two and the skip flag are optional and stay null when absent. Amount then uses
            // a share of 1, and Intercept and Confirmed do nothing.
            _mult     = mult?.GetValue(self) as ConfigEntry<float>;
            _equipped = AccessTools.Field(type, "showEquippedAndHotbar")?.GetValue(self) as ConfigEntry<bool>;
            var skip  = AccessTools.Field(type.Assembly.GetType("ValheimRecycle.InventoryGuiPatch"), "skipPopup");
            _skip     = skip != null && skip.IsStatic ? AccessTools.StaticFieldRefAccess<bool>(skip) : null;
            On = true;
            // _patched keeps repeated probes from adding the finalizer twice.
            if (!_patched)
            {
                _patched = true;
                Plugin.Harmony.Patch(AccessTools.Method(typeof(Recipe), nameof(Recipe.GetRequiredStationLevel)),
                    finalizer: new HarmonyMethod(typeof(Recycle), nameof(StationLevel)));
            }
            Plugin.Log.LogInfo("Valheim Recycle found: its Recycle tab joins the crafting panel.");
        }

        //How many of a requirement a recycle returns, at the mod's share.
        public static int Amount(Piece.Requirement req, int quality)
            => (int)Math.Round((double)((_mult != null ? _mult.Value : 1f) * req.GetAmount(quality)), 0);

        //A recipe without a crafting station throws when asked its station level; it is answered from its minimum level.
        private static bool        _patched;
        /// <summary>
        /// As a finalizer it sees any exception the original threw. Only a NullReferenceException
        /// from a live recipe with no station is replaced: returning null swallows it, and __result
        /// becomes max(1, minimum level) + quality - 1. A minimum of 0 at quality 3 gives 1 + 2 =
        /// 3. Any other exception is returned unchanged and rethrown.
        /// </summary>
        private static Exception StationLevel(Recipe __instance, int quality, ref int __result, Exception __exception)
        {
            if (__exception == null || !(__exception is NullReferenceException) || !__instance || __instance.m_craftingStation)
                return __exception;
            __result = Mathf.Max(1, __instance.m_minStationLevel) + quality - 1;
            return null;
        }

        public static bool Active => On && _active();

        public static GameObject Tab => On ? _tab() : null;

        //Has the mod put its toggle into the tab strip?
        public static bool Available
        {
            // The tab object can exist while hidden; only an active one counts.
            get { if (!On) return false; var tab = _tab(); return tab && tab.activeSelf; }
        }

        public static void Select()
        {
            if (!On) return;
            // Reflection errors are logged, not thrown, so a change in the plugin cannot break the
            // caller.
            try { _select(); }
            catch (Exception e) { Plugin.Log.LogWarning("Valheim Recycle: selecting its tab failed: " + e.Message); }
        }

        public static ConfigEntry<float> Share     => _mult;
        public static ConfigEntry<bool>  Equipped  => _equipped;

        private static ConfigEntry<float>       _mult;
        private static ConfigEntry<bool>        _equipped;
        private static AccessTools.FieldRef<bool> _skip;
        private static bool                     _held;

        /// <summary>
        /// Marks the craft view stale in every case; the panel is redrawn at once only when the
        /// inventory is open and a local player exists.
        /// </summary>
        public static void Refresh() { CraftView.Dirty = true; if (InventoryGui.instance && InventoryGui.IsVisible() && Player.m_localPlayer) CraftState.UpdatePanel(InventoryGui.instance, false); }

        public static bool Intercept(InventoryGui gui)
        {
            var mode = InventoryGuiPatches.Recycles;
            // Returning true lets the press go on as usual. That happens when the plugin is not
            // active, when its skip flag is missing or already raised, when no recycle mode
            // exists, or when this mod's crafting view is off.
            if (!Active || _skip == null || _skip() || mode == null || !Prefs.Craft.Active || !Plugin.Active) return true;
            var item = CraftState.ItemOf(CraftState.Selected(gui));
            // Items that need no confirmation also pass through untouched.
            if (!RecycleView.Needs(Player.m_localPlayer, item)) return true;
            mode.Request(item);
            // The skip flag stays raised until Release, and _held records that this method raised
            // it.
            _skip() = true;
            _held = true;
            return false;
        }

        /// <summary>
        /// Does nothing unless Intercept raised the flag, so it never lowers one that Confirmed or
        /// the plugin set.
        /// </summary>
        public static void Release() { if (!_held) return; _held = false; _skip() = false; }

        //After "Yes": the mod's own opening, with the popup skipped.
        public static void Confirmed(InventoryGui gui)
        {
            if (!Active || _skip == null) return;
            _skip() = true;
            // The finally lowers the flag even if the press throws, so later presses show the
            // popup again.
            try { CraftState.CraftPressed(gui); } finally { _skip() = false; }
        }
    }
}
