/*
 * Connects to Recycle N Reclaim through reflection. Probe looks up the plugin instance by GUID and
 * resolves two items: the reclaimer's analysis and apply methods, and the fields and properties of
 * the analysis context and its yield entries. It wraps the two methods in delegates and sets On
 * only when every required member exists. Callers then get a list of contexts from Analyze, read
 * each one with ItemOf, RecipeOf, Why and Gains, and pass the chosen context to Apply. OwnTab and
 * Rate are optional and stay null when the mod lacks the holder property, tab field or rate field.
 * Analyze and Apply log failures and return null or false; OwnTab returns null.
 */
using System;
using System.Collections.Generic;
using System.Collections;
using System.Reflection;
using System.Text.RegularExpressions;
using BepInEx.Bootstrap;
using HarmonyLib;
using Object = UnityEngine.Object;
using UnityEngine;

namespace LanlaNia.Mods
{
    /// <summary>
    /// Recycle N Reclaim bridge: its reclaim analysis, yield entries and inventory changes,
    /// reached through reflection, so reclaiming joins this mod's Recycle tab. Off when the
    /// mod is not loaded or its API is not found.
    /// </summary>
    public static class Rnr
    {
        /// <summary>
        /// Key into BepInEx's Chainloader.PluginInfos.
        /// </summary>
        public const string Guid = "Azumatt.Recycle_N_Reclaim";

        public static bool On;

        /// <summary>The mod's own recycling rate setting, when it has one.</summary>
        public static BepInEx.Configuration.ConfigEntry<float> Rate;

        /// <summary>
        /// Built by Probe around the reflected methods. They stay null until a probe succeeds, so
        /// callers should check On first.
        /// </summary>
        private static Func<Inventory, Player, IList> _analyze;
        private static Action<object, Inventory, Player, bool> _apply;
        private static Func<object> _holder;
        private static FieldInfo _ctxItem, _tabGo, _eAmount, _ePrefab;
        private static PropertyInfo _ctxRecipe, _ctxImp, _ctxEntries;

        public static void Probe()
        {
            // Reset first, so a re-probe that fails leaves the integration off.
            On = false;
            // Requires a registered plugin with a live instance; Unity's bool check also rejects a
            // destroyed instance.
            if (!Chainloader.PluginInfos.TryGetValue(Guid, out var info) || !info.Instance) return;
            try
            {
                var asm = info.Instance.GetType().Assembly;
                var cls = asm.GetType("Recycle_N_Reclaim.GamePatches.Recycling.Reclaimer");
                var ctx = asm.GetType("Recycle_N_Reclaim.GamePatches.Recycling.RecyclingAnalysisContext");
                // In reflection names '+' separates a nested type from its containing type.
                var ent = asm.GetType("Recycle_N_Reclaim.GamePatches.Recycling.RecyclingAnalysisContext+ReclaimingYieldEntry");
                var holderType = asm.GetType("Recycle_N_Reclaim.GamePatches.UI.StationRecyclingTabHolder");
                var analyze = AccessTools.Method(cls, "GetRecyclingAnalysisForInventory");
                var apply = AccessTools.Method(cls, "DoInventoryChanges");
                var pHolder = AccessTools.Property(info.Instance.GetType(), "RecyclingTabButtonHolder");
                _ctxItem = AccessTools.Field(ctx, "Item");
                _ctxRecipe = AccessTools.Property(ctx, "Recipe");
                _ctxImp = AccessTools.Property(ctx, "RecyclingImpediments");
                _ctxEntries = AccessTools.Property(ctx, "Entries");
                _eAmount = AccessTools.Field(ent, "Amount");
                _ePrefab = AccessTools.Field(ent, "Prefab");
                _tabGo = AccessTools.Field(holderType, "_recyclingTabButtonGameObject");
                // The holder property and tab field are left out of this check: without them only
                // OwnTab is lost.
                if (analyze == null || apply == null || _ctxItem == null || _ctxRecipe == null
                    || _ctxImp == null || _ctxEntries == null || _eAmount == null || _ePrefab == null)
                {
                    Plugin.Log.LogWarning("Recycle N Reclaim: its reclaim API was not found; its own Reclaim tab stays.");
                    return;
                }
                // Each call allocates a fresh argument array. A result that is not an IList comes
                // back as null.
                _analyze = (inv, p) => analyze.Invoke(null, new object[] { inv, p }) as IList;
                _apply = (c, inv, p, undo) => apply.Invoke(null, new object[] { c, inv, p, undo });
                // Static property, so it is read with a null target.
                _holder = pHolder != null ? (Func<object>)(() => pHolder.GetValue(null, null)) : null;
                // Null when the field is missing or is not a float ConfigEntry.
                Rate = AccessTools.Field(info.Instance.GetType(), "RecyclingRate")
                    ?.GetValue(null) as BepInEx.Configuration.ConfigEntry<float>;
                On = true;
                Plugin.Log.LogInfo("Recycle N Reclaim found: reclaiming joins the mod's Recycle tab.");
            }
            catch (Exception ex) { Plugin.Log.LogWarning("Recycle N Reclaim: " + ex.Message); }
        }

