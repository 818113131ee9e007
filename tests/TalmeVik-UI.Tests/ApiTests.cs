// The shared API as another mod calls it: each call reaches the plug-in's provider and shows the
// plug-in's own view.
using System.Linq;
using TalmeVik.API;
using TMPro;
using UnityEngine;
using Xunit;

namespace TalmeVikUI.Tests
{
    /// <summary>
    /// Drives the public API the way another mod would, and checks that each call lands in the UI's
    /// own views. Covered are confirm, choice and input dialogs, feed notices, editable HUD
    /// elements with their options, gauges, theme lookups, custom item slots, character tabs and
    /// docked containers. Every registration is made under the one owner id and removed again,
    /// mostly in finally blocks, so the shared game instance is left clean for the next test. Most
    /// tests enter the world first. Some tick several frames before reading, because the views are
    /// built after the call returns.
    /// </summary>
    [Collection("game")]
    public class ApiTests
    {
        /// <summary>
        /// Owner id for every registration here. Cleanup uses it through RemoveAll, and it forms
        /// the tail of the option's setting key.
        /// </summary>
        const string Mod = "other.mod";
        readonly GameFixture _game;
        public ApiTests(GameFixture game) { _game = game; }

        /// <summary>
        /// True when any active TextMeshProUGUI in the scene contains the text as a substring, so a
        /// partial match is enough.
        /// </summary>
        static bool Shows(string text) =>
            Object.FindObjectsByType(typeof(TextMeshProUGUI), FindObjectsSortMode.None).Cast<TextMeshProUGUI>()
                .Any(t => t.gameObject.activeInHierarchy && t.text != null && t.text.Contains(text));

        [Fact]
        public void ConfirmShowsThePopupAndEscapeAnswersNo()
        {
            _game.EnterWorld();
            int yes = 0, no = 0;
            // The two counters record which callback ran.
            var d = Dialogs.Confirm("Delete the world?", "It cannot be undone.", () => yes++, () => no++);
            Assert.True(d.IsOpen);
            _game.Tick(3);
            Assert.True(Shows("Delete the world?"));
            Assert.True(Shows("It cannot be undone."));
            // Escape must close the popup through the no callback. The tuple check below expects
            // zero yes answers and one no.
            _game.Press(KeyCode.Escape);
            _game.Tick(10);
            Assert.False(d.IsOpen);
            Assert.Equal((0, 1), (yes, no));
            Assert.False(Shows("Delete the world?"));
        }

        [Fact]
        public void NoticeGoesIntoTheFeed()
        {
            _game.EnterWorld();
            // Show reports true when the notice was taken.
            Assert.True(Notices.Show(new TalmeVik.API.Notice { Kind = NoticeKind.Log, Raw = "A mod says hello" }));
            // The game's own unlock message takes the same way.
            MessageHud.instance.QueueUnlockMsg(null, "New recipe", "Bone club");
            _game.Tick(5);
            Assert.True(Shows("A mod says hello"));
            Assert.True(Shows("Bone club"));
        }

        [Fact]
        public void HudElementBecomesAnEditableElement()
        {
            _game.EnterWorld();
            var rect = new GameObject("mod panel", typeof(RectTransform)).GetComponent<RectTransform>();
            // Registers the rect as an editable element with owner, id and display name. The
            // toggle's id "big" becomes the last part of its setting key.
            var e = HudElements.Add(Mod, "panel", "Mod panel", rect);
            var big = e.AddToggle("big", () => "Big", false);
            _game.Tick(2);
            Assert.Contains(LanlaNia.Hud.ExtElements.Targets(), t => t.Name.Contains("Mod panel"));
            // Its option is a setting of the UI, kept in step both ways.
            var entry = (BepInEx.Configuration.ConfigEntry<string>)LanlaNia.Core.Prefs.Cfg
                .Single(kv => kv.Key.Section == "ModLook" && kv.Key.Key.EndsWith(Mod + ".panel.big")).Value;
            // Writing the setting flows into the toggle, and writing the toggle below flows back
            // into the setting.
            entry.Value = "true";
            Assert.True(big.Bool);
            big.Set("false");
            Assert.Equal("false", entry.Value);
            // After removal and two frames, the element must be gone from the editable targets.
            HudElements.Remove(e);
            _game.Tick(2);
            Assert.DoesNotContain(LanlaNia.Hud.ExtElements.Targets(), t => t.Name.Contains("Mod panel"));
            // The test made the rect, so it also destroys it.
            Object.Destroy(rect.gameObject);
        }

