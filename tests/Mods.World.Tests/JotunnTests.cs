// Jotunn: the windows and controls another mod makes or styles through its GUI manager wear the
// plug-in's look, open dropdown lists too; its GUI canvases are swept when the start screen and the
// HUD are built; the build-piece panel and the hover text name the mod that added a piece through it.
using System.Linq;
using BepInEx;
using Jotunn.Managers;
using LanlaNia.Core;
using LanlaNia.Hud;
using LanlaNia.Theme;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using Xunit;

namespace TalmeVikUI.Tests
{
    [Collection("game")]
    public class JotunnTests
    {
        readonly GameFixture _game;
        /// <summary>
        /// Each test enters the world, so the HUD and Jotunn's GUI canvases exist.
        /// </summary>
        public JotunnTests(GameFixture game) { _game = game; game.EnterWorld(); }

        static GUIManager Gui => GUIManager.Instance;
        static Transform Front => GUIManager.CustomGUIFront.transform;
        /// <summary>
        /// The tests use Assert.Same against this sprite, so they pass only if Skin.Sliced returns
        /// the same sprite for the same size and style.
        /// </summary>
        static Sprite PanelSkin => Skin.Sliced(48, Styles.Panel);

        [Fact]
        public void WhatItsGuiManagerMakesOrStylesWearsThePluginsLook()
        {
            // A 400 by 300 wood panel on Jotunn's front canvas is expected to carry the plug-in's
            // panel skin instead.
            GameObject window = Gui.CreateWoodpanel(Front, Vector2.zero, 400f, 300f);
            try
            {
                Assert.Same(PanelSkin, window.GetComponent<Image>().sprite);
                // A button should get the dark button skin at 40, sprite-swap transitions and a
                // parchment label.
                Button button = Gui.CreateButton("Go", window.transform, Vector2.zero, 120f, 40f).GetComponent<Button>();
                Assert.Same(Skin.Sliced(40, Styles.BtnDark), button.image.sprite);
                Assert.Equal(Selectable.Transition.SpriteSwap, button.transition);
                Assert.Equal(Palette.Parchment, button.GetComponentInChildren<Text>().color);
                // The toggle's background must not be Jotunn's checkbox sprite, and its check mark
                // is drawn as a sliced image.
                Toggle toggle = Gui.CreateToggle(window.transform, 30f, 30f).GetComponent<Toggle>();
                Assert.NotSame(Gui.GetSprite("checkbox"), ((Image)toggle.targetGraphic).sprite);
                Assert.Equal(Image.Type.Sliced, ((Image)toggle.graphic).type);
                // Input fields and dropdowns share the search-field skin at 32, and the dropdown's
                // arrow is tinted gold.
                InputField field = Gui.CreateInputField(window.transform, Vector2.zero, "Name", 16, 200f, 30f).GetComponent<InputField>();
                Assert.Same(Skin.Sliced(32, Styles.Search), ((Image)field.targetGraphic).sprite);
                Dropdown drop = Gui.CreateDropDown(window.transform, 16, 200f, 30f).GetComponent<Dropdown>();
                Assert.Same(Skin.Sliced(32, Styles.Search), drop.GetComponent<Image>().sprite);
                Assert.Equal(Palette.Gold, drop.transform.Find("Arrow").GetComponent<Image>().color);

                // A control of the mod's own, styled through the manager afterwards.
                var own = new GameObject("Own", typeof(RectTransform));
                // The control is built by hand with a Button and an Image, so only
                // ApplyButtonStyle can give it the dark button skin checked afterwards.
                own.transform.SetParent(window.transform, false);
                Button later = own.AddComponent<Button>();
                later.image = own.AddComponent<Image>();
                Gui.ApplyButtonStyle(later);
                Assert.Same(Skin.Sliced(40, Styles.BtnDark), later.image.sprite);
            }
            finally { Object.Destroy(window); _game.Tick(); }
        }

        [Fact]
        public void OpenDropdownListIsRestyled()
        {
            // The dropdown sits straight on the front canvas. Show builds its list as
            // "Dropdown/Dropdown List" beneath it, which is only looked up after the two options
            // exist.
            Dropdown drop = Gui.CreateDropDown(Front, 16, 200f, 30f).GetComponent<Dropdown>();
            try
            {
                drop.options.Add(new Dropdown.OptionData("Oak"));
                drop.options.Add(new Dropdown.OptionData("Birch"));
                drop.Show();
                Transform list = Front.Find("Dropdown/Dropdown List");
                // The open list must have lost the wood sprite, and each of its two rows must use
                // colour tints, a gold check and a parchment label.
                Assert.NotSame(Gui.GetSprite("woodpanel_trophys"), list.GetComponent<Image>().sprite);
                Toggle[] rows = list.GetComponentsInChildren<Toggle>().ToArray();
                Assert.Equal(2, rows.Length);
                Assert.All(rows, r => Assert.Equal(Selectable.Transition.ColorTint, r.transition));
                Assert.All(rows, r => Assert.Equal(Palette.Gold, r.graphic.color));
                Assert.All(rows, r => Assert.Equal(Palette.Parchment, r.GetComponentInChildren<Text>().color));
            }
            finally { Object.Destroy(drop.gameObject); _game.Tick(); }
        }

