/*
 * Connects to the enchantment mod by reflection and exposes its item levels, colors, scroll
 * requirements, combine checks and window through static helpers. Probe runs once: it finds the
 * mod's assembly, compiles a fast level reader, looks up optional methods and fields, patches the
 * mod's grid painter when present, and only then sets On. Most helpers check On or their looked-up
 * member first and return 0, false, null or their input unchanged when it is missing or throws.
 * Levels, colors and scroll results are each kept in a small cache that is dropped by frame age,
 * elapsed time or size.
 */
using System;
using System.Collections.Generic;
using System.Linq.Expressions;
using System.Reflection;
using System.Runtime.CompilerServices;
using BepInEx.Bootstrap;
using HarmonyLib;
using LanlaNia.Core;
using UnityEngine;

namespace LanlaNia.Mods
{
    /// <summary>Integration with the "Valheim Enchantment System" mod.</summary>
    public static class Ves
    {
        public const string Guid = "kg.ValheimEnchantmentSystem";
        public const string Name = "Valheim Enchantment System";

        /// <summary>
        /// Set true only at the end of a Probe whose lookups all returned without throwing; set
        /// false again by the catch.
        /// </summary>
        public static bool On;

        /// <summary>
        /// Compiled in Probe; returns the item's enchant level, or 0 when the item has no enchant
        /// data.
        /// </summary>
        static Func<ItemDrop.ItemData, int> _level;
        static MethodInfo _color, _lighter, _prefabName, _show, _hide, _visible;
        static FieldInfo _key;
        static MethodInfo _refresh;
        static MethodInfo _reqs, _enchantable;
        static FieldInfo _reqScroll, _reqBless, _reqPrefab;
        static Func<ItemDrop.ItemData, bool> _upgradeable;
        /// <summary>
        /// Matches the mod's CanCombine signature so AccessTools.MethodDelegate can bind it
        /// directly; the out count is filled by the mod and discarded here.
        /// </summary>
        delegate bool CombineFn(ItemDrop.ItemData item, Inventory inv, out int count);
        static CombineFn _combine;
        /// <summary>
        /// Result of ScrollFor; a default value with Name null means no scroll and is cached like a
        /// hit.
        /// </summary>
        public struct Scroll { public Sprite Icon; public string Name; public bool Max; public int Level; public Color Tint; }
        /// <summary>
        /// Keyed by "prefab|level"; the whole dictionary is dropped once _scrollsAt has passed.
        /// </summary>
        static readonly Dictionary<string, Scroll> Scrolls = new Dictionary<string, Scroll>(32);
        static float _scrollsAt;

        /// <summary>
        /// Per-item level cache; Level clears it after 30 frames, when the frame count goes
        /// backwards, or past 512 entries.
        /// </summary>
        static readonly Dictionary<ItemDrop.ItemData, int> Levels = new Dictionary<ItemDrop.ItemData, int>(64);
        /// <summary>
        /// Keyed by the identity hash of the item's shared data shifted left 8 bits, XOR the level,
        /// so items sharing shared data and level share one color.
        /// </summary>
        static readonly Dictionary<long, Color> Colors = new Dictionary<long, Color>(32);
        /// <summary>
        /// Reused by every Tint call to avoid allocating; slot 2 backs the by-ref int parameter of
        /// the color method.
        /// </summary>
        static readonly object[] ColorArgs = new object[5];
        /// <summary>
        /// Frame at which Levels was last cleared; -1 makes the next Level call clear it.
        /// </summary>
        static int _frame = -1;

        /// <summary>
        /// True when this mod draws the level cells itself; SkipOverlay then suppresses the
        /// enchantment mod's own painter.
        /// </summary>
        public static bool Cells { get { return On && Plugin.OverrideVesCells.Value; } }

