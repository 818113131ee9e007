// The settings window: opened from the gear on the character tabs or with its key, it lists
// every tab; each kind of row (switch, slider, choice, key, language chip) writes the entry its feature
// reads; the server tab, shown while hosting, changes the rules the host pushes to its players.
using System;
using System.Linq;
using System.Text.RegularExpressions;
using BepInEx.Configuration;
using LanlaNia;
using LanlaNia.Core;
using LanlaNia.Net;
using LanlaNia.Patches;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using Xunit;

namespace TalmeVikUI.Tests
{
    /// <summary>
    /// Every test in the "game" collection shares one GameFixture, and xUnit never runs tests of
    /// one collection in parallel. That matters here because each test changes global config
    /// entries and singletons and restores them in its finally block.
    /// </summary>
    [Collection("game")]
    public class SettingsWindowTests
    {
        readonly GameFixture _game;
        public SettingsWindowTests(GameFixture game) { _game = game; }

        /// <summary>
        /// The window hangs under the inventory GUI, so Panel and List resolve only while
        /// InventoryGui.instance exists. List holds the rows of whichever tab is current.
        /// </summary>
        static Transform Panel => InventoryGui.instance.transform.Find("LanlaNia_Dialogs/settings/panel");
        static Transform List => Panel.Find("list/content");
        /// <summary>
        /// TabIds takes only active sidebar children named "tab" followed by a number, parsed after
        /// the three-letter prefix, in sidebar order. A hidden tab, such as the server tab outside
        /// hosting, drops out.
        /// </summary>
        static int[] TabIds => Panel.Find("sidelist/content").Cast<Transform>()
            .Where(t => t.gameObject.activeSelf && t.name.StartsWith("tab")).Select(t => int.Parse(t.name.Substring(3))).ToArray();

        // A click as the event system hands it on: not to a hidden object, nor through a group that blocks raycasts.
        internal static bool Click(Transform t)
        {
            // A false result is part of the contract: tests assert it to prove that a row does not
            // respond.
            if (!t.gameObject.activeInHierarchy) return false;
            // The walk starts at t itself and climbs until parent is null, since a missing Unity
            // transform converts to false. Any group on the way with blocksRaycasts off swallows
            // the click.
            for (Transform p = t; p; p = p.parent)
                if (p.GetComponent<CanvasGroup>() is CanvasGroup g && !g.blocksRaycasts) return false;
            // The handler must sit on t itself; a parent's handler is never used.
            t.GetComponent<UIInputHandler>().OnPointerClick(new PointerEventData(EventSystem.current) { button = PointerEventData.InputButton.Left });
            return true;
        }

        // The visible row whose title reads label (search marks stripped).
        static Transform Row(string label) => List.Cast<Transform>().First(r => r.gameObject.activeSelf
            && r.Find("l") is Transform l && Regex.Replace(l.GetComponent<TextMeshProUGUI>().text, "<[^>]+>", "") == label);
        /// <summary>
        /// If Row finds no visible row, First throws InvalidOperationException, and the search test
        /// relies on exactly that.
        /// </summary>
        static Slider SliderOf(string label) => Row(label).Find("sl").GetComponent<Slider>();

        /// <summary>
        /// Opens the window the way a player does: gear on the inventory's character tabs, then
        /// three ticks before Shown is checked.
        /// </summary>
        void OpenInInventory()
        {
            _game.EnterWorld();
            // Tab toggles the inventory, so it is pressed only when the inventory is hidden, or it
            // would close it.
            if (!InventoryGui.IsVisible()) _game.Press(KeyCode.Tab);
            Assert.True(Click(InventoryGuiPatches.Tabs.Panel.Find("gear")));
            _game.Tick(3);
            Assert.True(InventoryGuiPatches.Settings.Shown);
        }

        /// <summary>
        /// Two ticks let the list rebuild for the new tab before rows are looked up.
        /// </summary>
        void Tab(int id) { Assert.True(Click(Panel.Find("sidelist/content/tab" + id))); _game.Tick(2); }

