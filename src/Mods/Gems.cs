/*
 * Reaches private nested classes of Jewelcrafting's GemStones type through reflection and lets
 * callers drive its Socket crafting tab, sockets window and socket icons. Probe runs once and
 * caches field and method handles. It records failure by leaving the tab field null, so each
 * public member that goes through Probe or On falls back to null, false or no action when anything
 * is missing. The tab counts as selected while its button is not interactable. BuildList and Show
 * call the plugin's own methods directly and invert their bool result, while GemTier caches tiers
 * per item name.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using UnityEngine;
using UnityEngine.UI;

namespace LanlaNia.Mods
{
    /// <summary>
    /// Reads Jewelcrafting: the <c>Socket</c> tab of the crafting panel, the
    /// sockets window and the socket icons on an item. Every one of them is a
    /// private class of that plugin, so they are reached through reflection.
    /// </summary>
    public static class Gems
    {
        public const int MaxIcons = 11;

        private static bool _probed;
        private static FieldInfo _tab, _icons, _button, _openInv, _openEq;
        private static MethodInfo _close, _open, _list;
        private static PropertyInfo _itemDataProp;
        private static UnityEngine.UI.Button _tabButton;

        private static bool Probe()
        {
            // Later calls reuse the first result: a null _tab marks a failed probe, because the
            // failure branch below clears it.
            if (_probed) return _tab != null;
            // The flag is set before Jewelcrafting is checked, so a false from any later step is
            // remembered too and the lookup is not repeated.
            _probed = true;
            if (!Jewels.On) return false;

            Type gems = LanlaNia.Core.TypeLookup.Find("Jewelcrafting.GemStones");
            if (gems == null) return false;
            const BindingFlags all = BindingFlags.Public | BindingFlags.NonPublic;

            Type nested(string n) { return gems.GetNestedType(n, all); }
            Type tabPatch = nested("AddSocketAddingTab");
            Type icons = nested("AddSocketIcons");
            Type fakeInv = nested("AddFakeSocketsContainer");
            Type fakeClose = nested("CloseFakeSocketsContainer");
            Type fakeOpen = nested("OpenFakeSocketsContainer");
            Type recipes = nested("AddItemsToRecipeList");
            if (tabPatch == null || icons == null || fakeInv == null
                || fakeClose == null || fakeOpen == null || recipes == null) return false;

            _tab = AccessTools.Field(tabPatch, "tab");
            _icons = AccessTools.Field(icons, "socketIcons");
            _button = AccessTools.Field(icons, "socketingButton");
            _openInv = AccessTools.Field(fakeInv, "openInventory");
            _openEq = AccessTools.Field(fakeInv, "openEquipment");
            _close = AccessTools.Method(fakeClose, "Prefix");
            _open = AccessTools.Method(fakeOpen, "Open");
            _list = AccessTools.Method(recipes, "Prefix");

            // Any missing member voids the whole set, and clearing _tab is enough for that, since
            // the cached answer above tests only _tab.
            if (_tab == null || _icons == null || _button == null || _openInv == null
                || _openEq == null || _close == null || _open == null || _list == null)
            {
                _tab = null;
                Plugin.Log.LogWarning("Jewelcrafting: its socket classes were not found, "
                    + "the crafting panel has no Socket tab and the socket window stays vanilla.");
                return false;
            }
            // ItemData is read from the declared type of openEquipment; Sockets uses it to get the
            // item the window was opened over.
            _itemDataProp = _openEq.FieldType.GetProperty("ItemData");
            return true;
        }

        public static bool On => Probe();

        /// <summary>
        /// The tab field is static, so it is read with a null target; the result is null when the
        /// probe failed or the field holds no Transform.
        /// </summary>
        private static Transform TabRoot => Probe() ? _tab.GetValue(null) as Transform : null;

        public static GameObject Tab
        {
            get { Transform t = TabRoot; return t ? t.gameObject : null; }
        }

        public static bool TabAvailable
        {
            get { Transform t = TabRoot; return t && t.gameObject.activeSelf; }
        }

        /// <summary>
        /// True only while the tab is shown and its button is not interactable, which is how a
        /// selected tab reads. The button is fetched once, and fetched again when Unity reports the
        /// cached one destroyed.
        /// </summary>
        public static bool Open
        {
            get
            {
                Transform t = TabRoot;
                if (!t || !t.gameObject.activeSelf) return false;
                if (!_tabButton) _tabButton = t.GetComponent<UnityEngine.UI.Button>();
                return _tabButton && !_tabButton.interactable;
            }
        }

        /// <summary>
        /// Direct handles to InventoryGui's private craft timer and CloseContainer, resolved once
        /// when the class is first used.
        /// </summary>
        private static readonly AccessTools.FieldRef<InventoryGui, float> Timer
            = AccessTools.FieldRefAccess<InventoryGui, float>("m_craftTimer");
        private static readonly Action<InventoryGui> Close
            = AccessTools.MethodDelegate<Action<InventoryGui>>(
                AccessTools.Method(typeof(InventoryGui), "CloseContainer"));

        /// <summary>
        /// A hash of what the socket icons show, whether the socketing button is
        /// shown and the craft type text.
        /// </summary>
        public static int Signature(InventoryGui gui)
        {
            // The hash starts at 17 and folds in each active icon's sprite instance id, or the
            // icon's index plus one when it has no sprite, then the button flag and the craft text
            // hash. Example: only icon 0 active without a sprite, button and text hidden: 17*31+1
            // = 528, then 528*31 = 16368, then 16368*31 = 507408.
            GameObject[] icons = Icons;
            int h = 17;
            if (icons != null)
            {
                for (int i = 0; i < icons.Length; i++)
                {
                    if (!icons[i] || !icons[i].activeSelf) continue;
                    Image img = icons[i].GetComponent<Image>();
                    h = h * 31 + (img && img.sprite ? img.sprite.GetInstanceID() : i + 1);
                }
            }
            UnityEngine.UI.Button b = SocketButton;
            TMPro.TMP_Text t = gui.m_itemCraftType;
            h = h * 31 + (b && b.gameObject.activeSelf ? 1 : 0);
            return h * 31 + (t && t.gameObject.activeSelf ? t.text.GetHashCode() : 0);
        }

        /// <summary>Selects the Socket tab the way a click on it would.</summary>
        public static void Select()
        {
            Transform t = TabRoot;
            if (!t) return;
            // Raising onClick runs the same handlers a mouse click would, so the plugin changes
            // the tab state itself.
            t.GetComponent<UnityEngine.UI.Button>().onClick.Invoke();
        }

        /// <summary>
        /// Undoes the selection when leaving the panel.
        /// </summary>
        public static void Leave(InventoryGui gui)
        {
            Transform t = TabRoot;
            if (!t || !Open) return;
            // Making the button interactable again is what makes Open read false afterwards.
            t.GetComponent<UnityEngine.UI.Button>().interactable = true;
            Timer(gui) = -1f;
        }

        /// <returns>
        /// Whether the mod's recipe list prefix asked to skip the vanilla list.
        /// </returns>
        public static bool BuildList(InventoryGui gui)
        {
            // The plugin's recipe-list method is only called while the Socket tab is selected.
            if (!Open) return false;
            Args1[0] = gui;
            // Args1 is a shared buffer, reused so that no argument array is allocated per call.
            object ret = _list.Invoke(null, Args1);
            // A Harmony prefix returns false to skip the original method, so true here means the
            // caller should skip the vanilla recipe list.
            return !(bool)ret;
        }

        public static GameObject[] Icons => On ? _icons.GetValue(null) as GameObject[] : null;

        public static UnityEngine.UI.Button SocketButton => On ? _button.GetValue(null) as UnityEngine.UI.Button : null;

        public static void OpenWindow()
        {
            UnityEngine.UI.Button b = SocketButton;
            if (b) b.onClick.Invoke();
        }

        /// <summary>Opens the sockets window over an item.</summary>
        public static bool Show(InventoryGui gui, ItemDrop.ItemData item)
        {
            if (!On) return false;
            Args2[0] = gui;
            Args2[1] = item;
            // The result is inverted as in BuildList, so a false from the plugin comes back as
            // true.
            object ret = _open.Invoke(null, Args2);
            return !(bool)ret;
        }

        /// <returns>The jewel's tier, -1 when it is not one.</returns>
        public static int GemTier(ItemDrop.ItemData item)
        {
            // A null item, or Jewelcrafting not loaded, gives -1 without touching the cache.
            if (!Jewels.On || item?.m_shared == null) return -1;
            string key = item.m_shared.m_name;
            // Results are cached by the shared item name, -1 included, so the reflective read in
            // ReadTier runs once per name.
            if (Tiers.TryGetValue(key, out int t)) return t;
            t = ReadTier(key);
            Tiers[key] = t;
            return t;
        }

        private static FieldInfo _infos;
        private static FieldInfo _gemTier;

        private static int ReadTier(string key)
        {
            // GemInfos is resolved on first need; while it cannot be found, each uncached name
            // looks it up again.
            if (_infos == null)
            {
                Type setup = LanlaNia.Core.TypeLookup.Find("Jewelcrafting.GemStoneSetup");
                _infos = setup != null ? AccessTools.Field(setup, "GemInfos") : null;
            }
            object infos = _infos?.GetValue(null);
            // Through the non-generic IDictionary indexer, a missing key yields null rather than
            // throwing, and null maps to -1.
            object gem = (infos as System.Collections.IDictionary)?[key];
            if (gem == null) return -1;
            // The Tier field is taken from the first gem's runtime type and reused for every later
            // gem.
            if (_gemTier == null) _gemTier = gem.GetType().GetField("Tier");
            return _gemTier != null ? (int)_gemTier.GetValue(gem) : -1;
        }

        /// <summary>
        /// The sockets inventory and the item it was opened over.
        /// </summary>
        public static Inventory Sockets(out ItemDrop.ItemData equipment)
        {
            equipment = null;
            if (!On) return null;
            // Both the open equipment object and its item must be present; otherwise the method
            // returns null with equipment left null.
            object eq = _openEq.GetValue(null);
            if (eq == null) return null;
            equipment = _itemDataProp.GetValue(eq, null) as ItemDrop.ItemData;
            if (equipment == null) return null;
            return _openInv.GetValue(null) as Inventory;
        }

        /// <summary>
        /// Closes the mod's fake container, then the container window.
        /// </summary>
        public static void CloseWindow(InventoryGui gui)
        {
            if (!On) return;
            Args1[0] = gui;
            // The plugin's close method runs first, then the vanilla CloseContainer, the order
            // Harmony uses for a prefix. Its return value is ignored, so the vanilla close always
            // runs.
            _close.Invoke(null, Args1);
            Close(gui);
        }

        /// <summary>
        /// Argument buffers shared by the reflective calls above; they keep the last passed
        /// references until the next call overwrites them.
        /// </summary>
        private static readonly object[] Args1 = new object[1];
        private static readonly object[] Args2 = new object[2];
        private static readonly Dictionary<string, int> Tiers = new Dictionary<string, int>(32);
    }
}
