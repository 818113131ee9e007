// Keys: while a field of the mod has the keyboard the game and other mods read no keys; a held chord
// keeps its main key from the game's buttons; key labels show the key's own character; the settings
// warn when a key is taken.
using System.Linq;
using BepInEx.Configuration;
using LanlaNia;
using LanlaNia.Core;
using LanlaNia.Patches;
using TMPro;
using UnityEngine;
using Xunit;
using static TalmeVikUI.Tests.SettingsWindowTests;

namespace TalmeVikUI.Tests
{
    [Collection("game")]
    public class InputTests
    {
        readonly GameFixture _game;
        public InputTests(GameFixture game) { _game = game; }

        [Fact]
        public void TypingInTheCraftSearchKeepsKeysFromTheGameAndOtherMods()
        {
            _game.EnterWorld();
            if (!InventoryGui.IsVisible()) _game.Press(KeyCode.Tab);
            try
            {
                // The search key puts the keyboard in the craft search.
                _game.Press(KeyCode.F, KeyCode.LeftControl);
                Assert.True(LanlaNia.Inv.CraftView.Typing);
                // E would close the inventory ("Use"); here it only types.
                Input.Press(KeyCode.E);
                Input.Type("e");
                _game.Tick();
                Assert.False(ZInput.GetButtonDown("Use"));
                Assert.False(Input.GetKeyDown(KeyCode.E));
                Assert.False(new KeyboardShortcut(KeyCode.E).IsDown());
                Assert.True(Chat.instance.HasFocus());
                Input.Release(KeyCode.E);
                _game.Tick(2);
                Assert.True(InventoryGui.IsVisible());
                Assert.Contains(InventoryGui.instance.GetComponentsInChildren<TMP_InputField>(), f => f.isFocused && f.text == "e");

                // Once the field is left, the same key reaches the game again.
                WindowTests.LeaveField(_game);
                Assert.False(LanlaNia.Inv.CraftView.Typing);
                _game.Press(KeyCode.E);
                _game.Tick(3);
                Assert.False(InventoryGui.IsVisible());
            }
            finally
            {
                foreach (var f in InventoryGui.instance.GetComponentsInChildren<TMP_InputField>(true)) f.text = "";
                if (InventoryGui.IsVisible()) _game.Press(KeyCode.Tab);
                _game.Tick(5);
            }
        }

        // Holds the modifier, presses the key; reads the game's button as the game would that frame.
        bool Held(string button, KeyCode mod, KeyCode key)
        {
            Input.Press(mod);
            _game.Tick();
            Input.Press(key);
            _game.Tick();
            return ZInput.GetButtonDown(button);
        }

        [Fact]
        public void AHeldChordKeepsItsMainKeyFromTheGameUntilReleased()
        {
            _game.EnterWorld();
            _game.Tick();
            var was = Plugin.StackKeys[0].Value;
            try
            {
                // Any Alt chord of a plugin (here the first action slot's Alt+1) takes 1 from the hotbar while held.
                Assert.Equal(new KeyboardShortcut(KeyCode.Alpha1, KeyCode.LeftAlt), Plugin.ActionKeys[0].Value);
                Assert.False(Held("Hotbar1", KeyCode.LeftAlt, KeyCode.Alpha1));
                Input.Release(KeyCode.Alpha1); Input.Release(KeyCode.LeftAlt);
                _game.Tick(2);

                // One of the mod's own live chords also keeps its key after Ctrl goes up first, until the key goes up.
                Plugin.StackKeys[0].Value = new KeyboardShortcut(KeyCode.Q, KeyCode.LeftControl);
                Assert.False(Held("AutoRun", KeyCode.LeftControl, KeyCode.Q));
                Input.Release(KeyCode.LeftControl);
                _game.Tick();
                Assert.False(ZInput.GetButton("AutoRun"));
                Input.Release(KeyCode.Q);
                _game.Tick(2);
                Input.Press(KeyCode.Q);
                _game.Tick();
                Assert.True(ZInput.GetButtonDown("AutoRun"));
            }
            finally
            {
                Input.Release(KeyCode.Q);
                Plugin.StackKeys[0].Value = was;
                _game.Tick(2);
            }
        }

        [Fact]
        public void KeyLabelsShowTheBoundKeysOwnCharacter()
        {
            _game.EnterWorld();
            ZInput.ButtonDef hotbar = ZInput.instance.GetButtonDef("Hotbar1");
            try
            {
                Assert.Equal("1", ZInput.instance.GetBoundKeyString("Hotbar1"));
                // Rebound to the semicolon key, the short label follows the binding.
                hotbar.ButtonAction.ApplyBindingOverride(0, "<Keyboard>/semicolon");
                Assert.Equal(";", ZInput.instance.GetBoundKeyString("Hotbar1"));
                // A label the game spells out, or one it names itself, stays.
                Assert.Equal("Space", ZInput.instance.GetBoundKeyString("Jump"));
                hotbar.DisplayNameOverride = "H1";
                Assert.Equal("H1", ZInput.instance.GetBoundKeyString("Hotbar1"));
            }
            finally
            {
                hotbar.DisplayNameOverride = null;
                hotbar.ButtonAction.ApplyBindingOverride(0, null);
            }
            Assert.Equal("[", Plugin.KeyName(new KeyboardShortcut(KeyCode.LeftBracket)));
            Assert.Equal("Ctrl+F", Plugin.KeyName(new KeyboardShortcut(KeyCode.F, KeyCode.LeftControl)));
        }

        [Fact]
        public void AKeyRowWarnsWhenTheGameAlreadyUsesItsKey()
        {
            _game.EnterWorld();
            if (!InventoryGui.IsVisible()) _game.Press(KeyCode.Tab);
            Transform panel = InventoryGui.instance.transform.Find("LanlaNia_Dialogs/settings/panel");
            var was = Plugin.ToggleQuickSlots.Value;
            try
            {
                Click(InventoryGuiPatches.Tabs.Panel.Find("gear"));
                _game.Tick(3);
                Click(panel.Find("sidelist/content/tab7"));
                _game.Tick(2);
                Transform row = panel.Find("list/content").Cast<Transform>().First(r => r.gameObject.activeSelf
                    && r.Find("l")?.GetComponent<TextMeshProUGUI>().text == Loc.KeyToggleQuick);
                Assert.False(row.Find("clash").gameObject.activeSelf);
                Plugin.ToggleQuickSlots.Value = new KeyboardShortcut(KeyCode.E);
                _game.Tick();
                Assert.True(row.Find("clash").gameObject.activeSelf);
                Assert.Contains("Use", KeyClash.Of(Plugin.ToggleQuickSlots.Value));
                Assert.Contains(string.Format(Loc.KeyHotbar, 1), KeyClash.Of(new KeyboardShortcut(KeyCode.Alpha1)));
                Plugin.ToggleQuickSlots.Value = new KeyboardShortcut(KeyCode.F9);
                _game.Tick();
                Assert.False(row.Find("clash").gameObject.activeSelf);
            }
            finally
            {
                Plugin.ToggleQuickSlots.Value = was;
                Click(panel.Find("sidelist/content/tab12"));
                _game.Tick();
                Click(panel.Find("close"));
                _game.Tick(20);
                if (InventoryGui.IsVisible()) _game.Press(KeyCode.Tab);
                _game.Tick(5);
            }
        }
    }
}
