/*
 * Harmony postfixes on the start menu that replace its views. The first Update with the plugin
 * active and a main menu present builds the main view. The panel views are built once the main
 * menu preference is on, and the views are ticked every frame after that. Any exception during a
 * build or tick sets _failed, which stops all later Update work until OnDestroy clears the state
 * for the next menu instance. The other postfixes restyle the changelog, credits, settings popup
 * and EULA window when those open.
 */
using System;
using System.Diagnostics;
using HarmonyLib;
using UnityEngine;
using UnityEngine.UI;

namespace LanlaNia.Patches;

[HarmonyPatch(typeof(FejdStartup))]
public static class StartMenuPatches
{
    private static LanlaNia.Hud.MainMenuView? _view;
    private static LanlaNia.Hud.CharSelectView? _chars;
    private static LanlaNia.Hud.StartGameView? _worlds;
    private static LanlaNia.Hud.NewCharView? _newChar;
    private static LanlaNia.Hud.MenuDialogs? _dialogs;
    /// <summary>
    /// Set by any build or tick exception; Update returns early while it is true, and only
    /// OnDestroy clears it.
    /// </summary>
    private static bool _failed;
    /// <summary>
    /// Marks that the panel views have been built, or their build was tried, so they are built at
    /// most once per menu instance even if the preference is later turned off.
    /// </summary>
    private static bool _inner;

    [HarmonyPostfix, HarmonyPatch("Update")]
    private static void Update(FejdStartup __instance)
    {
        // _view is null on the first frame and again after OnDestroy, so this block runs once per
        // menu instance unless a failure blocks it.
        if (_view == null)
        {
            if (_failed || !Plugin.Active || !__instance.m_mainMenu) return;
            try
            {
                // Fonts are taken from the version label's font only when they were not already
                // created earlier.
                if (!Theme.Fonts.Early && __instance.m_versionLabel)
                    Theme.Fonts.Create(__instance.m_versionLabel.font);
                Theme.TextStyles.Init();
                var cv = __instance.m_mainMenu.GetComponentInParent<Canvas>();
                // The skin's pixels-per-unit follows the root canvas that holds the main menu.
                if (cv) Theme.Skin.Ppu = cv.rootCanvas.referencePixelsPerUnit;
                var sw = Stopwatch.StartNew();
                _view = new LanlaNia.Hud.MainMenuView(__instance);
                Plugin.Log.LogInfo("Main menu views built in " + sw.ElapsedMilliseconds + " ms");
            }
            catch (Exception e) { Plugin.Log.LogError("Main menu build failed: " + e); _failed = true; return; }
        }
        if (_failed) return;

        // This can run on a later frame than the main view build, for example when the preference
        // is switched on after the menu is already showing.
        if (LanlaNia.Core.Prefs.MainMenu.Active && !_inner)
        {
            _inner = true;
            try
            {
                // Each view is built only when its panel exists and stays null otherwise; the
                // dialogs depend on the start game panel.
                _chars = __instance.m_selectCharacterPanel ? new LanlaNia.Hud.CharSelectView(__instance) : null;
                _worlds = __instance.m_startGamePanel ? new LanlaNia.Hud.StartGameView(__instance) : null;
                _newChar = __instance.m_newCharacterPanel ? new LanlaNia.Hud.NewCharView(__instance) : null;
                _dialogs = __instance.m_startGamePanel ? new LanlaNia.Hud.MenuDialogs(__instance) : null;
                LanlaNia.Mods.JotunnSkin.SweepAll();
            }
            catch (Exception e) { Plugin.Log.LogError("Main menu build failed: " + e); _failed = true; return; }
        }

        // With the preference off, only the main view, character select and dialogs are ticked;
        // world and new character views are left untouched.
        if (!LanlaNia.Core.Prefs.MainMenu.Active)
        {
            try { _view.Tick(); _chars?.Tick(); _dialogs?.Tick(); }
            catch (Exception e) { Plugin.Log.LogError("Main menu failed: " + e); _failed = true; }
            return;
        }

        // The pending config notice waits while the Epic Loot welcome window is up.
        if (!Mods.EpicLootWelcome.Showing(__instance)) Core.ConfigMigration.ShowPending();

        // Tick order is the warmup first, then the main view, then the welcome window and the
        // panels.
        try
        {
            Warmup.MenuWarm.Tick(__instance);
            _view.Tick();
            Mods.EpicLootWelcome.Tick(__instance);
            _chars?.Tick();
            _worlds?.Tick();
            _newChar?.Tick();
            _dialogs?.Tick();
        }
        catch (Exception e) { Plugin.Log.LogError("Main menu failed: " + e); _failed = true; }
    }

