using System;
using System.Linq;
using System.Reflection;
using BepInEx.Configuration;
using HarmonyLib;
using Object = UnityEngine.Object;
using UnityEngine;
using UnityEngine.UI;
using LanlaNia.Components;
using LanlaNia.Core;
using LanlaNia.Mods.EpicMerchant;
using LanlaNia.Theme;

// The enchanting table. EpicLoot's window is patched where it starts, where its dialogs show, and
// where its rows refresh, so our view is attached to it and kept in step with it.
namespace LanlaNia.Mods
{
    /// <summary>
    /// Hooks EpicLoot's enchanting table and its dialogs by type name through Harmony. A missing
    /// type or method skips only the patch that needs it, except the table UI and its Start;
    /// without those no patch at all is installed.
    /// </summary>
    public static class EnchantHooks
    {
        private static bool _done;

        public static void Probe(Harmony harmony)
        {
            // The flag is set before any patching, so a second call returns at once and no method
            // receives the same patch twice.
            if (_done) return;
            _done = true;

            Type table = TypeLookup.Find("EpicLoot_UnityLib.EnchantingTableUI");
            // Every later patch, including the merchant and temper hooks, depends on this type
            // being present.
            if (table == null) return;

            MethodInfo start = AccessTools.Method(table, "Start");
            if (start == null) return;
            harmony.Patch(start, postfix: new HarmonyMethod(typeof(EnchantHooks), nameof(AfterStart)));

            Type successT = TypeLookup.Find("EpicLoot.Crafting.CraftSuccessDialog");
            MethodInfo successShow = successT != null ? AccessTools.Method(successT, "Show") : null;
            if (successShow != null)
                harmony.Patch(successShow, postfix: new HarmonyMethod(typeof(EnchantHooks), nameof(AfterSuccess)));

            // Create's returned dialog reaches Unhide as __result.
            MethodInfo successCreate = successT != null ? AccessTools.Method(successT, "Create") : null;
            if (successCreate != null)
                harmony.Patch(successCreate, postfix: new HarmonyMethod(typeof(EnchantHooks), nameof(Unhide)));

            Type aug = TypeLookup.Find("EpicLoot.Crafting.AugmentHelper");
            MethodInfo augDlg = aug != null ? AccessTools.Method(aug, "CreateAugmentChoiceDialog") : null;
            // The augment choice dialog gets the same visibility treatment as the success dialog.
            if (augDlg != null)
                harmony.Patch(augDlg, postfix: new HarmonyMethod(typeof(EnchantHooks), nameof(Unhide)));

            // Inventory slots get no magic item background from the mod.
            Type magicApi = TypeLookup.Find("EpicLoot.API");
            MethodInfo magicBg = magicApi != null ? AccessTools.Method(magicApi, "ApplyMagicItemBackground") : null;
            if (magicBg != null)
                harmony.Patch(magicBg, prefix: new HarmonyMethod(typeof(EnchantHooks), nameof(NoMagicBackground)));

            Type augChoice = TypeLookup.Find("EpicLoot.Crafting.AugmentChoiceDialog");
            MethodInfo augShow = augChoice != null ? AccessTools.Method(augChoice, "Show") : null;
            if (augShow != null)
                harmony.Patch(augShow, postfix: new HarmonyMethod(typeof(EnchantHooks), nameof(AfterAugment)));

            // The mod calls ZInput.GetJoyRightStickY(bool); where this game version lacks that overload,
            // gamepad checks are switched off while the table is open with a mouse.
            if (AccessTools.Method(typeof(ZInput), nameof(ZInput.GetJoyRightStickY), new[] { typeof(bool) }) == null)
            {
                // This prefix is installed only when the bool overload is absent; otherwise
                // IsGamepadActive is left untouched.
                MethodInfo active = AccessTools.Method(typeof(ZInput), nameof(ZInput.IsGamepadActive));
                if (active != null)
                    harmony.Patch(active, prefix: new HarmonyMethod(typeof(EnchantHooks), nameof(NoGamepadInTable)));
                Plugin.Log.LogInfo("EpicLoot enchanting table: gamepad checks are suppressed while the table is open with a mouse "
                    + "(the mod calls ZInput.GetJoyRightStickY(bool), which this game version does not have).");
            }

            // A refreshed list row marks our matching row for repainting.
            Type rowT = TypeLookup.Find("EpicLoot_UnityLib.MultiSelectItemListElement");
            MethodInfo rowRefresh = rowT != null ? AccessTools.Method(rowT, "Refresh") : null;
            if (rowRefresh != null)
                harmony.Patch(rowRefresh, postfix: new HarmonyMethod(typeof(EnchantHooks), nameof(AfterRefresh)));

            // The merchant page: OnEnable of the panel and Show of its success dialog.
            Type mtT = Mer.PanelT;
            MethodInfo mtEnable = mtT != null ? AccessTools.Method(mtT, "OnEnable") : null;
            if (mtEnable != null)
                harmony.Patch(mtEnable, postfix: new HarmonyMethod(typeof(MerchantView), nameof(MerchantView.OnPanelEnable)));

            Type mdT = Mer.SuccessT;
            MethodInfo mdShow = mdT != null ? AccessTools.Method(mdT, "Show") : null;
            if (mdShow != null)
                harmony.Patch(mdShow, prefix: new HarmonyMethod(typeof(MerchantView), nameof(MerchantView.OnSuccessShow)));

            // Temper panel: repaint whenever it is shown.
            Type tempT = TypeLookup.Find("EpicLoot.TemperPanel");
            MethodInfo tempShow = tempT != null ? AccessTools.Method(tempT, "Show") : null;
            if (tempShow != null)
                harmony.Patch(tempShow, postfix: new HarmonyMethod(typeof(TemperView), nameof(TemperView.OnShown)));

            // On hot reload an existing window is torn down, so the next one is built fresh and
            // its Start postfix attaches our view.
            if (HotReload.On) Reset();
        }

