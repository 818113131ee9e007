/*
 * Adapts three storage mods through Harmony patches on types and methods found by name at runtime.
 * For QuickStackStore, postfixes on its two slot queries turn a false answer into true for the
 * local player's guarded or fixed cells. A postfix on its button and trash-can updates deactivates
 * those objects while Plugin.Active, and a prefix on its controller key handler skips it while
 * this mod's pad navigation is busy. Its quick stack and restock methods are kept so QssQuickStack
 * and QssRestock can call them. AzuAutoStore's favorite query and RunicStorage's protection query
 * share the ItemGuarded postfix. Every postfix only raises false to true, so the other mods' own
 * protections still apply.
 */
using System;
using System.Reflection;
using HarmonyLib;
using LanlaNia.Core;
using LanlaNia.Components;
using LanlaNia.Inv;
using UnityEngine;

namespace LanlaNia.Mods
{
    /// <summary>
    /// Quick-stack addons. QuickStackStore's equipment/quick-slot queries also answer yes for
    /// this mod's guarded and fixed cells, its buttons and trash can are hidden while this mod
    /// is active, and its quick stack and restock can be run from here. AzuAutoStore's favorite
    /// query also counts the guarded cells, so it never auto-stores them.
    /// </summary>
    public static class Stackers
    {
        /// <summary>
        /// Static field names in QuickStackStore's button renderer. A name that is not found leaves
        /// a null entry, which QssHide skips.
        /// </summary>
        private static readonly string[] QssButtons =
        {
            "storeAllButton", "quickStackToContainerButton", "sortContainerButton",
            "restockFromContainerButton", "sortInventoryButton", "quickStackAreaButton",
            "restockAreaButton", "favoritingTogglingButton"
        };

        /// <summary>QuickStackStore installed and its quick stack and restock were found.</summary>
        public static bool Qss { get; private set; }
        private static FieldInfo[] _qssButtons;
        private static FieldInfo _qssTrash;

        internal static void Probe(Harmony harmony)
        {
            // The two setups are independent: either mod can be present without the other.
            QuickStackStore(harmony);
            AzuAutoStore(harmony);
        }

        /// <summary>Guards QuickStackStore's two slot queries, hides its buttons and trash can,
        /// skips its gamepad keys while this mod's navigation is busy, and looks up its quick
        /// stack and restock.</summary>
        private static void QuickStackStore(Harmony harmony)
        {
            var compat = TypeLookup.Find("QuickStackStore.CompatibilitySupport");
            if (compat == null) return;
            var quick = AccessTools.Method(compat, "IsEquipOrQuickSlot", new[]
                { typeof(int), typeof(int), typeof(Vector2i) });
            var equip = AccessTools.Method(compat, "IsEquipSlot", new[]
                { typeof(int), typeof(int), typeof(Vector2i) });
            // Both slot queries are required before anything is patched; otherwise Qss stays
            // false.
            if (quick == null || equip == null) return;
            // Harmony binds itemPos by name to the query's Vector2i parameter, and __result to its
            // return value.
            harmony.Patch(quick, postfix: new HarmonyMethod(typeof(Stackers), nameof(QssGuarded)));
            harmony.Patch(equip, postfix: new HarmonyMethod(typeof(Stackers), nameof(QssFixed)));

            var renderer = TypeLookup.Find("QuickStackStore.ButtonRenderer");
            var trash = TypeLookup.Find("QuickStackStore.TrashModule");
            if (renderer != null)
            {
                _qssButtons = new FieldInfo[QssButtons.Length];
                for (int i = 0; i < QssButtons.Length; i++)
                    _qssButtons[i] = AccessTools.Field(renderer, QssButtons[i]);
            }
            // Trash can root, read as a static field; null when the trash module is absent.
            _qssTrash = trash != null ? AccessTools.Field(trash, "trashRoot") : null;
            var hide = new HarmonyMethod(typeof(Stackers), nameof(QssHide));
            // Each UI update is patched only if its nested type and method were both found.
            foreach (var drawn in new[]
            {
                AccessTools.Method(TypeLookup.Find("QuickStackStore.ButtonRenderer+MainButtonUpdate"), "UpdateInventoryGuiButtons"),
                AccessTools.Method(TypeLookup.Find("QuickStackStore.TrashModule+TrashItemsPatches"), "UpdateTrashCanUI")
            })
                if (drawn != null) harmony.Patch(drawn, postfix: hide);
            // skip its gamepad keys while this mod's pad navigation is busy
            var pad = AccessTools.Method(TypeLookup.Find("QuickStackStore.KeybindChecker+Player_Update_Patch"), "HandleControllerKeys");
            // The key handler is optional; without it QuickStackStore keeps its gamepad keys.
            if (pad != null)
                harmony.Patch(pad, prefix: new HarmonyMethod(typeof(Stackers), nameof(QssPad)));

            _qssStack = AccessTools.Method(TypeLookup.Find("QuickStackStore.QuickStackModule"), "DoQuickStack");
            _qssRestock = AccessTools.Method(TypeLookup.Find("QuickStackStore.RestockModule"), "DoRestock");
            // Qss is true only when both methods resolve. QssQuickStack and QssRestock should only
            // be called when it is.
            Qss = _qssStack != null && _qssRestock != null;

            // Logged as soon as the slot queries are patched, even if the buttons, trash can or
            // methods were not found.
            Plugin.Log.LogInfo("QuickStackStore detected: the equipment and quick rows, the quiver and locked cells are kept out of quick stack, store all and sort; restock still refills the quick slots.");
        }