        /// <summary>The mod's own recycling tab button, if it has one.</summary>
        public static GameObject OwnTab
        {
            get
            {
                // Null when the integration is off or either optional member is missing.
                if (!On || _holder == null || _tabGo == null) return null;
                try
                {
                    var h = _holder();
                    return h != null ? _tabGo.GetValue(h) as GameObject : null;
                }
                catch { return null; }
            }
        }

        public static IList Analyze(Inventory inv, Player player)
        {
            try { return _analyze(inv, player); }
            catch (Exception ex) { Plugin.Log.LogWarning("Recycle N Reclaim analysis failed: " + ex.Message); return null; }
        }

        /// <summary>
        /// These readers assume Probe succeeded and that ctx is an element of the list returned by
        /// Analyze.
        /// </summary>
        public static ItemDrop.ItemData ItemOf(object ctx) => _ctxItem.GetValue(ctx) as ItemDrop.ItemData;
        public static Recipe RecipeOf(object ctx) => _ctxRecipe.GetValue(ctx, null) as Recipe;

        /// <summary>The first reason the mod gives against reclaiming, rich-text tags stripped.</summary>
        public static string Why(object ctx)
        {
            // Only a List<string> is read; any other collection type counts as no reason.
            var imp = _ctxImp.GetValue(ctx, null) as List<string>;
            // Example: "<color=red>Too worn</color>" becomes "Too worn". With no reasons the
            // result is null.
            return imp is { Count: > 0 } ? Tags.Replace(imp[0], "") : null;
        }

        /// <summary>The yield entries with a positive amount, in the mod's order.</summary>
        public static void Gains(object ctx, List<KeyValuePair<ItemDrop, int>> into)
        {
            // Appends to into without clearing it, so callers can collect entries from several
            // contexts.
            if (!(_ctxEntries.GetValue(ctx, null) is IList list)) return;
            for (int i = 0; i < list.Count; i++)
            {
                var e = list[i];
                var prefab = _ePrefab.GetValue(e) as GameObject;
                int amount = (int)_eAmount.GetValue(e);
                // Entries whose prefab has no ItemDrop are skipped, and so are entries with a zero
                // or negative amount.
                var drop = prefab ? prefab.GetComponent<ItemDrop>() : null;
                if (drop && amount > 0) into.Add(new KeyValuePair<ItemDrop, int>(drop, amount));
            }
        }

        public static bool Apply(object ctx, Inventory inv, Player player)
        {
            // Passes true as the mod's final boolean argument. Returns false only when the
            // reflected call throws.
            try { _apply(ctx, inv, player, true); return true; }
            catch (Exception ex) { Plugin.Log.LogWarning("Recycle N Reclaim reclaim failed: " + ex.Message); return false; }
        }

        /// <summary>
        /// Matches '&lt;', an optional '/', then a letter or '#' (for hex colours), then anything
        /// but angle brackets or newlines up to '&gt;'. Example: "a &lt; b" is left alone, because
        /// a space follows '&lt;'.
        /// </summary>
        private static readonly Regex Tags = new Regex("</?[A-Za-z#][^<>\\n]*>", RegexOptions.Compiled);
    }
}