        // Back to the overview, where the window opened; the window's close button, then the Inventory key.
        void CloseAll()
        {
            // If an earlier step already closed the window, it is reopened so the close button
            // path always runs.
            if (!InventoryGuiPatches.Settings.Wanted) OpenInInventory();
            // Returning to tab 12 first means the next opening starts on the overview.
            Click(Panel.Find("sidelist/content/tab12"));
            _game.Tick();
            Click(Panel.Find("close"));
            // Wanted drops as soon as the window is asked to close, but Shown stays true until it
            // has finished hiding, hence the twenty ticks before the assert.
            _game.Tick(20);
            Assert.False(InventoryGuiPatches.Settings.Shown);
            // Tab is pressed only while the inventory is still open, since pressing it again would
            // reopen it.
            if (InventoryGui.IsVisible()) _game.Press(KeyCode.Tab);
            _game.Tick(5);
        }

        [Fact]
        public void GearOpensTheWindowWithEveryTabAndEscapeClosesItBeforeTheInventory()
        {
            OpenInInventory();
            // Single player: no server tab; every other tab once, grouped interface, game, mods.
            Assert.Equal(new[] { 12, 0, 1, 2, 3, 4, 5, 6, 13, 14, 7, 8, 9, 11 }, TabIds);
            // Each listed tab must put at least one active row in the list.
            foreach (int id in TabIds)
            {
                Tab(id);
                Assert.Contains(List.Cast<Transform>(), c => c.gameObject.activeSelf);
            }
            Tab(5);
            Assert.NotNull(Row(Loc.OptTrash));
            // The first Escape closes only the settings window; the inventory under it stays open.
            _game.Press(KeyCode.Escape);
            Assert.False(InventoryGuiPatches.Settings.Wanted);
            Assert.True(InventoryGui.IsVisible());
            CloseAll();
            Assert.False(InventoryGui.IsVisible());
            // The fixture collects logged errors, and an empty string means none were logged
            // during the test.
            Assert.Equal("", _game.Errors.ToString());
        }

        [Fact]
        public void EachKindOfRowWritesTheEntryItsFeatureReads()
        {
            OpenInInventory();
            // The finally block puts every touched entry back to its default, so later tests see
            // the same starting config whatever failed here.
            try
            {
                // A switch: the trash goes, and with it the trash hint under the inventory.
                Tab(5);
                Assert.True(Click(Row(Loc.OptTrash).Find("sw")));
                _game.Tick(2);
                // The switch writes the entry within two ticks, and the hint bar drops the trash
                // hint in the same pass.
                Assert.False(Plugin.Trash.Value);
                Assert.DoesNotContain(Loc.HintTrash, HintTexts());
                Click(Row(Loc.OptTrash).Find("sw"));
                _game.Tick(2);
                Assert.True(Plugin.Trash.Value);
                Assert.Contains(Loc.HintTrash, HintTexts());

                // A slider (applied as it moves) and a choice.
                Tab(13);
                // Setting the value fires the slider's change event, which writes ChestRange at
                // once with no mouse release needed, unlike the server slot slider further down.
                SliderOf(Loc.OptChestRange).value = 40f;
                _game.Tick();
                Assert.Equal(40f, Plugin.ChestRange.Value);
                Tab(6);
                // The choice's handlers are in segment order, so index 1 is the second segment,
                // which turns CraftGrid on.
                Click(Row(Loc.OptCraftView).Find("seg").GetComponentsInChildren<UIInputHandler>()[1].transform);
                _game.Tick();
                Assert.True(Plugin.CraftGrid.Value);

                // A key: click its button, press the new chord; the hint bar shows it.
                Tab(7);
                Click(Row(Loc.KeyTrash).Find("key"));
                _game.Tick();
                // The chord is stored as main key F9 with a left Ctrl modifier, and the hint bar
                // shows it as "Ctrl+F9".
                _game.Press(KeyCode.F9, KeyCode.LeftControl);
                Assert.Equal(new KeyboardShortcut(KeyCode.F9, KeyCode.LeftControl), Plugin.TrashKey.Value);
                // Once the chord lands, capture must have ended; a window that is still open must
                // not still be capturing.
                Assert.False(InventoryGuiPatches.Settings.Wanted && LanlaNia.Inv.SettingsView.Capturing);
                Assert.Contains("Ctrl+F9", HintKeys());

                // A language chip: the first is Auto (empty code), the next English.
                Tab(1);
                // The language row is named "lang" and its chips c0, c1 and so on; a click on c1
                // stores "en" in Loc.Setting.
                Assert.True(Click(List.Cast<Transform>().First(c => c.name == "lang" && c.gameObject.activeSelf).Find("c1")));
                _game.Tick(2);
                Assert.Equal("en", Loc.Setting.Value);
            }
            finally
            {
                Plugin.Trash.Value = true;
                Plugin.ChestRange.Value = (float)Plugin.ChestRange.DefaultValue;
                Plugin.CraftGrid.Value = false;
                Plugin.TrashKey.Value = (KeyboardShortcut)Plugin.TrashKey.DefaultValue;
                Loc.Setting.Value = (string)Loc.Setting.DefaultValue;
                CloseAll();
            }
            Assert.Equal("", _game.Errors.ToString());
        }

