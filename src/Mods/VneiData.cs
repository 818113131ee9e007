/*
 * Binds by reflection to the plugin assembly given to Probe, which must run first: it looks
 * members up by name and sets _ok only when all required ones exist, leaving optional ones null
 * with fallbacks. Refresh builds Items, a name-sorted list of VItem wrappers made by Wrap, which
 * keeps one wrapper per raw object so wrappers compare by reference. AfterUpdateKnownItems marks
 * the list dirty so the next Refresh re-reads only known and favourite flags, while a language
 * change rebuilds everything. Recipe queries map raw recipes to VRecipe, VGroup and VPart, cheat
 * checks gate Spawn, and ZenUse detects another plugin's right-click patch.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using BepInEx;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using HarmonyLib;
using LanlaNia.Core;
using UnityEngine;
using UnityEngine.UI;

namespace LanlaNia.Mods
{
    /// <summary>Read-only bridge into VNEI's item index, bound reflectively to the live plugin.
    /// Favourites, cheat checks and spawning call its public methods.</summary>
    public static class VneiData
    {
        /// <summary>
        /// Incremented by every Refresh that returns true, so a caller holding an older value can
        /// tell the data has changed.
        /// </summary>
        public static int Version { get; private set; }

        private static Type _itemT, _recipeT, _partT;
        private static FieldInfo _fInternal, _fPre, _fDesc, _fLocDesc, _fPrefab, _fType, _fDrop, _fMax, _fFav;
        private static FieldInfo _fResult, _fIngredient;
        private static PropertyInfo _pKnown, _pIngredients, _pResults, _pStations;
        private static MethodInfo _mIcon, _mTooltip, _mName, _mMod, _mFavorite, _mStations;
        private static MethodInfo _mIndexed, _mActive, _mSave, _mGet;
        private static MethodInfo _mCheatPlayer, _mCheatWorld;
        private static FieldInfo _fPartItem, _fPartAmount, _fPartQuality;
        private static ConfigEntry<bool> _cheating, _cheatCreatures, _blacklist;
        private static MethodInfo _mBlack, _mUpgrade;
        private static PropertyInfo _pBlackRecipe;
        /// <summary>
        /// The plugin's no-station sentinel, read from its Instance during Probe; it stays null if
        /// no instance existed then, which turns off the no-station match in Collect.
        /// </summary>
        private static object _noStation;

        /// <summary>
        /// Needs both the plugin switch and a successful Probe; Indexed further requires a local
        /// player and a true HasIndexed result.
        /// </summary>
        public static bool Available { get { return Vnei.On && _ok; } }
        public static bool Indexed { get { return _ok && Player.m_localPlayer && (bool)_mIndexed.Invoke(null, null); } }
        /// <summary>
        /// Returns the shared Items list itself, so its contents change in place on each full
        /// Refresh.
        /// </summary>
        public static List<VItem> All { get { return Items; } }

        public static bool Blacklisted(VItem v)
        {
            // True only when the blacklist config entry exists and is on, IsItemBlacklisted was
            // found, and it returns true for the raw item.
            return _blacklist != null && _blacklist.Value && _mBlack != null && (bool)_mBlack.Invoke(null, new[] { v.Raw });
        }

        // ---- loading ----

        public static void Probe(Assembly asm)
        {
            // Cleared first, so a failed probe leaves the bridge reporting unavailable.
            _ok = false;
            _itemT = asm.GetType("VNEI.Logic.Item");
            _recipeT = asm.GetType("VNEI.Logic.RecipeInfo");
            _partT = asm.GetType("VNEI.Logic.Part");
            Type idT = asm.GetType("VNEI.Logic.Indexing");
            Type plT = asm.GetType("VNEI.Plugin");
            Type favT = asm.GetType("VNEI.Logic.FavouritesSave");
            Type disp = asm.GetType("VNEI.UI.DisplayItem");
            // FavouritesSave and DisplayItem may be absent; only these five types are required.
            if (_itemT == null || _recipeT == null || _partT == null || idT == null || plT == null) return;

            _fInternal = AccessTools.Field(_itemT, "internalName");
            _fPre = AccessTools.Field(_itemT, "preLocalizeName");
            _fDesc = AccessTools.Field(_itemT, "description");
            _fLocDesc = AccessTools.Field(_itemT, "localizedDescription");
            _fPrefab = AccessTools.Field(_itemT, "prefab");
            _fType = AccessTools.Field(_itemT, "itemType");
            _fDrop = AccessTools.Field(_itemT, "itemDropType");
            _fMax = AccessTools.Field(_itemT, "maxQuality");
            _fFav = AccessTools.Field(_itemT, "isFavorite");
            _fResult = AccessTools.Field(_itemT, "result");
            _fIngredient = AccessTools.Field(_itemT, "ingredient");
            _pKnown = AccessTools.Property(_itemT, "IsKnown");
            _mIcon = AccessTools.Method(_itemT, "GetIcon");
            _mTooltip = AccessTools.Method(_itemT, "GetTooltip", new[] { typeof(int) });
            _mName = AccessTools.Method(_itemT, "GetPrimaryName");
            _mMod = AccessTools.Method(_itemT, "GetModName");
            _mFavorite = AccessTools.Method(_itemT, "UpdateFavorite", new[] { typeof(bool) });
            _mStations = AccessTools.Method(_itemT, "GetStations");

            _pIngredients = AccessTools.Property(_recipeT, "Ingredients");
            _pResults = AccessTools.Property(_recipeT, "Results");
            _pStations = AccessTools.Property(_recipeT, "Stations");
            _fPartItem = AccessTools.Field(_partT, "item");
            _fPartAmount = AccessTools.Field(_partT, "amount");
            _fPartQuality = AccessTools.Field(_partT, "quality");

            _mIndexed = AccessTools.Method(idT, "HasIndexed");
            _mActive = AccessTools.Method(idT, "GetActiveItems");
            _mGet = AccessTools.Method(idT, "GetItem", new[] { typeof(string) });
            _mSave = favT != null ? AccessTools.Method(favT, "Save") : null;
            _mCheatPlayer = disp != null ? AccessTools.Method(disp, "PlayerAllowsCheating") : null;
            _mCheatWorld = disp != null ? AccessTools.Method(disp, "WorldAllowsCheating") : null;

            // live config entries (static, stable keys)
            _cheating = AccessTools.Field(plT, "cheating")?.GetValue(null) as ConfigEntry<bool>;
            _cheatCreatures = AccessTools.Field(plT, "cheatCreatures")?.GetValue(null) as ConfigEntry<bool>;
            _blacklist = AccessTools.Field(plT, "useBlacklist")?.GetValue(null) as ConfigEntry<bool>;
            _mBlack = AccessTools.Method(plT, "IsItemBlacklisted");
            _mUpgrade = AccessTools.Method(_recipeT, "IsUpgrade");
            _pBlackRecipe = AccessTools.Property(_recipeT, "IsOnBlacklist");
            object inst0 = AccessTools.Property(plT, "Instance")?.GetValue(null, null);
            _noStation = inst0 != null ? AccessTools.Field(plT, "noStation")?.GetValue(inst0) : null;

            // Only these members are required; localized description, max quality, drop type,
            // favourite flag, part quality, stations, favourite update and save, blacklist,
            // upgrade and cheat checks each have a fallback where they are used.
            _ok = _fInternal != null && _fPre != null && _fDesc != null && _fPrefab != null && _fType != null
                && _fResult != null && _fIngredient != null
                && _pKnown != null && _mIcon != null && _mTooltip != null && _mName != null && _mMod != null
                && _pIngredients != null && _pResults != null && _pStations != null && _fPartItem != null && _fPartAmount != null
                && _mIndexed != null && _mActive != null && _mGet != null;
            if (!_ok) return;

            try
            {
                // The handler only sets _dirty; if the event is missing or binding throws, after
                // the first Refresh only a language change causes another rebuild.
                idT.GetEvent("AfterUpdateKnownItems")?.AddEventHandler(null, (Action)(() => _dirty = true));
            }
            catch { }
        }

        public static Sprite IconOf(VItem v) { return _mIcon.Invoke(v.Raw, null) as Sprite; }

        /// <summary>
        /// One wrapper per raw object; this is what lets Stations dedupe with Contains and Collect
        /// match stations with ReferenceEquals.
        /// </summary>
        private static readonly Dictionary<object, VItem> Wrapped = new Dictionary<object, VItem>(4096);
        private static readonly List<VItem> Items = new List<VItem>(4096);
        private static bool _dirty = true;
        private static string _lang;
        private static bool _ok;

        public static VItem Wrap(object raw)
        {
            if (raw == null) return null;
            VItem v;
            // Fill runs only on first sight; afterwards only Refresh and SetFavorite change Known
            // or Fav on an existing wrapper.
            if (Wrapped.TryGetValue(raw, out v)) return v;
            v = new VItem { Raw = raw };
            Fill(v);
            Wrapped[raw] = v;
            return v;
        }

        private static void Fill(VItem v)
        {
            object o = v.Raw;
            v.Internal = (string)_fInternal.GetValue(o) ?? "";
            v.Pre = (string)_fPre.GetValue(o) ?? "";
            // A null primary name falls back to the internal name; the other missing strings
            // become empty.
            v.Name = (string)_mName.Invoke(o, null) ?? v.Internal;
            v.Mod = (string)_mMod.Invoke(o, null) ?? "";
            // The localized description is preferred whenever that field exists; otherwise the raw
            // description is used.
            v.Desc = _fLocDesc != null ? (string)_fLocDesc.GetValue(o) ?? "" : (string)_fDesc.GetValue(o) ?? "";
            v.Prefab = _fPrefab.GetValue(o) as GameObject;
            v.Type = Convert.ToInt32(_fType.GetValue(o));
            v.Max = _fMax != null ? Convert.ToInt32(_fMax.GetValue(o)) : 1;
            v.Drop = _fDrop != null ? _fDrop.GetValue(o).ToString() : "";
            v.Fav = _fFav != null && (bool)_fFav.GetValue(o);
            v.Known = (bool)_pKnown.GetValue(o, null);
            // Name, internal name and description are kept as one lower-case string, which
            // Ingredients also concatenates from ingredient items.
            v.Search = (v.Name + "\n" + v.Internal + "\n" + v.Desc).ToLowerInvariant();
        }

        public static bool Refresh()
        {
            // Returns false and changes nothing until the plugin is available and has indexed with
            // a local player present.
            if (!Available || !Indexed) return false;
            string stamp = Loc.Stamp;
            // With a list present, no dirty event and the same language stamp, there is nothing to
            // do.
            if (Items.Count > 0 && !_dirty && stamp == _lang) return false;
            // Example: the first call or a language change gives a full rebuild, while a dirty
            // event under the same stamp only re-reads flags.
            bool full = Items.Count == 0 || stamp != _lang;
            _lang = stamp;
            _dirty = false;
            if (full)
            {
                Items.Clear();
                // Clearing Wrapped means wrappers obtained before this rebuild are not the ones
                // the new cache hands out; names and descriptions are re-read for the new
                // language.
                Wrapped.Clear();
                foreach (object kv in (IEnumerable)_mActive.Invoke(null, null))
                {
                    // GetActiveItems is enumerated as key/value pairs whose type isn't known here,
                    // so Value is read through reflection.
                    VItem v = Wrap(kv.GetType().GetProperty("Value").GetValue(kv, null));
                    if (v != null) Items.Add(v);
                }
                Items.Sort((a, b) => string.Compare(a.Name, b.Name, StringComparison.CurrentCultureIgnoreCase));
            }
            else
            {
                // only the known set/favourites can change on AfterUpdateKnownItems
                for (int i = 0; i < Items.Count; i++)
                {
                    Items[i].Known = (bool)_pKnown.GetValue(Items[i].Raw, null);
                    Items[i].Fav = _fFav != null && (bool)_fFav.GetValue(Items[i].Raw);
                }
            }
            // Reached by both full and flag-only refreshes.
            Version++;
            return true;
        }

        public static VItem Find(string name)
        {
            if (!Available || string.IsNullOrEmpty(name)) return null;
            // Lookup goes through the plugin's GetItem, and the result is wrapped so repeated
            // finds return the same VItem.
            object o = _mGet.Invoke(null, new object[] { name });
            return o == null ? null : Wrap(o);
        }

        public static string Tooltip(VItem v, int quality)
        {
            var drop = v.Prefab ? v.Prefab.GetComponent<ItemDrop>() : null;
            if (drop)
            {
                try
                {
                    ItemDrop.ItemData data = drop.m_itemData;
                    // A missing drop prefab on the prefab's ItemDrop data is set to the prefab
                    // itself before the game's tooltip is built.
                    if (!data.m_dropPrefab) data.m_dropPrefab = v.Prefab;
                    // Quality is raised to at least 1; any exception falls back to the cached
                    // description.
                    return ItemDrop.ItemData.GetTooltip(data, Mathf.Max(1, quality), true, Game.m_worldLevel, -1, false);
                }
                catch { return v.Desc; }
            }
            // Items without an ItemDrop use the plugin's own tooltip, with the same quality floor
            // and description fallback.
            try { return (string)_mTooltip.Invoke(v.Raw, new object[] { Mathf.Max(1, quality) }) ?? v.Desc; }
            catch { return v.Desc; }
        }

        public static void SetFavorite(VItem v, bool on)
        {
            if (_mFavorite == null) return;
            // The plugin's state, the cached flag and, when the save method exists, the saved
            // favourites are all updated.
            _mFavorite.Invoke(v.Raw, new object[] { on });
            v.Fav = on;
            _mSave?.Invoke(null, null);
        }

        /// <summary>Concatenation of every ingredient name across this item's recipes (cached per item).</summary>
        public static string Ingredients(VItem v)
        {
            // An item with no recipes caches an empty string, which is not null, so it is also
            // computed only once.
            if (v.Ingredients != null) return v.Ingredients;
            var sb = new System.Text.StringBuilder(64);
            foreach (object rec in (IEnumerable)_fResult.GetValue(v.Raw))
            {
                System.Collections.IDictionary ing = (System.Collections.IDictionary)_pIngredients.GetValue(rec, null);
                foreach (DictionaryEntry kv in ing)
                    foreach (object p in (IEnumerable)kv.Value)
                    {
                        VItem x = Wrap(_fPartItem.GetValue(p));
                        if (x != null) sb.Append(x.Search).Append('\u0001');
                    }
            }
            return v.Ingredients = sb.ToString();
        }

        /// <summary>Unique workstations any of this item's recipes is crafted at (wrapped, sorted by name).</summary>
        public static List<VItem> Stations(VItem v)
        {
            var outp = new List<VItem>(8);
            if (_mStations == null) return outp;
            foreach (object p in (IEnumerable)_mStations.Invoke(v.Raw, null))
            {
                VItem s = Wrap(p);
                // Contains works by reference here because Wrap returns one wrapper per raw
                // station.
                if (s != null && !outp.Contains(s)) outp.Add(s);
            }
            outp.Sort((a, b) => string.Compare(a.Name, b.Name, StringComparison.CurrentCultureIgnoreCase));
            return outp;
        }

        public static void Recipes(VItem v, bool obtain, bool use, List<VRecipe> into, VItem station)
        {
            // Obtain recipes are added before use recipes, and Collect sorts each block
            // separately.
            into.Clear();
            if (obtain) Collect((IEnumerable)_fResult.GetValue(v.Raw), into, station, v);
            if (use) Collect((IEnumerable)_fIngredient.GetValue(v.Raw), into, station, v);
        }

        public static int Count(VItem v, bool obtain)
        {
            // Counts by enumerating the raw list, without building recipes or applying any filter.
            return Size((IEnumerable)(obtain ? _fResult : _fIngredient).GetValue(v.Raw));
        }
        private static int Size(IEnumerable e) { int c = 0; foreach (object o in e) c++; return c; }

        private static void Collect(IEnumerable recipes, List<VRecipe> into, VItem station, VItem target)
        {
            var seen = new HashSet<object>();
            var tmp = new List<KeyValuePair<int, VRecipe>>(32); // priority (lowest station level first) for display order
            // "No Station" is matched against the plugin's sentinel instance directly.
            bool wantNone = station != null && _noStation != null && station.Raw == _noStation;
            foreach (object r in recipes)
            {
                // Skips a recipe object already seen within this one list.
                if (!seen.Add(r)) continue;
                if (_pBlackRecipe != null && _blacklist != null && _blacklist.Value && (bool)_pBlackRecipe.GetValue(r, null)) continue;
                if (_mUpgrade != null)
                {
                    object[] args = { null };
                    // IsUpgrade reports the upgraded item through its out argument; upgrade
                    // recipes for any other item are dropped.
                    if ((bool)_mUpgrade.Invoke(r, args) && args[0] != target.Raw) continue;
                }
                var rec = new VRecipe();
                int priority = 0;
                foreach (object p in (IEnumerable)_pStations.GetValue(r, null))
                {
                    VPart pt = Part(p);
                    rec.Stations.Add(pt);
                    // Priority is the sum of station qualities: stations at levels 1 and 3 give 4,
                    // and no stations give 0, so lower-level recipes sort first.
                    priority += pt.Quality;
                }
                if (station != null)
                {
                    // The no-station match keeps recipes with no stations or whose first station
                    // has no item; any other station requires the first station to be that very
                    // wrapper, and only the first station is compared.
                    if (wantNone)
                    {
                        if (rec.Stations.Count != 0 && rec.Stations[0].Item != null) continue;
                    }
                    else if (rec.Stations.Count == 0 || !ReferenceEquals(rec.Stations[0].Item, station)) continue;
                }
                Groups((System.Collections.IDictionary)_pIngredients.GetValue(r, null), rec.In);
                Groups((System.Collections.IDictionary)_pResults.GetValue(r, null), rec.Out);
                tmp.Add(new KeyValuePair<int, VRecipe>(priority, rec));
            }
            tmp.Sort((x, y) => x.Key.CompareTo(y.Key));
            for (int i = 0; i < tmp.Count; i++) into.Add(tmp[i].Value);
        }

        private static void Groups(System.Collections.IDictionary src, List<VGroup> into)
        {
            bool multi = src.Count > 1;
            foreach (DictionaryEntry kv in src)
            {
                var g = new VGroup();
                string qual = kv.Key.ToString();
                // Example: a single "1x" group gets an empty label, a single "2x" group keeps
                // "2x", and with two or more groups every key is shown.
                g.Label = multi || qual != "1x" ? qual : ""; // hide the trivial single quality
                foreach (object p in (IEnumerable)kv.Value) g.Parts.Add(Part(p));
                into.Add(g);
            }
        }

        private static VPart Part(object p)
        {
            // Amount is kept as text, and quality defaults to 1 when the field is missing.
            return new VPart
            {
                Item = Wrap(_fPartItem.GetValue(p)),
                Amount = _fPartAmount.GetValue(p).ToString(),
                Quality = _fPartQuality != null ? Convert.ToInt32(_fPartQuality.GetValue(p)) : 1
            };
        }

        // ---- admin (public methods on live instances/statics) ----

        public static bool CanCheat
        {
            get
            {
                // Requires the cheating setting on and a local player; then either player or world
                // permission is enough, and a check that throws counts as no.
                if (_cheating == null || !_cheating.Value || !Player.m_localPlayer) return false;
                try
                {
                    return (_mCheatPlayer != null && (bool)_mCheatPlayer.Invoke(null, null))
                        || (_mCheatWorld != null && (bool)_mCheatWorld.Invoke(null, null));
                }
                catch { return false; }
            }
        }

        public static bool Spawn(VItem v, bool full)
        {
            Player p = Player.m_localPlayer;
            if (!p || !v.Prefab || !CanCheat) return false;
            var drop = v.Prefab.GetComponent<ItemDrop>();
            if (drop)
            {
                // A full spawn gives one maximum stack, otherwise a single item, and the picked-up
                // item's durability is set to its maximum.
                int n = full ? drop.m_itemData.m_shared.m_maxStackSize : 1;
                ItemDrop.ItemData d = p.PickupPrefab(v.Prefab, n, true);
                if (d != null) d.m_durability = d.GetMaxDurability();
                return d != null;
            }
            // Non-item prefabs are spawned only when they have a Character and creature cheats are
            // on, two units in front of the player.
            if (_cheatCreatures != null && _cheatCreatures.Value && v.Prefab.GetComponent<Character>())
            {
                UnityEngine.Object.Instantiate(v.Prefab, p.transform.position + p.transform.forward * 2f, Quaternion.identity);
                return true;
            }
            return false;
        }
    }

    /// <summary>Detects whether ZenUseItem is loaded and has patched the inventory right-click,
    /// and reads its use-item shortcut.</summary>
    public static class ZenUse
    {
        public const string Guid = "ZenDragon.ZenUseItem";

        /// <summary>
        /// -1 means not yet decided, 0 no and 1 yes; once 0 or 1 it is never checked again.
        /// </summary>
        private static int _on = -1;

        public static bool On
        {
            get
            {
                if (_on >= 0) return _on == 1;
                if (!Chainloader.PluginInfos.ContainsKey(Guid)) { _on = 0; return false; }
                // Nothing is cached on this path, so the check runs again once InventoryGui
                // exists.
                if (!InventoryGui.instance) return false; // retry on the next Use rebuild
                var pi = Harmony.GetPatchInfo(AccessTools.Method(typeof(InventoryGui), "OnRightClickItem"));
                // On only when the plugin with this Guid owns a Harmony patch on
                // InventoryGui.OnRightClickItem.
                _on = (pi != null && pi.Owners.Contains(Guid)) ? 1 : 0;
                return _on == 1;
            }
        }

        private static BepInEx.Configuration.ConfigEntry<BepInEx.Configuration.KeyboardShortcut> _key;
        public static BepInEx.Configuration.KeyboardShortcut Key
        {
            get
            {
                // The entry keyed "Inventory - Use Item" is cached once found; until then each
                // read searches the plugin's config again.
                if (_key == null && Chainloader.PluginInfos.TryGetValue(Guid, out PluginInfo pi) && pi.Instance != null)
                    foreach (var kv in pi.Instance.Config)
                        if (kv.Key.Key == "Inventory - Use Item" && kv.Value is BepInEx.Configuration.ConfigEntry<BepInEx.Configuration.KeyboardShortcut> e)
                            _key = e;
                // Without that entry, Mouse1 with LeftControl as modifier is returned.
                return _key != null ? _key.Value : new BepInEx.Configuration.KeyboardShortcut(KeyCode.Mouse1, KeyCode.LeftControl);
            }
        }
    }
}
