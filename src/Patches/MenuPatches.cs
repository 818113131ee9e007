/*
 * Hooks the pause menu in several ways. It guards Esc on the connection stats panel, builds a
 * plugin menu view lazily and prewarms a settings skin. On a non-dedicated instance with the
 * plugin inactive, it adds an extra button that opens the plugin's own settings. The Update
 * postfix either ticks the join toast or maintains that button, then builds or ticks the view and
 * warms the skin. Build and warm failures are logged and set flags that stop retries until
 * OnDestroy clears them along with the view and the button.
 */
using System;
using BepInEx.Logging;
using HarmonyLib;
using UnityEngine;
using UnityEngine.UI;
using TMPro;
using LanlaNia.Core;
namespace LanlaNia.Patches
{
    // Own pause menu view and settings skin; an extra entry opens the plugin's own settings.
    [HarmonyPatch(typeof(Menu))]
    public static class MenuPatches
    {
        /// <summary>
        /// Reflected private settings instance. OnSettingsPre defers to vanilla once it is set, and
        /// OnSettings hands it to the skin.
        /// </summary>
        static readonly AccessTools.FieldRef<Menu, GameObject>
            SettingsInstance = AccessTools.FieldRefAccess<Menu, GameObject>("m_settingsInstance");

        static Hud.MenuView _view;
        static bool _failed;
        /// <summary>
        /// Set when warming or opening the skin throws; stops further Warm calls until OnDestroy.
        /// </summary>
        static bool _warmFailed;
        static Button _vanillaBtn;

        // Esc on the connection stats panel closes it without also opening the menu.
        [HarmonyPrefix, HarmonyPatch(nameof(Menu.Update))]
        static bool UpdatePre(Menu __instance)
        {
            // With the menu already shown, vanilla handles input unchanged.
            if (__instance.m_root.gameObject.activeSelf) return true;
            if (Overlays.StatsOpen() && Overlays.EscDown())
            {
                Overlays.CloseStats();
                // Recording the frame makes the original Update skip for the rest of this frame,
                // so the same press does not also open the menu.
                Overlays.EscFrame = Time.frameCount;
            }
            return !(Overlays.EscFrame == Time.frameCount);
        }

        // Extra entry for the plugin's own settings, placed after the vanilla Settings button.
        static void VanillaEntry(Menu menu)
        {
            // Nothing happens while the menu is hidden or has no Settings button to copy.
            if (!menu.m_root.gameObject.activeSelf || !menu.m_settingsButton) return;
            if (!_vanillaBtn)
            {
                Button src = menu.m_settingsButton;
                _vanillaBtn = UnityEngine.Object.Instantiate(src, src.transform.parent);
                _vanillaBtn.name = "LanlaNia_Settings";
                _vanillaBtn.transform.SetSiblingIndex(src.transform.GetSiblingIndex() + 1);
                // A fresh click event replaces the one copied from the vanilla button, so the
                // clone runs only the listener added below.
                _vanillaBtn.onClick = new Button.ButtonClickedEvent();
                _vanillaBtn.onClick.AddListener(() =>
                {
                    // The menu closes first; if InventoryGuiPatches.Settings is null, only the
                    // close happens.
                    menu.OnClose();
                    InventoryGuiPatches.Settings?.OpenAlone();
                });
            }
            if (!_vanillaBtn.gameObject.activeSelf) _vanillaBtn.gameObject.SetActive(true);
            TMP_Text txt = _vanillaBtn.GetComponentInChildren<TMP_Text>(true);
            // The label is rewritten only when it differs from Loc.MenuOwnSettings.
            if (txt && txt.text != Loc.MenuOwnSettings) txt.text = Loc.MenuOwnSettings;
        }


        [HarmonyPostfix, HarmonyPatch(nameof(Menu.Update))]
        static void Update(Menu __instance)
        {
            // Active: tick the join toast. Inactive client: maintain the extra entry. Inactive
            // dedicated: hide any existing entry.
            if (Plugin.Active) Hud.JoinToast.Tick();
            else if (!Plugin.Dedicated) VanillaEntry(__instance);
            else if (_vanillaBtn) _vanillaBtn.gameObject.SetActive(false);

            // While active, the extra entry stays hidden.
            if (Plugin.Active && _vanillaBtn && _vanillaBtn.gameObject.activeSelf)
                _vanillaBtn.gameObject.SetActive(false);

            if (_view == null)
            {
                // No build after a failure, before the HUD root exists, or while inactive. Once
                // built, the view keeps ticking even if the plugin later becomes inactive.
                if (_failed || !Hud.HudRoot.Built || !Plugin.Active) return;
                try { _view = new Hud.MenuView(__instance); }
                catch (Exception e) { Plugin.Log.LogError("Menu build failed: " + e); _failed = true; return; }
            }
            bool active = Prefs.Menu.Active;
            _view.Tick(active);
            // Warm is called on every Update while the menu preference is on and no warm or open
            // has failed.
            if (!active || _warmFailed) return;
            try { Hud.SettingsSkin.Warm(__instance); }
            catch (Exception e) { Plugin.Log.LogError("Settings prewarm failed: " + e); _warmFailed = true; Hud.SettingsSkin.Forget(); }
        }

        // Settings open through the skin when it can; otherwise vanilla opens them.
        [HarmonyPrefix, HarmonyPatch(nameof(Menu.OnSettings))]
        static bool OnSettingsPre(Menu __instance)
        {
            // Vanilla opens the settings when the preference is off, the HUD root is missing or a
            // settings instance already exists. Otherwise a true result from Open skips vanilla.
            if (!Prefs.Menu.Active || !Hud.HudRoot.Built || SettingsInstance(__instance)) return true;
            try { return !Hud.SettingsSkin.Open(__instance); }
            catch (Exception e)
            {
                Plugin.Log.LogError("Settings open failed: " + e);
                _warmFailed = true;
                Hud.SettingsSkin.Forget();
                // After a failure, vanilla still runs unless a settings instance exists by then.
                return !SettingsInstance(__instance);
            }
        }

        [HarmonyPostfix, HarmonyPatch(nameof(Menu.OnSettings))]
        static void OnSettings(Menu __instance)
        {
            // Whichever path opened the settings, the skin is attached to the resulting instance.
            if (Prefs.Menu.Active && Hud.HudRoot.Built) Hud.SettingsSkin.Attach(SettingsInstance(__instance));
        }

        [HarmonyPostfix, HarmonyPatch(nameof(Menu.OnDestroy))]
        static void OnDestroy()
        {
            // Clearing both failure flags here lets the next menu instance retry building and
            // warming.
            _view = null;
            _vanillaBtn = null;
            _failed = false;
            _warmFailed = false;
            Hud.SettingsSkin.Forget();
        }
    }
}
