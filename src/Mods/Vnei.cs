/*
 * Finds VNEI's item lookup, main UI, base UI, recipe method and hotkey settings through
 * reflection, and sets On only when the required ones exist. Show resolves an item and either
 * opens it in this mod's own view (Native) or asks VNEI to show the recipe, first opening the
 * crafting panel when VNEI is attached to crafting. When On, VNEI's ShowRecipe and tab calls get
 * prefixes that send them to this mod's view while the override holds. VItem, VGroup and VRecipe
 * carry the browser's data in this mod's own form.
 */
using System;
using System.Reflection;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using HarmonyLib;
using LanlaNia.Core;
using LanlaNia.Hud;
using LanlaNia.Patches;
using UnityEngine;

namespace LanlaNia.Mods
{
    //VNEI is an item browser. Its recipe key works over this mod's tooltips; with the override on, its browser is drawn by
    //this mod.
    public static class Vnei
    {
        public const string Guid    = "com.maxsch.valheim.vnei";
        public const string TabName = "VNEI";

        public static bool On;
        /// <summary>
        /// Native requires the VNEI hooks, the override setting and VneiData all to be available.
        /// </summary>
        public static bool    Native => On && Plugin.OverrideVnei.Value && VneiData.Available;
        public static bool    Attached => _attach != null && _attach.Value;
        public static bool    RecipeDown()
        {
            if (!On || !_recipeKey.Value.IsDown()) return false;
            // Fires only while the game tooltip's static m_current field is null.
            return Current.GetValue(null) == null;
        }
        /// <summary>
        /// The open key is optional, so a missing setting reads as not pressed.
        /// </summary>
        public static bool    OpenDown()   => On && _openKey != null && _openKey.Value.IsDown();
        //Resolve an item by key, falling back to the other name, and show its recipe.
        public static bool Show(string key, string alt)
        {
            if (!On) return false;
            if (Native)
            {
                // The alternative name is tried only when the key finds nothing; the same order is
                // used on the reflection path below.
                var chosen = VneiData.Find(key) ?? VneiData.Find(alt);
                if (chosen == null) return false;
                VneiView.Show(chosen);
                return true;
            }
            // Errors from the invoked VNEI methods arrive wrapped, so the log prefers the inner
            // exception, and the call returns false.
            try
            {
                var it = Find(key) ?? Find(alt);
                if (it == null) return false;

                //Attached to crafting, the browser is opened in the crafting panel first.
                object ui;
                if (Attached)
                {
                    var gui = InventoryGui.instance;
                    if (!gui) return false;
                    // The crafting tab lives in the inventory, so the inventory is shown first. If
                    // OpenForeign fails, the method stops rather than showing the recipe
                    // elsewhere.
                    if (!InventoryGui.IsVisible()) gui.Show(null, 1);
                    var craft = InventoryGuiPatches.Craft;
                    if (craft == null || !craft.OpenForeign(TabName)) return false;
                }
                // The chain GetMainUI, then GetBaseUI, then ShowRecipe(item, true) runs through
                // VNEI's own classes, and a null along it returns false. ShowRecipe reaches VNEI
                // here because its prefix passes through while Native is false.
                ui = _mainUi.Invoke(null, null);
                var handler = ui != null ? _getBase.Invoke(ui, null) : null;
                if (handler == null) return false;
                _showRecipe.Invoke(handler, new object[] { it, true });
                return true;
            }
            catch (Exception e) { Plugin.Log.LogWarning("VNEI: could not show the recipe: " + (e.InnerException ?? e)); return false; }
        }

        /// <summary>
        /// GetItem is invoked with a null instance, as a static method; an empty or null name skips
        /// the call.
        /// </summary>
        private static object Find(string name)
            => string.IsNullOrEmpty(name) ? null : _getItem.Invoke(null, new object[] { name });

        /// <summary>
        /// Read with a null instance, as a static field of the game's tooltip class.
        /// </summary>
        private static readonly FieldInfo Current = AccessTools.Field(typeof(UITooltip), "m_current");