        /// <summary>
        /// A prefix returning false skips the original. Example: while PadNav.Active is true,
        /// HandleControllerKeys does not run.
        /// </summary>
        private static bool QssPad() => !PadNav.Active && !PadNav.Crafting && !PadScope.Busy;

        private static void QssHide()
        {
            // While this mod is inactive, the buttons keep whatever state QuickStackStore's own
            // update gave them.
            if (!Plugin.Active) return;
            if (_qssButtons != null)
                for (int i = 0; i < _qssButtons.Length; i++)
                    if (_qssButtons[i]?.GetValue(null) is Component b && b) b.gameObject.SetActive(false);
            if (_qssTrash?.GetValue(null) is Component t && t) t.gameObject.SetActive(false);
        }

        private static MethodInfo _qssStack, _qssRestock;

        public static void QssQuickStack(Player p) => QssCall(_qssStack, p);
        public static void QssRestock(Player p) => QssCall(_qssRestock, p);

        /// <summary>
        /// Assumes a static method whose first parameter is the player. Later parameters get their
        /// declared defaults, or null. Example: (Player, bool = false) is called with [p, false].
        /// </summary>
        private static void QssCall(MethodInfo m, Player p)
        {
            var ps = m.GetParameters();
            var a = new object[ps.Length];
            a[0] = p;
            for (int i = 1; i < ps.Length; i++) a[i] = ps[i].HasDefaultValue ? ps[i].DefaultValue : null;
            m.Invoke(null, a);
        }

        /// <summary>
        /// A true answer is kept. A false one becomes true when the position is a guarded cell of
        /// the local player's inventory, whichever inventory QuickStackStore asked about.
        /// </summary>
        private static void QssGuarded(Vector2i itemPos, ref bool __result)
        {
            if (__result) return;
            var inv = Local;
            if (inv != null && Slots.Guarded(inv, itemPos.x, itemPos.y)) __result = true;
        }

        /// <summary>
        /// Same as QssGuarded, but for the equipment query and fixed cells.
        /// </summary>
        private static void QssFixed(Vector2i itemPos, ref bool __result)
        {
            if (__result) return;
            var inv = Local;
            if (inv != null && Slots.Fixed(inv, itemPos.x, itemPos.y)) __result = true;
        }

        private static void AzuAutoStore(Harmony harmony)
        {
            var cfg = TypeLookup.Find("AzuAutoStore.Patches.Favoriting.UserConfig");
            var favorited = cfg != null ? AccessTools.Method(cfg, "IsItemNameOrSlotFavorited",
                new[] { typeof(ItemDrop.ItemData) }) : null;
            // Missing type or method means AzuAutoStore is absent, and nothing is patched.
            if (favorited == null) return;
            harmony.Patch(favorited, postfix: new HarmonyMethod(typeof(Stackers), nameof(ItemGuarded)));
            Plugin.Log.LogInfo("AzuAutoStore detected: the equipment and quick rows, the quiver and locked cells are never auto-stored.");
        }

        /// <summary>RunicStorage checks IsProtected once per item, so guarding that one query
        /// keeps the guarded cells out of its quick stack, store all and consolidate.</summary>
        internal static void RunicStorage(Harmony harmony, Type actions)
        {
            // A null actions type skips the lookup, so RunicStorage is left unpatched.
            var m = actions?.GetMethod("IsProtected",
                BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic);
            if (m == null) return;
            harmony.Patch(m, postfix: new HarmonyMethod(typeof(Stackers), nameof(ItemGuarded)));
            Plugin.Log.LogInfo("RunicStorage: the equipment and quick rows, the quiver and locked cells are kept out of quick stack, store all and consolidate.");
        }

        /// <summary>
        /// Rules: an existing true answer is kept, a null item is left alone, and only an item
        /// actually in the local inventory is checked, at its own grid position.
        /// </summary>
        private static void ItemGuarded(ItemDrop.ItemData item, ref bool __result)
        {
            if (__result || item == null) return;
            var inv = Local;
            if (inv != null && inv.ContainsItem(item) && Slots.Guarded(inv, item.m_gridPos.x, item.m_gridPos.y))
                __result = true;
        }

        /// <summary>
        /// Null when there is no local player, so every postfix then leaves the original answer
        /// unchanged.
        /// </summary>
        private static Inventory Local => Player.m_localPlayer ? Player.m_localPlayer.GetInventory() : null;
    }
}
