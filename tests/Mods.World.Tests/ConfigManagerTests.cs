// Configuration Manager: with the mods-window setting on it, its window opens (through the
// plug-in's gate) where the plug-in's would; on TalmeVik, its own attempt to show its window toggles
// the plug-in's window and its own stays shut; its row in the settings window's list.
using System.Linq;
using System.Text.RegularExpressions;
using BepInEx.Bootstrap;
using LanlaNia;
using LanlaNia.Hud;
using LanlaNia.Patches;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using Xunit;
using Cm = ConfigurationManager.ConfigurationManager;

namespace TalmeVikUI.Tests
{
    [Collection("game")]
    public class ConfigManagerTests
    {
        readonly GameFixture _game;
        readonly Cm _cm;
        public ConfigManagerTests(GameFixture game)
        {
            _game = game;
            game.EnterWorld();
            // The plug-in is looked up by its GUID in the chainloader's table, which throws if
            // Configuration Manager is not loaded.
            _cm = (Cm)Chainloader.PluginInfos["com.bepis.bepinex.configurationmanager"].Instance;
        }

        // The plug-in's window is made a few seconds into the world, once nothing is open.
        void WindowReady()
        {
            // Ticks until the mods window exists and its private _warming flag is false, for at
            // most 900 ticks. If the window is still not ready by then, the loop ends without
            // failing.
            for (int i = 0; i < 900 && !(ModsView.Instance && !HarmonyLib.Traverse.Create(ModsView.Instance).Field("_warming").GetValue<bool>()); i++) _game.Tick();
        }

        [Fact]
        public void OnConfigurationManagerItsWindowOpensInsteadOfThePluginsOne()
        {
            WindowReady();
            global::Menu menu = global::Menu.instance;
            try
            {
                // With the setting on ConfigurationManager, F8 opens neither window.
                Plugin.ModsWindow.Value = Plugin.ModsKind.ConfigurationManager;
                _game.Press(KeyCode.F8);
                _game.Tick(2);
                Assert.False(ModsView.Open);
                Assert.False(_cm.DisplayingWindow);

                // Escape opens the pause menu and 30 ticks let it build. Its mods button should
                // then open Configuration Manager's window, not the plug-in's.
                _game.Press(KeyCode.Escape);
                _game.Tick(30);
                ValkyrTests.Click(menu.transform.Find("LanlaNia_Menu/pause/col/mods"));
                _game.Tick(2);
                Assert.True(_cm.DisplayingWindow);
                Assert.False(ModsView.Open);
                // F1 toggles that window off and on again at once, with no tick in between.
                _game.Press(KeyCode.F1);
                Assert.False(_cm.DisplayingWindow);
                _game.Press(KeyCode.F1);
                Assert.True(_cm.DisplayingWindow);
                Assert.False(ModsView.Open);
            }
            finally
            {
                // Closes Configuration Manager's window, restores the TalmeVik setting and closes
                // the pause menu only if it is still open.
                _cm.DisplayingWindow = false;
                Plugin.ModsWindow.Value = Plugin.ModsKind.TalmeVik;
                if (menu.m_root.gameObject.activeSelf) menu.OnClose();
                _game.Tick(5);
            }
        }

        [Fact]
        public void OnTalmeVikItsOwnKeyTogglesThePluginsWindowAndItsStaysShut()
        {
            WindowReady();
            try
            {
                // On the default TalmeVik setting, F1 opens the plug-in's window while
                // Configuration Manager's stays shut.
                _game.Press(KeyCode.F1);
                Assert.True(ModsView.Open);
                Assert.False(_cm.DisplayingWindow);
                // While it is open the plug-in keeps the keys from other mods; Escape closes it.
                _game.Press(KeyCode.Escape);
                _game.Tick(2);
                Assert.False(ModsView.Open);
                Assert.False(_cm.DisplayingWindow);
            }
            finally
            {
                // Hides the plug-in's window even if an assert failed while it was open.
                ModsView.Hide();
                _game.Tick(5);
            }
        }

        [Fact]
        public void ItsRowInTheSettingsListPicksTheWindow()
        {
            // The settings panel is resolved before the try block, so finally can close it.
            Transform panel = InventoryGui.instance.transform.Find("LanlaNia_Dialogs/settings/panel");
            try
            {
                // Tab toggles the inventory, so it is pressed only when the inventory is hidden.
                if (!InventoryGui.IsVisible()) _game.Press(KeyCode.Tab);
                // The gear tab opens the settings window, and side tab8 shows the list holding the
                // override row.
                Assert.True(Tap(InventoryGuiPatches.Tabs.Panel.Find("gear")));
                _game.Tick(3);
                Assert.True(Tap(panel.Find("sidelist/content/tab8")));
                _game.Tick(2);
                // The row is matched by its "l" label after the regex strips rich-text tags, so
                // "<b>Text</b>" compares as "Text".
                Transform row = panel.Find("list/content").Cast<Transform>().First(r => r.gameObject.activeSelf && r.Find("l") is Transform l
                    && Regex.Replace(l.GetComponent<TextMeshProUGUI>().text, "<[^>]+>", "") == LanlaNia.Core.Loc.OptOverrideCm);
                // Within the row's ow group, t1 picks ConfigurationManager and t0 picks TalmeVik.
                Assert.True(Tap(row.Find("ow/t1")));
                Assert.Equal(Plugin.ModsKind.ConfigurationManager, Plugin.ModsWindow.Value);
                Assert.True(Tap(row.Find("ow/t0")));
                Assert.Equal(Plugin.ModsKind.TalmeVik, Plugin.ModsWindow.Value);
            }
            finally
            {
                Plugin.ModsWindow.Value = Plugin.ModsKind.TalmeVik;
                // Closes settings through its close button only if the window is still shown, then
                // closes the inventory if it is open.
                if (InventoryGuiPatches.Settings.Shown) Tap(panel.Find("close"));
                _game.Tick(20);
                if (InventoryGui.IsVisible()) _game.Press(KeyCode.Tab);
                _game.Tick(5);
            }
        }

        // A click as the event system hands it on: not to a hidden object.
        static bool Tap(Transform t)
        {
            // Returning false lets the caller's Assert.True fail, instead of clicking an object
            // the player could not reach.
            if (!t.gameObject.activeInHierarchy) return false;
            t.GetComponent<UIInputHandler>().OnPointerClick(new PointerEventData(EventSystem.current) { button = PointerEventData.InputButton.Left });
            return true;
        }
    }
}