        static string[] HintTexts() => InventoryGuiPatches.Hints.Panel.GetComponentsInChildren<TextMeshProUGUI>()
            .Where(t => t.name == "t" && t.transform.parent.parent == InventoryGuiPatches.Hints.Panel).Select(t => t.text).ToArray();
        /// <summary>
        /// This reads every text in the hint panel, key labels included.
        /// </summary>
        static string[] HintKeys() => InventoryGuiPatches.Hints.Panel.GetComponentsInChildren<TextMeshProUGUI>().Select(t => t.text).ToArray();

        [Fact]
        public void OverviewCardsSwitchTheirFeatureAndConfigureLeadsToItsSection()
        {
            OpenInInventory();
            try
            {
                // The array order must match the card order fc0 to fc4 on the overview.
                var feats = new (string sec, ConfigEntry<bool> entry)[] { (Loc.SecFeatChestCraft, Plugin.FromChests),
                    (Loc.SecFeatChestBuild, Plugin.BuildFromChests), (Loc.SecFeatQuickStack, Plugin.QuickStack),
                    (Loc.SecFeatSmelters, Plugin.Smelters), (Loc.SecFeatArea, Plugin.AreaPickup) };
                // The count must match exactly, so an extra or missing active card fails the test.
                Assert.Equal(feats.Length, List.Cast<Transform>().Count(c => c.name.StartsWith("fc") && c.gameObject.activeSelf));
                for (int i = 0; i < feats.Length; i++)
                {
                    Tab(12);
                    Transform card = List.Find("fc" + i);
                    Assert.Equal(feats[i].sec, card.Find("t").GetComponent<TextMeshProUGUI>().text);
                    // The description is checked for the literal "Card.".
                    Assert.DoesNotContain("Card.", card.Find("d").GetComponent<TextMeshProUGUI>().text);
                    bool was = feats[i].entry.Value;
                    // Each switch is toggled twice, so the entry ends as it began and the test
                    // needs no config reset.
                    Assert.True(Click(card.Find("sw")));
                    _game.Tick(2);
                    Assert.Equal(!was, feats[i].entry.Value);
                    Click(card.Find("sw"));
                    _game.Tick(2);
                    Assert.Equal(was, feats[i].entry.Value);
                    // Configure: the card's section is the one lit in the sidebar.
                    Assert.True(Click(card.Find("hit")));
                    _game.Tick(30);
                    // Single requires exactly one sidebar "sub" entry with its "on" marker active;
                    // zero or several lit entries throw.
                    Transform lit = Panel.Find("sidelist/content").Cast<Transform>().Single(c => c.name.StartsWith("sub") && c.Find("on").gameObject.activeSelf);
                    Assert.Equal(feats[i].sec, lit.Find("t").GetComponent<TextMeshProUGUI>().text);
                }
            }
            finally { CloseAll(); }
        }

        [Fact]
        public void KeyCaptureCancelsOnEscapeUnbindsOnBackspaceAndTakesALoneModifier()
        {
            OpenInInventory();
            // The current binding is kept so the finally block can restore it.
            var was = Plugin.LockKey.Value;
            try
            {
                Tab(7);
                Transform key = Row(Loc.KeyLock).Find("key");
                Click(key);
                _game.Tick();
                // Capturing turns true only after the key button is clicked and a tick passes.
                Assert.True(LanlaNia.Inv.SettingsView.Capturing);
                // Escape ends the capture only: the binding and the window stay.
                _game.Press(KeyCode.Escape);
                Assert.False(LanlaNia.Inv.SettingsView.Capturing);
                Assert.True(InventoryGuiPatches.Settings.Wanted);
                Assert.Equal(was, Plugin.LockKey.Value);

                Click(key);
                _game.Tick();
                _game.Press(KeyCode.Backspace);
                // Backspace leaves the binding with MainKey None.
                Assert.Equal(KeyCode.None, Plugin.LockKey.Value.MainKey);

                // A modifier pressed and let go alone is the binding.
                Click(key);
                _game.Tick();
                _game.Press(KeyCode.RightShift);
                // RightShift pressed and let go with nothing else becomes the whole shortcut, with
                // no modifiers.
                Assert.Equal(new KeyboardShortcut(KeyCode.RightShift), Plugin.LockKey.Value);
            }
            finally
            {
                Plugin.LockKey.Value = was;
                CloseAll();
            }
        }