        public static void Probe()
        {
            On = false;
            if (!Chainloader.PluginInfos.TryGetValue(Guid, out var info) || info.Instance == null) return;
            var asm = info.Instance.GetType().Assembly;
            var plugin = asm.GetType("VNEI.Plugin");
            var indexing = asm.GetType("VNEI.Logic.Indexing");
            var handler  = asm.GetType("VNEI.UI.VneiHandler");
            var baseUi   = asm.GetType("VNEI.UI.BaseUI");
            var itemType = asm.GetType("VNEI.Logic.Item");
            _getItem    = indexing != null ? AccessTools.Method(indexing, "GetItem", new[] { typeof(string) }) : null;
            _mainUi     = plugin != null ? AccessTools.Method(plugin, "GetMainUI") : null;
            _getBase    = handler != null ? AccessTools.Method(handler, "GetBaseUI") : null;
            _showRecipe = baseUi != null && itemType != null ? AccessTools.Method(baseUi, "ShowRecipe", new[] { itemType, typeof(bool) }) : null;
            _recipeKey  = plugin != null ? AccessTools.Field(plugin, "viewRecipeHotkey")?.GetValue(null) as ConfigEntry<KeyboardShortcut> : null;
            _openKey    = plugin != null ? AccessTools.Field(plugin, "openHotkey")?.GetValue(null) as ConfigEntry<KeyboardShortcut> : null;
            _attach     = plugin != null ? AccessTools.Field(plugin, "attachToCrafting")?.GetValue(null) as ConfigEntry<bool> : null;
            // The open key and attach setting are optional; every other hook must be found for On.
            On = _getItem != null && _mainUi != null && _getBase != null && _showRecipe != null && _recipeKey != null;
            if (On)
            {
                //With the override on, its tab and recipe calls open this mod's view instead.
                VneiData.Probe(asm);
                var mainUi = asm.GetType("VNEI.UI.MainVneiHandler");
                var setTab = mainUi != null ? AccessTools.Method(mainUi, "SetTabActive") : null;
                if (setTab != null)
                    Plugin.Harmony.Patch(setTab, prefix: new HarmonyMethod(typeof(Vnei), nameof(TabPrefix)));
                // While On, the recipe method is always prefixed and the tab method only when
                // found. Both prefixes let VNEI run normally whenever Native is false.
                Plugin.Harmony.Patch(_showRecipe, prefix: new HarmonyMethod(typeof(Vnei), nameof(RecipePrefix)));
            }
            if (On) VneiView.Create();
            if (On) Plugin.Log.LogInfo("VNEI detected: its item browser is drawn by this mod ([Mods] VNEI), and its recipe key works over this mod's tooltips.");
            else    Plugin.Log.LogWarning("VNEI changed; the recipe key over this mod's tooltips is not available.");
        }

        //A recipe the browser was asked for opens in this mod's view.
        private static bool RecipePrefix(object[] __args)
        {
            if (!Native) return true;
            // __args[0] is the item VNEI was given, wrapped for this mod's view; returning false
            // skips VNEI's own method.
            VneiView.Show(VneiData.Wrap(__args[0]));
            return false;
        }

        //A tab the browser was asked for opens this mod's view.
        private static bool TabPrefix()
        {
            if (!Native) return true;
            // Shows this mod's view with no item passed, and skips VNEI's tab switch.
            VneiView.Show(null);
            return false;
        }

        private static ConfigEntry<KeyboardShortcut> _recipeKey;
        private static ConfigEntry<KeyboardShortcut> _openKey;
        private static ConfigEntry<bool>               _attach;
        private static MethodInfo _getItem, _mainUi, _getBase, _showRecipe;
    }

    //An item of the browser, wrapped; Raw keeps the original object.
    public sealed class VItem
    {
        public object    Raw;
        public string    Name, Internal, Pre, Mod, Desc, Drop, Search;
        public int       Type, Max;
        public bool      Known, Fav;
        public GameObject Prefab;
        public string    Ingredients;
        private Sprite   _icon;
        /// <summary>
        /// Built on first read and then cached; while IconOf yields nothing, each read tries again.
        /// </summary>
        public Sprite    Icon => _icon != null ? _icon : (_icon = VneiData.IconOf(this));
    }

    /// <summary>
    /// A labelled list of parts inside a recipe.
    /// </summary>
    public sealed class VGroup
    {
        public string        Label;
        public readonly System.Collections.Generic.List<VPart> Parts = new System.Collections.Generic.List<VPart>(4);
    }
    /// <summary>
    /// A recipe as input and output groups, plus the stations it lists.
    /// </summary>
    public sealed class VRecipe
    {
        public readonly System.Collections.Generic.List<VGroup> In = new System.Collections.Generic.List<VGroup>(2);
        public readonly System.Collections.Generic.List<VGroup> Out = new System.Collections.Generic.List<VGroup>(2);
        public readonly System.Collections.Generic.List<VPart> Stations = new System.Collections.Generic.List<VPart>(1);
    }
}