        [Fact]
        public void GaugeIsDrawnOnTheHud()
        {
            _game.EnterWorld();
            // A gauge at 30 of 100. Its value text is what Shows finds below.
            var g = new HudGauge("mana", "Mana") { Value = 30, Max = 100 };
            Assert.True(HudGauges.Add(Mod, g));
            _game.Tick(3);
            // One view per added gauge.
            Assert.Equal(1, LanlaNia.Hud.GaugeViews.Count);
            Assert.True(Shows("30"));
            HudGauges.Remove(g);
            // Removal drops the view at once, with no tick needed.
            Assert.Equal(0, LanlaNia.Hud.GaugeViews.Count);
        }

        [Fact]
        public void ThemeLendsTheUiLook()
        {
            Assert.NotNull(Themes.Sprite(ThemePart.Panel));
            // The display font is read by name. The check below shows the font file is also
            // written out under BepInEx's cache path.
            Assert.Equal("LanlaNia Forum.ttf", Themes.Font(ThemeFont.Display).name);
            Assert.True(System.IO.File.Exists(System.IO.Path.Combine(BepInEx.Paths.CachePath, "LanlaNia", "Forum.ttf")));
            // TryColor must find the accent, and it must equal the UI palette's gold.
            Assert.True(Themes.TryColor(ThemeColor.Accent, out Color c));
            Assert.Equal(LanlaNia.Core.Palette.Gold, c);
        }

        [Fact]
        public void CustomSlotKeepsTheItemItIsGiven()
        {
            var player = _game.EnterWorld();
            // The character comes back from its save, as on every login.
            var save = new ZPackage();
            // The save and load round trip is here so the slot store is set up the way a real
            // login sets it up.
            player.Save(save);
            player.Load(new ZPackage(save.GetArray()));
            var belt = player.GetInventory().AddItem("TrophyDeer", 1, 1, 0, 0L, "");
            // The slot accepts only items with the same shared name as the trophy just added.
            var def = CustomSlots.Add(Mod, new SlotDef("belt") { Title = "Belt", Accepts = it => it.m_shared.m_name == belt.m_shared.m_name });
            try
            {
                Assert.Contains(def, LanlaNia.Inv.CustomStore.Shown);
                Assert.True(CustomSlots.Set(Mod, "belt", belt));
                Assert.Same(belt, CustomSlots.Get(Mod, "belt"));
                // Putting the item in the slot takes it out of the inventory. Clearing the slot
                // with null puts it back.
                Assert.False(player.GetInventory().ContainsItem(belt));
                Assert.True(CustomSlots.Set(Mod, "belt", null));
                Assert.True(player.GetInventory().ContainsItem(belt));
            }
            finally
            {
                // Removal happens in finally so a failed assert cannot leave the slot registered.
                // The trophy is then taken from the inventory.
                CustomSlots.RemoveAll(Mod);
                player.GetInventory().RemoveItem(belt);
            }
            // Once its owner's slots are removed, the definition is no longer shown.
            Assert.DoesNotContain(def, LanlaNia.Inv.CustomStore.Shown);
        }

        [Fact]
        public void NewCharacterTakesAnItemInACustomSlot()
        {
            _game.EnterWorld();
            CustomSlots.Add(Mod, new SlotDef("belt") { Title = "Belt", Accepts = it => it.m_shared.m_name == "$item_trophy_deer" });
            try
            {
                // Two new characters in a row, neither loaded from a save: each has an empty store of its own.
                foreach (string name in new[] { "Newcomer", "Newcomer2" })
                {
                    // Logging out and starting a new world under a fresh name gives a character
                    // that never came from a save.
                    Game.instance.Logout();
                    _game.Tick(3);
                    FejdStartup.StartWorld(name);
                    _game.Tick(5);
                    var belt = Player.m_localPlayer.GetInventory().AddItem("TrophyDeer", 1, 1, 0, 0L, "");
                    // A null slot proves the new character did not inherit the previous
                    // character's item.
                    Assert.Null(CustomSlots.Get(Mod, "belt"));
                    Assert.True(CustomSlots.Set(Mod, "belt", belt));
                }
            }
            finally
            {
                CustomSlots.RemoveAll(Mod);
                Game.instance.Logout();
                _game.Tick(3);
            }
        }