        /// <summary>
        /// Returns quietly when ModHub does not find the mod. A missing level API logs a warning
        /// and leaves On false. Color, scroll, window, combine and overlay members are optional:
        /// each stays null when absent and its helper falls back to a default.
        /// </summary>
        internal static void Probe()
        {
            object plugin;
            var mi = ModHub.Find(Guid, out plugin);
            if (mi == null) return;
            var asm = mi.Assembly;
            try
            {
                var extensions = asm.GetType("ItemDataManager.ItemExtensions");
                var dataType = asm.GetType("kg.ValheimEnchantmentSystem.Enchantment_Core+Enchanted");
                // Data(ItemData) returns a holder whose generic Get method is closed over the
                // enchant data type below.
                var data = extensions?.GetMethod("Data", BindingFlags.Public | BindingFlags.Static, null, new[] { typeof(ItemDrop.ItemData) }, null);
                var get = data?.ReturnType.GetMethod("Get", BindingFlags.Public | BindingFlags.Instance);
                var field = dataType?.GetField("level");
                if (get == null || field == null)
                {
                    Plugin.Log.LogWarning("Valheim Enchantment System found, but its item data API is missing; enchant levels are not shown by this mod.");
                    return;
                }
                get = get.MakeGenericMethod(dataType);
                var p = Expression.Parameter(typeof(ItemDrop.ItemData), "item");
                var e = Expression.Variable(dataType, "e");
                // Builds item => e = Data(item).Get<T>(...); e == null ? 0 : e.level, compiled
                // once so each later read costs a delegate call instead of reflection.
                _level = Expression.Lambda<Func<ItemDrop.ItemData, int>>(
                    Expression.Block(new[] { e },
                        Expression.Assign(e, Expression.Call(Expression.Call(data, p), get, Expression.Constant(""))),
                        Expression.Condition(
                            Expression.Equal(e, Expression.Constant(null, dataType)),
                            Expression.Constant(0),
                            Expression.Field(e, field))),
                    p).Compile();

                // Runs after the level reader exists; an exception from either Init reaches the
                // catch and leaves On false.
                VesBridge.Init(asm, dataType, data);
                VesChests.Init(asm);

                var sync = asm.GetType("kg.ValheimEnchantmentSystem.Configs.SyncedData");
                // The parameter list must match exactly (string, int, ref int, bool, string);
                // otherwise the lookup yields null and Tint uses Palette.Gold.
                _color = sync?.GetMethod("GetColor", BindingFlags.Public | BindingFlags.Static, null, new[] { typeof(string), typeof(int), typeof(int).MakeByRefType(), typeof(bool), typeof(string) }, null);
                _lighter = asm.GetType("kg.ValheimEnchantmentSystem.Utils")?.GetMethod("IncreaseColorLight", BindingFlags.Public | BindingFlags.Static, null, new[] { typeof(string) }, null);

                // Mod-registered scrolls: their requirements name the scroll that upgrades a level.
                _reqs = sync?.GetMethod("GetReqs", BindingFlags.Public | BindingFlags.Static, null, new[] { typeof(string) }, null);
                _enchantable = sync?.GetMethod("IsLevelEnchantable", BindingFlags.Public | BindingFlags.Static, null, new[] { typeof(string), typeof(int), typeof(bool) }, null);
                // _reqScroll and _reqBless are fields of the requirement type; _reqPrefab comes
                // from the normal scroll field's type and Resolve applies it to both.
                var rt = _reqs?.ReturnType;
                _reqScroll = rt?.GetField("enchant_prefab");
                _reqBless = rt?.GetField("blessed_enchant_prefab");
                _reqPrefab = _reqScroll?.FieldType.GetField("prefab");
                _prefabName = asm.GetType("kg.ValheimEnchantmentSystem.EnchantmentDomainHelper")?.GetMethod("ResolveItemPrefabName", BindingFlags.Public | BindingFlags.Static);

                var ui = asm.GetType("kg.ValheimEnchantmentSystem.UI.VES_UI");
                if (ui != null)
                {
                    _show = AccessTools.Method(ui, "Show");
                    _hide = AccessTools.Method(ui, "Hide");
                    _visible = AccessTools.Method(ui, "IsVisible");
                    // Static field read by KeyName to report the mod's window shortcut.
                    _key = AccessTools.Field(ui, "_keyboardShortcut");
                }

                var isUp = AccessTools.Method(asm.GetType("kg.ValheimEnchantmentSystem.Items_Structures.ScrollRegistry"), "IsUpgradeableScroll");
                var canComb = AccessTools.Method(asm.GetType("kg.ValheimEnchantmentSystem.Items_Structures.ScrollCombineService"), "CanCombine");
                // Both methods are needed; if either is missing neither delegate is set and
                // IsCombineScroll and CanCombine return false.
                if (isUp != null && canComb != null)
                {
                    _upgradeable = AccessTools.MethodDelegate<Func<ItemDrop.ItemData, bool>>(isUp);
                    _combine = AccessTools.MethodDelegate<CombineFn>(canComb);
                }

                var overlay = asm.GetType("kg.ValheimEnchantmentSystem.InventoryOverlayVfx");
                if (overlay != null)
                {
                    _refresh = AccessTools.Method(overlay, "UpdateGrid");
                    var paint = AccessTools.Method(overlay, "ApplyInventoryGridVisuals");
                    // Harmony skips the original when a bool prefix returns false, so the mod's
                    // painter runs only while OverrideVesCells is off.
                    if (paint != null)
                        Plugin.Harmony.Patch(paint,
                            prefix: new HarmonyMethod(typeof(Ves), "SkipOverlay"));
                }

                On = true;
                Plugin.Log.LogInfo("Valheim Enchantment System detected: enchant levels on slots, tooltips, crafting and sorting.");
                // Applies the current option once now and again on every change of the setting.
                Sync();
                Plugin.OverrideVesCells.SettingChanged += delegate { Sync(); };
            }
            catch (Exception ex)
            {
                On = false;
                Plugin.Log.LogWarning("Valheim Enchantment System found, but it could not be read: " + ex.Message);
            }
        }