        [Fact]
        public void SearchListsMatchingRowsOfEveryTab()
        {
            OpenInInventory();
            try
            {
                var field = Panel.Find("side/q").GetComponentInChildren<TMP_InputField>();
                // OnSelect focuses the field so that the typed characters go into the query.
                field.OnSelect(null);
                Input.Type("food quick");
                _game.Tick(20);     // the query settles after 0.14 s
                // Rows from the inventory and the keys tab together, each tab counted in the sidebar.
                Assert.NotNull(Row(Loc.OptQuickCount));
                Assert.NotNull(Row(Loc.KeyToggleQuick));
                // A tab's "c" label holds its match count and stays empty when none of its rows
                // match.
                string count(int id) => Panel.Find("sidelist/content/tab" + id + "/c").GetComponent<TextMeshProUGUI>().text;
                Assert.NotEqual("", count(5));
                Assert.NotEqual("", count(7));
                // The query matches rows on the inventory tab (5) and the keys tab (7) but nothing
                // on tab 4.
                Assert.Equal("", count(4));
                field.text = "";
                _game.Tick(2);
                // With the query cleared the list shows one tab again, so the keys-tab row is gone
                // and Row throws.
                Assert.Throws<InvalidOperationException>(() => Row(Loc.KeyToggleQuick));
                WindowTests.LeaveField(_game);
                // Capturing also covers the search field's focus, so leaving the field must clear
                // it.
                Assert.False(LanlaNia.Inv.SettingsView.Capturing);
            }
            finally
            {
                // The query is cleared even after a failure, so the next opening starts with an
                // unfiltered list.
                Panel.Find("side/q").GetComponentInChildren<TMP_InputField>().text = "";
                if (LanlaNia.Inv.SettingsView.Capturing) WindowTests.LeaveField(_game);
                CloseAll();
            }
            Assert.Equal("", _game.Errors.ToString());
        }

        [Fact]
        public void EscapeFirstLeavesTheSearchThenClosesTheWindow()
        {
            OpenInInventory();
            try
            {
                // The field is selected through the event system, the way a click would select it.
                EventSystem.current.SetSelectedGameObject(Panel.Find("side/q").GetComponentInChildren<TMP_InputField>().gameObject);
                Input.Type("food");
                _game.Tick(20);
                // Typing into the focused search field counts as capturing, the same flag the key
                // rows use.
                Assert.True(LanlaNia.Inv.SettingsView.Capturing);
                _game.Press(KeyCode.Escape);
                Assert.False(LanlaNia.Inv.SettingsView.Capturing);
                Assert.True(InventoryGuiPatches.Settings.Wanted);
                // Only the second Escape closes the window, and the inventory stays open under it.
                _game.Press(KeyCode.Escape);
                Assert.False(InventoryGuiPatches.Settings.Wanted);
                Assert.True(InventoryGui.IsVisible());
            }
            finally { CloseAll(); }
        }

        [Fact]
        public void SettingsKeyOpensTheWindowAloneAndHoldsThePause()
        {
            _game.EnterWorld();
            _game.Tick(2);
            // The inventory is confirmed closed, so the key is shown to open the window on its
            // own.
            Assert.False(InventoryGui.IsVisible());
            _game.Press(KeyCode.F7);
            _game.Tick(3);
            Assert.True(InventoryGuiPatches.Settings.Shown);
            Assert.True(InventoryGuiPatches.Settings.Standalone);
            // The standalone window pauses the game while it is shown.
            Assert.True(Game.IsPaused());
            _game.Press(KeyCode.F7);
            // A second F7 closes it; twenty ticks let it finish hiding before Shown and the pause
            // are checked.
            _game.Tick(20);
            Assert.False(InventoryGuiPatches.Settings.Shown);
            Assert.False(Game.IsPaused());
        }