    [HarmonyPostfix, HarmonyPatch("OnButtonShowChangelog")]
    private static void Changelog(FejdStartup __instance)
    {
        // The changelog is restyled only when the menu preference is on and the changelog object
        // exists.
        if (!Plugin.Active || !LanlaNia.Core.Prefs.MainMenu.Active || !__instance.m_changeLog) return;
        try { _view?.SkinChangelog(); }
        catch (Exception e) { Plugin.Log.LogWarning("Changelog window styling failed: " + e.Message); }
    }

    [HarmonyPostfix, HarmonyPatch("OnCredits")]
    private static void Credits(FejdStartup __instance)
    {
        if (!Plugin.Active || !LanlaNia.Core.Prefs.MainMenu.Active || !__instance.m_creditsPanel) return;
        try
        {
            Hud.VanillaSkin.Fonts(__instance.m_creditsPanel.transform);
            Hud.VanillaSkin.Apply(__instance.m_creditsPanel.transform);
            foreach (var t in __instance.m_creditsPanel.GetComponentsInChildren<TMPro.TMP_Text>(true))
            {
                // Text inside buttons keeps the styling VanillaSkin gave it.
                if (t.GetComponentInParent<Button>() != null) continue;
                // Text of size 50 or more is treated as a heading, so a 60-point title turns gold
                // with spacing 6 and a 24-point line becomes parchment.
                if (t.fontSize >= 50)
                {
                    t.color = Core.Palette.Gold;
                    t.characterSpacing = 6;
                }
                else
                {
                    t.color = Core.Palette.Parchment;
                    // Only the two inline colour tags named here are rewritten to the same gold
                    // hex, and only in text that contains a colour tag.
                    if (t.text.IndexOf("<color=", StringComparison.OrdinalIgnoreCase) >= 0)
                        t.text = t.text.Replace("<color=orange>", "<color=#D9B76D>")
                            .Replace("<color=#BC4C00>", "<color=#D9B76D>");
                }
            }
        }
        catch (Exception e) { Plugin.Log.LogWarning("Credits styling failed: " + e.Message); }
    }

    [HarmonyPostfix, HarmonyPatch("OnButtonSettings")]
    private static void Settings(FejdStartup __instance)
    {
        if (!Plugin.Active || !LanlaNia.Core.Prefs.MainMenu.Active) return;
        try
        {
            // Centered is set only around Attach and is reset to false afterwards, including when
            // Attach throws, because the catch lets execution reach the reset.
            LanlaNia.Hud.SettingsSkin.Centered = Plugin.MainMenuLayout.Value == Plugin.MenuSide.Center;
            // AccessTools reads m_settingsPopup by name, so it works whatever the field's access
            // level.
            LanlaNia.Hud.SettingsSkin.Attach(
                AccessTools.FieldRefAccess<FejdStartup, GameObject>("m_settingsPopup").Invoke(__instance));
        }
        catch (Exception e) { Plugin.Log.LogWarning("Settings styling in the main menu failed: " + e); }
        LanlaNia.Hud.SettingsSkin.Centered = false;
    }

    [HarmonyPostfix, HarmonyPatch("OnDestroy")]
    private static void OnDestroy()
    {
        _view = null;
        _chars = null;
        _worlds = null;
        // Only the new character view is disposed; clearing every field and both flags lets the
        // next start menu rebuild from scratch.
        _newChar?.Dispose();
        _newChar = null;
        _inner = false;
        _failed = false;
        Warmup.MenuWarm.Reset();
    }
}

[HarmonyPatch(typeof(EulaWindow))]
public static class EulaPatches
{
    [HarmonyPostfix, HarmonyPatch("Open")]
    private static void Open(EulaWindow __instance)
    {
        // The EULA window is skinned whenever the plugin is active, whatever the menu preference.
        if (Plugin.Active && __instance.m_window)
            Hud.VanillaSkin.Apply(__instance.m_window.transform);
    }
}