        static bool SkipOverlay() { return !Plugin.OverrideVesCells.Value; }

        /// <summary>Apply the current option without waiting for the next grid refresh.</summary>
        public static void Sync()
        {
            if (!On) return;
            if (Plugin.OverrideVesCells.Value) HideOverlays(); else
            {
                try { _refresh?.Invoke(null, null); } catch { }
            }
        }

        static void HideOverlays()
        {
            var gui = InventoryGui.instance;
            if (!gui) return;
            // The container grid is read through Traverse by field name; a null grid in this array
            // is skipped below.
            var grids = new[] { gui.m_playerGrid, HarmonyLib.Traverse.Create(gui).Field("m_containerGrid").GetValue<InventoryGrid>() };
            foreach (var grid in grids)
            {
                if (!grid) continue;
                // Searches inactive children too; only active objects named "VES_Level" are
                // switched off, so repeated calls change nothing.
                foreach (var tr in grid.GetComponentsInChildren<Transform>(true))
                    if (tr.name == "VES_Level" && tr.gameObject.activeSelf) tr.gameObject.SetActive(false);
            }
        }

        /// <summary>
        /// The next Level call sees _frame &lt; 0 and clears the level cache.
        /// </summary>
        public static void Forget() { _frame = -1; }

        /// <summary>
        /// Stackable items return 0 without a lookup. Example: if the cache was cleared at frame
        /// 100, calls through frame 129 reuse it and a call at frame 130 clears it. A throwing
        /// reader is cached as level 0 until the next clear.
        /// </summary>
        public static int Level(ItemDrop.ItemData item)
        {
            if (!On || item == null || item.m_shared == null || item.m_shared.m_maxStackSize > 1) return 0;
            var f = Time.frameCount;
            if (_frame < 0 || f - _frame >= 30 || f < _frame || Levels.Count > 512) { _frame = f; Levels.Clear(); }
            int n;
            if (Levels.TryGetValue(item, out n)) return n;
            try { n = _level(item); }
            catch { n = 0; }
            Levels[item] = n;
            return n;
        }

        public static Color Tint(ItemDrop.ItemData item, int level)
        {
            // Example: shared-data hash 5 and level 3 give (5 << 8) ^ 3 = 1283.
            var key = ((long)RuntimeHelpers.GetHashCode(item.m_shared) << 8) ^ level;
            Color c;
            if (Colors.TryGetValue(key, out c)) return c;
            var prefab = PrefabName(item);
            c = Palette.Gold;
            if (_color != null)
                try
                {
                    // Passes prefab, level, 0 for the by-ref slot, true and a fallback color
                    // string; the returned hex is lightened when that method exists.
                    ColorArgs[0] = prefab; ColorArgs[1] = level; ColorArgs[2] = 0; ColorArgs[3] = true; ColorArgs[4] = "#00000000";
                    var hex = (string)_color.Invoke(null, ColorArgs);
                    if (_lighter != null && !string.IsNullOrEmpty(hex)) hex = (string)_lighter.Invoke(null, new object[] { hex });
                    Color ves;
                    // Only a parsed color with alpha above 0.01 replaces the gold default, and its
                    // alpha is forced to 1; unparsable or invisible results keep gold.
                    if (!string.IsNullOrEmpty(hex) && ColorUtility.TryParseHtmlString(hex, out ves) && ves.a > 0.01f)
                        c = new Color(ves.r, ves.g, ves.b, 1f);
                }
                catch { }
            // The whole cache is dropped once it holds more than 256 entries, before the new color
            // is stored.
            if (Colors.Count > 256) Colors.Clear();
            Colors[key] = c;
            return c;
        }