        [Fact]
        public void CharacterTabShowsInTheInventory()
        {
            _game.EnterWorld();
            int clicks = 0;
            // The label function gives the tab's text, and the click action counts presses.
            CharacterTabs.Add(Mod, "quests", () => "Quest log", () => clicks++);
            try
            {
                _game.Press(KeyCode.Tab);
                _game.Tick(20);
                Assert.True(InventoryGui.IsVisible());
                // Finds the tab by its label under the "tabs" rects. Single fails on a missing or
                // a doubled tab. The label's parent is the clickable tab.
                var tab = Object.FindObjectsByType(typeof(RectTransform), FindObjectsSortMode.None).Cast<RectTransform>()
                    .Where(r => r.name == "tabs").SelectMany(r => r.GetComponentsInChildren<TextMeshProUGUI>(true))
                    .Single(t => t.text == "Quest log").transform.parent;
                Assert.True(tab.gameObject.activeInHierarchy);
                // The click is made straight through the tab's input handler. A null event system
                // is enough for it.
                tab.GetComponent<UIInputHandler>().OnPointerClick(new UnityEngine.EventSystems.PointerEventData(null));
                Assert.Equal(1, clicks);
            }
            finally
            {
                CharacterTabs.RemoveAll(Mod);
                // Tab toggles the inventory, so it is pressed only when the inventory is still
                // open.
                if (InventoryGui.IsVisible()) _game.Press(KeyCode.Tab);
                _game.Tick(3);
            }
        }

        [Fact]
        public void DockedContainerShowsUnderTheModsTitle()
        {
            var player = _game.EnterWorld();
            // A real wood chest one metre in front of the player.
            var chest = Object.Instantiate(ZNetScene.instance.GetPrefab("piece_chest_wood"), player.transform.position + Vector3.forward,
                Quaternion.identity).GetComponent<Container>();
            // The dock matches only this chest, and its title comes from the second function.
            ContainerDocks.Add(Mod, c => c == chest, c => "Mod satchel");
            try
            {
                InventoryGui.instance.Show(chest);
                _game.Tick(10);
                Assert.True(Shows("Mod satchel"));
            }
            finally
            {
                ContainerDocks.RemoveAll(Mod);
                InventoryGui.instance.Hide();
                _game.Tick(3);
                // The window is hidden before the chest is destroyed, and one frame lets the
                // destroy finish.
                Object.Destroy(chest.gameObject);
                _game.Tick();
            }
        }

        [Fact]
        public void DialogsKeepTheirOwnRules()
        {
            _game.EnterWorld();
            // With the UI's dialogs off, the caller keeps its own window.
            LanlaNia.Core.Prefs.Dialogs.On.Value = false;
            Assert.False(Dialogs.Message("Off", "").IsOpen);
            LanlaNia.Core.Prefs.Dialogs.On.Value = true;
            // A choice needs two or three answers; with one the caller keeps its own window.
            Assert.False(Dialogs.Choice("One", "", null, new ChoiceButton("Only", null)).IsOpen);
            string cancelled = null;
            var choice = Dialogs.Choice("Pick", "", () => cancelled = "cancel",
                new ChoiceButton("A", () => cancelled = "A"), new ChoiceButton("B", () => cancelled = "B"), new ChoiceButton("C", () => cancelled = "C"));
            _game.Tick(2);
            // All three answers became buttons.
            Assert.Equal(3, LanlaNia.Hud.PopupView.Buttons);
            // Return does not close a choice dialog, while Escape runs the cancel callback.
            _game.Press(KeyCode.Return);
            Assert.True(choice.IsOpen);
            _game.Press(KeyCode.Escape);
            Assert.Equal("cancel", cancelled);
            string typed = null;
            // An input limited to 8 characters whose value must be at least 3 long.
            var input = Dialogs.Input("Name", "", v => typed = v, null, 8, v => v.Length >= 3);
            _game.Tick(3);
            // "ab" fails the length rule, so Return leaves the dialog open.
            Input.Type("ab");
            _game.Tick();
            _game.Press(KeyCode.Return);
            Assert.True(input.IsOpen);
            // "ab" plus nine more makes eleven characters. The limit of 8 keeps "abcdefgh", which
            // is what the accept callback receives.
            Input.Type("cdefghijk");
            _game.Tick();
            _game.Press(KeyCode.Return);
            Assert.Equal("abcdefgh", typed);
            Assert.False(LanlaNia.Hud.PopupView.Open);
        }
    }
}