        [Fact]
        public void ARowWaitsOnItsOpener()
        {
            OpenInInventory();
            try
            {
                Tab(4);
                // The ore detector is off by default; the slider check below depends on that.
                Assert.False(Plugin.OreDetect.Value);
                // The ore radius belongs to the ore detector, which is off: it takes no drag.
                Assert.False(SliderOf(Loc.OptOreRadius).interactable);
                Click(Row(Loc.OptOreDetect).Find("sw"));
                _game.Tick(2);
                Assert.True(SliderOf(Loc.OptOreRadius).interactable);
                // Once the detector is on, the pin switch takes clicks and turns OrePin from true
                // to false.
                Assert.True(Click(Row(Loc.OptOrePin).Find("sw")));
                _game.Tick();
                Assert.False(Plugin.OrePin.Value);
            }
            finally
            {
                // The restored values are the ones the test assumed at its start.
                Plugin.OreDetect.Value = false;
                Plugin.OrePin.Value = true;
                CloseAll();
            }
        }

        // The host's own ZNet with a player joined; the world's single-player ZNet steps aside meanwhile.
        [Fact]
        public void ServerTabRowsChangeTheRulesTheHostPushes()
        {
            _game.EnterWorld();
            // Both statics are saved and restored in the finally block, so the world's own network
            // objects come back.
            ZNet was = ZNet.instance; ZRoutedRpc wasRouted = ZRoutedRpc.instance;
            // Clearing the instance keeps the world's ZNet out of the way while the two test ZNets
            // start.
            ZNet.instance = null;
            // The static server flag is set before each AddComponent, because Awake runs inside
            // AddComponent: the first ZNet starts as server, the second as client.
            ZNet.SetServer(true, true, "", null);
            ZNet host = new GameObject("test host").AddComponent<ZNet>();
            ZNet.SetServer(false, false, "", null);
            ZNet client = new GameObject("test client").AddComponent<ZNet>();
            // The slot count is saved because the test changes it.
            int slots = Policy.CfgSlots.Value;
            try
            {
                _game.Tick();
                client.Connect(host, "Bob");
                _game.Tick(4);
                OpenInInventory();
                // Tab 10 exists only while hosting with a player joined.
                Assert.Contains(10, TabIds);
                Tab(10);
                // LogMark and LogSince limit the check to lines logged after this point.
                int mark = _game.LogMark;
                Assert.True(Click(Row(Loc.SrvOptCraft).Find("sw")));
                _game.Tick(3);
                Assert.False(Policy.CfgFromChests.Value);
                // The host logs the rules it pushes, and the log line must carry the new
                // craft-from-chests value.
                Assert.Contains(_game.LogSince(mark), l => l.Contains("server rules applied") && l.Contains("craft from chests False"));

                // The slot count waits for the mouse to let go of the slider.
                Input.Press(KeyCode.Mouse0);
                // While Mouse0 is held, moving the slider to 48 changes nothing in the config.
                SliderOf(Loc.SrvOptSlots).value = 48f;
                _game.Tick(2);
                Assert.Equal(slots, Policy.CfgSlots.Value);
                mark = _game.LogMark;
                // Releasing the mouse commits 48 and makes the host push and log it.
                Input.Release(KeyCode.Mouse0);
                _game.Tick(3);
                Assert.Equal(48, Policy.CfgSlots.Value);
                Assert.Contains(_game.LogSince(mark), l => l.Contains("server rules applied - slots 48"));

                // Without enforcement the rules rows stand still.
                Click(Row(Loc.SrvOptEnforce).Find("sw"));
                _game.Tick(3);
                Assert.False(Policy.Enforce.Value);
                // Click reports false: with enforcement off, the wallet switch is hidden or sits
                // under a group that blocks raycasts.
                Assert.False(Click(Row(Loc.SrvOptWallet).Find("sw")));
            }
            finally
            {
                Policy.Enforce.Value = true;
                Policy.CfgFromChests.Value = true;
                Policy.CfgSlots.Value = slots;
                CloseAll();
                // Destroy takes effect at the end of a frame, hence the tick before the saved
                // statics go back.
                client.Shutdown(); host.Shutdown();
                UnityEngine.Object.Destroy(client.gameObject); UnityEngine.Object.Destroy(host.gameObject);
                _game.Tick();
                ZNet.instance = was; ZRoutedRpc.instance = wasRouted;
            }
            Assert.Equal("", _game.Errors.ToString());
        }
    }
}