        // Start runs once, the first time the menu opens — by which time its settings are real.
        private static void AfterStart(MonoBehaviour __instance) { if (Plugin.Active) Mods.EnchantTable.TableView.Attach(__instance); }

        // Builds the mod's window ahead of time, while the world loads, and leaves it hidden.
        public static void Prewarm()
        {
            // Does nothing unless EpicLoot is loaded, the plugin is active and the table UI type
            // was found.
            if (!EpicLoot.On || !Plugin.Active || EnchantTable.El.Table == null) return;
            try
            {
                Type ui = EnchantTable.El.Table;
                PropertyInfo instance = ui.GetProperty("instance", BindingFlags.Public | BindingFlags.Static);
                // A window that already exists is kept as it is.
                if (instance != null && instance.GetValue(null, null) != null) return;

                MethodInfo prepare = AccessTools.Method(ui, "PrepareForWorld");
                // When the mod provides PrepareForWorld, that call does the building and the
                // manual path below is skipped.
                if (prepare != null) { prepare.Invoke(null, null); return; }

                Type designT = TypeLookup.Find("EpicLoot_UnityLib.EnchantingTable");
                GameObject piece = ZNetScene.instance ? ZNetScene.instance.GetPrefab("piece_enchantingtable") : null;
                Component iface = piece && designT != null ? piece.GetComponent(designT) : null;
                // The manual path needs both the table piece prefab and its EnchantingTable
                // component; if either is missing, nothing is built.
                if (!iface) return;
                AccessTools.Method(ui, "CreateUI")?.Invoke(null, new object[] { iface });
                ui.GetMethod("Hide", BindingFlags.Public | BindingFlags.Static)?.Invoke(null, null);
                object w = instance != null ? instance.GetValue(null, null) : null;
                var hidden = w != null ? AccessTools.Field(ui, "_hiddenFrames") : null;
                // The window is read back through instance after Hide, and _hiddenFrames is set
                // only when both the window and the field exist.
                if (hidden != null) hidden.SetValue(w, 100);
            }
            catch (Exception ex) { Plugin.Log.LogWarning("TalmeVik UI: could not pre-build the enchanting table window: " + ex.Message); }
        }