        /// <summary>
        /// Prefers the mod's resolver; when it is missing or throws, uses the drop prefab's name,
        /// else the shared m_name.
        /// </summary>
        static string PrefabName(ItemDrop.ItemData item)
        {
            if (_prefabName != null) try { return (string)_prefabName.Invoke(null, new object[] { item }); } catch { }
            return item.m_dropPrefab ? item.m_dropPrefab.name : item.m_shared.m_name;
        }

        /// <summary>The mod scroll behind a given item and enchant level; Name is null when there is none.</summary>
        public static bool ScrollFor(ItemDrop.ItemData item, string prefab, out Scroll info)
        {
            // Requires a live ZNetScene because Resolve looks prefabs up there.
            info = new Scroll();
            if (!On || item == null || _reqs == null || _reqPrefab == null || !ZNetScene.instance) return false;
            if (item.m_shared.m_maxStackSize > 1) return false;
            if (string.IsNullOrEmpty(prefab)) prefab = PrefabName(item);
            if (string.IsNullOrEmpty(prefab)) return false;
            var level = Level(item);
            var key = prefab + "|" + level;
            // Cached results, hits and misses alike, live at most 10 seconds of unscaled time.
            if (Time.unscaledTime > _scrollsAt) { _scrollsAt = Time.unscaledTime + 10f; Scrolls.Clear(); }
            if (Scrolls.TryGetValue(key, out info)) return info.Name != null;
            try
            {
                var r = _reqs.Invoke(null, new object[] { prefab });
                if (r != null)
                {
                    // The normal scroll is preferred; the blessed scroll is used only when the
                    // normal one has no resolvable prefab.
                    var go = Resolve(_reqScroll.GetValue(r)) ?? Resolve(_reqBless.GetValue(r));
                    var drop = go ? go.GetComponent<ItemDrop>() : null;
                    if (drop != null)
                    {
                        info.Icon = drop.m_itemData.GetIcon();
                        info.Name = Loc.Item(drop.m_itemData.m_shared.m_name);
                        info.Level = level;
                        // Max is true when the mod reports this level as not enchantable; without
                        // that method Max stays false.
                        info.Max = _enchantable != null && !(bool)_enchantable.Invoke(null, new object[] { prefab, level, item.IsWeapon() });
                        // Colors with the level the scroll leads to: at level 4 and not maxed, the
                        // tint of level 5; when maxed, the current level's tint.
                        info.Tint = info.Max ? Tint(item, level) : Tint(item, level + 1);
                    }
                }
            }
            catch { info = new Scroll(); }
            Scrolls[key] = info;
            return info.Name != null;
        }

        static GameObject Resolve(object single)
        {
            // Reads the prefab name through _reqPrefab; a null requirement or empty name yields
            // null without a scene lookup.
            var name = single != null ? _reqPrefab.GetValue(single) as string : null;
            return string.IsNullOrEmpty(name) ? null : ZNetScene.instance.GetPrefab(name);
        }

        static string _statusA, _statusB, _statusLang;
        static void StatusTexts()
        {
            // Both texts are localized and cleaned again only when Loc.Stamp changes.
            var lang = Loc.Stamp;
            if (lang != _statusLang)
            {
                _statusLang = lang;
                _statusA = Clean(Localization.instance.Localize("$enchantment_canbeenchantedwith"));
                _statusB = Clean(Localization.instance.Localize("$enchantment_maxedout"));
            }
        }

        public static bool IsStatus(string line)
        {
            // Uses ordinal substring matching, so either status text anywhere in the line counts.
            if (!On || line == null || line.Length < 4 || Localization.instance == null) return false;
            StatusTexts();
            return (_statusA != null && line.IndexOf(_statusA, StringComparison.Ordinal) >= 0)
                || (_statusB != null && line.IndexOf(_statusB, StringComparison.Ordinal) >= 0);
        }