        // A panel another mod built in the game's wood look on the front canvas, without the manager.
        static Image Wood(string name)
        {
            var go = new GameObject(name, typeof(RectTransform));
            go.transform.SetParent(Front, false);
            Image img = go.AddComponent<Image>();
            // The wood sprite is taken from Jotunn's manager, the same sprite the sweep is
            // expected to replace.
            img.sprite = Gui.GetSprite("woodpanel_trophys");
            return img;
        }

        [Fact]
        public void ItsCanvasesAreSweptWhenTheStartScreenAndTheHudAreBuilt()
        {
            // The first panel is made in the world and must be reskinned when logging out builds
            // the start screen. The second is made on the start screen and must be reskinned when
            // the HUD is built.
            Image menu = Wood("menuPanel"), hud = null;
            try
            {
                Game.instance.Logout();
                _game.Tick(20);
                Assert.Same(PanelSkin, menu.sprite);
                hud = Wood("hudPanel");
                _game.EnterWorld();
                _game.Tick(2);
                Assert.Same(PanelSkin, hud.sprite);
            }
            finally
            {
                Object.Destroy(menu.gameObject);
                if (hud) Object.Destroy(hud.gameObject);
                // Re-enters the world so the tests after this one start in-world again.
                _game.EnterWorld();
            }
        }

        // Another mod's piece, added through Jotunn's prefab manager before the world is entered.
        static GameObject RunePiece()
        {
            var go = new GameObject("piece_runelantern");
            // The prefab stays inactive and survives scene loads, so it outlives the logout and
            // its components do not start running.
            go.SetActive(false);
            Object.DontDestroyOnLoad(go);
            go.AddComponent<ZNetView>();
            Piece piece = go.AddComponent<Piece>();
            piece.m_name = "Rune lantern";
            go.AddComponent<HoverText>().m_text = "Rune lantern";
            // The plug-in's name "Rune Works" is what the build panel and hover text are expected
            // to show.
            PrefabManager.Instance.AddPrefab(new CustomPrefab(go, new BepInPlugin("test.rune.works", "Rune Works", "1.0")));
            return go;
        }

        [Fact]
        public void BuildPanelAndHoverTextNameTheModThatAddedAPiece()
        {
            // The piece is registered before logging out, so entering the world again puts it in
            // the scene's prefab table, as the following assert checks.
            GameObject prefab = RunePiece();
            Game.instance.Logout();
            _game.Tick(5);
            Player player = _game.EnterWorld();
            Assert.Same(prefab, ZNetScene.instance.GetPrefab("piece_runelantern"));
            // A piece table holding only this prefab, plus one copy placed 1.5 units in front of
            // the player for hovering.
            var table = new GameObject("RuneTable").AddComponent<PieceTable>();
            table.m_pieces.Add(prefab);
            GameObject placed = Object.Instantiate(prefab, player.transform.position + player.transform.forward * 1.5f, Quaternion.identity);
            placed.SetActive(true);
            // ToggleNoPlacementCost flips a flag, so finally flips it back.
            player.ToggleNoPlacementCost();
            try
            {
                // In place mode, the build panel's "desc" text under "build" must name the mod.
                player.SetPlaceMode(table);
                _game.Tick(3);
                TMP_Text desc = Hud.instance.transform.GetComponentsInChildren<TMP_Text>(true).First(t => t.name == "desc" && t.transform.parent.name == "build");
                Assert.Contains("· Rune Works", desc.text);
                // Place mode is left so the player hovers the placed copy, and the hover's "src"
                // text then names the mod.
                player.SetPlaceMode(null);
                _game.Tick(3);
                Assert.Same(placed, player.GetHoverObject());
                TMP_Text src = HudRoot.Root.GetComponentsInChildren<TMP_Text>().FirstOrDefault(t => t.name == "src");
                Assert.Equal("· Rune Works", src?.text);
            }
            finally
            {
                player.SetPlaceMode(null);
                player.ToggleNoPlacementCost();
                // The placed copy is removed through ZNetScene, and the table object is destroyed,
                // before a short tick.
                ZNetScene.instance.Destroy(placed);
                Object.Destroy(table.gameObject);
                _game.Tick(2);
            }
        }
    }
}