        /// <summary>
        /// Detaches each UpgradeTableUI row's Refresh from the source table's
        /// OnAnyFeatureLevelChanged, so the table stops calling into rows of a destroyed window. A
        /// delegate built from the same target and method compares equal to the subscribed one,
        /// which lets the removal match. Inactive rows are included.
        /// </summary>
        private static void Unsubscribe(Type uiType, Component ui)
        {
            try
            {
                object table = uiType.GetProperty("SourceTable", BindingFlags.Public | BindingFlags.Instance)?.GetValue(ui, null);
                if (table == null) return;
                EventInfo accuracy = table.GetType().GetEvent("OnAnyFeatureLevelChanged");
                Type upgradeT = TypeLookup.Find("EpicLoot_UnityLib.UpgradeTableUI");
                MethodInfo refresh = upgradeT != null ? AccessTools.Method(upgradeT, "Refresh") : null;
                if (accuracy == null || refresh == null) return;
                foreach (Component row in ui.GetComponentsInChildren(upgradeT, true))
                    accuracy.RemoveEventHandler(table, Delegate.CreateDelegate(accuracy.EventHandlerType, row, refresh));
            }
            catch (Exception ex) { Plugin.Log.LogWarning("TalmeVik UI: could not release the enchanting table events: " + ex.Message); }
        }

        /// <summary>
        /// Order matters here. Handlers are released while the rows still exist, then the window is
        /// hidden and destroyed, and only then is instance cleared so that later checks see no
        /// window.
        /// </summary>
        public static void Reset()
        {
            Type ui = TypeLookup.Find("EpicLoot_UnityLib.EnchantingTableUI");
            if (ui == null) return;
            PropertyInfo instance = ui.GetProperty("instance", BindingFlags.Public | BindingFlags.Static);
            Component window = instance?.GetValue(null, null) as Component;
            if (!window) return;

            Unsubscribe(ui, window);
            // A failing Hide is ignored so that the destroy still happens.
            try { ui.GetMethod("Hide", BindingFlags.Public | BindingFlags.Static)?.Invoke(null, null); } catch (Exception) { }
            Object.DestroyImmediate(window.gameObject);
            instance.SetValue(null, null, null);
        }

        // Marks our row for the refreshed list element as needing a repaint.
        private static void AfterRefresh(MonoBehaviour __instance)
        {
            Mods.EnchantTable.RowView row;
            // Rows are keyed by the list element's instance ID; an element without a row of ours
            // is ignored.
            if (Mods.EnchantTable.RowView.ByElement.TryGetValue(__instance.GetInstanceID(), out row)) row.Dirty = true;
        }

        // Success dialogs that belong to the merchant panel are left to the merchant page.
        private static void AfterSuccess(MonoBehaviour __instance, ItemDrop.ItemData item)
        {
            Transform parent = __instance ? __instance.transform.parent : null;
            // A dialog parented under the merchant panel returns here and never reaches
            // SuccessView.
            if (parent && Mer.PanelT != null && parent.GetComponent(Mer.PanelT))
                return;
            if (EpicLoot.TableOurs && item != null) SuccessView.Requested(__instance, item);
        }

        // A dialog created with a fully transparent CanvasGroup is made visible and interactive.
        private static void Unhide(Component __result)
        {
            CanvasGroup group = __result ? __result.GetComponent<CanvasGroup>() : null;
            // Only a fully transparent dialog is changed; one already visible keeps its own group
            // settings.
            if (!group || group.alpha > 0f) return;
            group.alpha = 1f;
            group.blocksRaycasts = true;
            group.interactable = true;
        }

        // After the augment choice dialog shows, our own view is requested for the item.
        private static void AfterAugment(MonoBehaviour __instance, ItemDrop.ItemData fromItem)
        {
            if (EpicLoot.TableOurs && fromItem != null) SuccessView.RequestedAugment(__instance, fromItem);
        }

        // Inventory slots report the background as applied without the mod changing them.
        private static bool NoMagicBackground(GameObject slotRoot, bool inventoryGrid, ref bool __result)
        {
            // Returning true runs the mod's method as usual. Non-grid calls, slots without an
            // InventoryElement and an inactive plugin all keep the mod's background.
            if (!Plugin.Active || !inventoryGrid || !slotRoot || !slotRoot.GetComponent<InventoryElement>()) return true;
            __result = true;
            // Returning false skips the original; the caller still receives true.
            return false;
        }

        private static bool NoGamepadInTable(ref bool __result)
        {
            // IsGamepadActive reports false only while our table view is active and the mouse is
            // in use; in every other case the original answers.
            if (!Mods.EnchantTable.TableView.Active || !ZInput.IsMouseActive()) return true;
            __result = false;
            return false;
        }
    }
}