        /// <summary>Remove the VES scroll-requirement line(s) from a localized description; text untouched when absent.</summary>
        public static string StripStatus(string raw)
        {
            // _statusB is tried only when _statusA is not found, and then only its own text is
            // removed.
            if (!On || raw == null || raw.Length < 4 || Localization.instance == null) return raw;
            StatusTexts();
            var i = _statusA != null ? raw.IndexOf(_statusA, StringComparison.Ordinal) : -1;
            int end = -1;
            if (i >= 0)
            {
                // A colored part right after the text is taken up to its closing tag.
                end = i + _statusA.Length;
                var tag = raw.IndexOf("<color=", end, StringComparison.Ordinal);
                // The color tag must start within 3 characters after the status text; its
                // "</color>" (8 characters) then ends the removal.
                if (tag >= 0 && tag - end <= 3)
                {
                    var close = raw.IndexOf("</color>", tag, StringComparison.Ordinal);
                    if (close >= 0) end = close + 8;
                }
            }
            else if (_statusB != null)
            {
                i = raw.IndexOf(_statusB, StringComparison.Ordinal);
                if (i >= 0) end = i + _statusB.Length;
            }
            if (i < 0) return raw;
            var start = i;
            // A bullet within 12 characters before the text moves the start back to it.
            var dot = raw.LastIndexOf('•', i);
            if (dot >= 0 && i - dot <= 12)
            {
                start = dot;
                // Also take the opening color tag the bullet sits in.
                var open = raw.LastIndexOf("<color=", dot, StringComparison.Ordinal);
                // An opening color tag within 24 characters before the bullet is included only
                // when no "</color>" lies between them. Example: for "<color=A>• T
                // <color=B>S</color>" with T as _statusA, the whole string is removed.
                if (open >= 0 && dot - open <= 24 && raw.IndexOf("</color>", open, dot - open, StringComparison.Ordinal) < 0)
                    start = open;
            }
            return raw.Remove(start, end - start);
        }

        static string Clean(string s)
        {
            // Returns null for text starting with '[' or shorter than 4 characters after trimming,
            // so such text never matches.
            if (string.IsNullOrEmpty(s) || s[0] == '[') return null;
            // Strips surrounding spaces and trailing colons so the match works whether or not the
            // description adds a colon.
            s = s.Trim().TrimEnd(':').Trim();
            return s.Length < 4 ? null : s;
        }

        public static string Suffix(ItemDrop.ItemData item)
        {
            var level = Level(item);
            // Example: level 3 gives " <color=#RRGGBB>+3</color>" with the level's tint; level 0
            // or less gives an empty string.
            return level <= 0 ? "" : " <color=#" + ColorUtility.ToHtmlStringRGB(Tint(item, level)) + ">+" + level + "</color>";
        }

        /// <summary>Is this an upgradeable enchant scroll (stack item exposing an enchant level)?</summary>
        public static bool IsCombineScroll(ItemDrop.ItemData item)
        {
            // Only stackable items qualify; a throwing mod check counts as false.
            if (!On || _upgradeable == null || item == null || item.m_shared.m_maxStackSize <= 1) return false;
            try { return _upgradeable(item); } catch { return false; }
        }

        public static bool CanCombine(ItemDrop.ItemData item, Inventory inv)
        {
            // The item must be in inv; the count the mod reports is discarded.
            if (_combine == null || inv == null || !inv.ContainsItem(item)) return false;
            try { int n; return _combine(item, inv, out n); }
            catch { return false; }
        }

        public static void Open()
        {
            // Does nothing while the window is already visible, so repeated calls cannot open it
            // twice.
            if (!On || Visible) return;
            try { _show?.Invoke(null, null); }
            catch (Exception ex) { Plugin.Log.LogWarning("Valheim Enchantment System window could not be opened: " + ex.Message); }
        }

        public static bool Visible
        {
            get
            {
                // Reports false when the method is missing or throws, so Toggle then tries to show
                // the window.
                if (!On || _visible == null) return false;
                try { return (bool)_visible.Invoke(null, null); }
                catch { return false; }
            }
        }

        public static void Toggle()
        {
            if (!On) return;
            // Errors are logged rather than thrown, so a failing mod window cannot break the
            // caller.
            try { if (Visible) _hide?.Invoke(null, null); else _show?.Invoke(null, null); }
            catch (Exception ex) { Plugin.Log.LogWarning("Valheim Enchantment System window could not be toggled: " + ex.Message); }
        }

        public static string KeyName
        {
            get
            {
                if (_key == null) return null;
                try
                {
                    var entry = _key.GetValue(null) as BepInEx.Configuration.ConfigEntry<BepInEx.Configuration.KeyboardShortcut>;
                    // Null when the field is not a shortcut entry, has no main key, or reading it
                    // throws; otherwise Plugin.KeyName formats it.
                    return entry == null || entry.Value.MainKey == KeyCode.None ? null : Plugin.KeyName(entry.Value);
                }
                catch { return null; }
            }
        }
    }
}
