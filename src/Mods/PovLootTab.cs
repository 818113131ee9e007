/*
 * Adds a character tab that opens and closes another mod's loot filter window. It reaches the
 * window's Toggle method and IsOpen getter by name and wraps them in delegates that take no
 * instance. Ensure adds the tab once, and only when that mod is on, the plugin is active and the
 * host API offers tabs; Remove takes it away, so a later Ensure can add it again. The tab's title,
 * click and active state go through Title, Toggle and Open, each of which catches exceptions from
 * the other mod.
 */
using System;
using HarmonyLib;
using TalmeVik.API;
using LanlaNia.Core;

namespace LanlaNia.Mods
{
    /// <summary>
    /// Path of Valheiman's loot filter opens from a character tab.
    ///
    /// Its own window, its own keys, its own saves: the tab only toggles the
    /// window and shows as active while it is open.
    /// </summary>
    public static class PovLootTab
    {
        /// <summary>The owner the tab is registered under.</summary>
        public const string Owner = "talmeVik.valheim.ui.pov";

        private static Action _toggle;
        private static Func<bool> _open;
        private static Func<string, string, string> _l;
        private static bool _done;

        public static void Ensure()
        {
            if (_done || !Pov.On || !Plugin.Active || !Api.Has("tabs")) return;
            // _done is set before Add, so if a lookup inside Add fails, it is not tried again
            // until Remove clears the flag.
            _done = true;
            Add();
        }

        private static void Add()
        {
            var win     = TypeLookup.Find("PassiveTree.UI.LootFilterWindow");
            var toggle  = win != null ? AccessTools.Method(win, "Toggle", Type.EmptyTypes) : null;
            var isOpen  = win != null ? AccessTools.PropertyGetter(win, "IsOpen") : null;
            // Without both the toggle and the open check, no tab is added at all.
            if (toggle == null || isOpen == null) return;

            _toggle = AccessTools.MethodDelegate<Action>(toggle);
            _open   = AccessTools.MethodDelegate<Func<bool>>(isOpen);

            var loc = TypeLookup.Find("PassiveTree.L");
            var id  = loc != null ? AccessTools.Method(loc, "Id", new[] { typeof(string), typeof(string) }) : null;
            // The localization lookup is optional. Without it, Title falls back to the built-in
            // English text.
            _l = id != null ? AccessTools.MethodDelegate<Func<string, string, string>>(id) : null;

            var tab = CharacterTabs.Add(Owner, "lootfilter", Title, Toggle);
            tab.IconName = "funnel";
            tab.Active   = Open;
            Plugin.Log.LogInfo("Path of Valheiman: its loot filter button is a tab of the character tabs.");
        }

        private static string Title()
        {
            try { return _l != null ? _l("ui.lootfilter.title", "Loot filter") : "Loot filter"; }
            catch { return "Loot filter"; }
        }

        private static void Toggle()
        {
            try { _toggle(); }
            catch (Exception e) { Plugin.Log.LogWarning("Path of Valheiman: its loot filter did not open: " + e.Message); }
        }

        private static bool Open()
        {
            try { return _open(); }
            catch { return false; }
        }

        public static void Remove()
        {
            if (!_done) return;
            _done = false;
            if (Api.Has("tabs")) CharacterTabs.RemoveAll(Owner);
        }
    }
}
