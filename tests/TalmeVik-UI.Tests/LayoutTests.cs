// Screen layout: the HUD's elements and the inventory's panels are placed against the game's screens, which fill the
// canvas, so each element ends at its anchor on the screen and each panel fits the screen.
using LanlaNia.Patches;
using UnityEngine;
using Xunit;
using P = LanlaNia.Core.Prefs;

namespace TalmeVikUI.Tests
{
    /// <summary>
    /// The "game" collection runs these tests one at a time against the single shared GameFixture,
    /// so no other test moves the HUD while frames are read.
    /// </summary>
    [Collection("game")]
    public class LayoutTests
    {
        readonly GameFixture _game;
        /// <summary>
        /// xUnit builds a new instance for every test, so each test enters the world, where the HUD
        /// and the inventory exist.
        /// </summary>
        public LayoutTests(GameFixture game) { _game = game; game.EnterWorld(); }

        /// <summary>
        /// Builds a screen rectangle from the corners that GetWorldCorners fills in the order
        /// bottom-left, top-left, top-right, bottom-right, so corners 0 and 2 are the minimum and
        /// maximum read as pixels.
        /// </summary>
        static Rect OnScreen(RectTransform rt)
        {
            var c = new Vector3[4];
            rt.GetWorldCorners(c);
            return Rect.MinMaxRect(c[0].x, c[0].y, c[2].x, c[2].y);
        }

        [Fact]
        public void HudElementsSitAtTheirCornersOfTheScreen()
        {
            // The HUD gets a few frames to lay itself out before its frames are read.
            _game.Tick(3);
            float w = Screen.width, h = Screen.height;
            Rect vitals = P.Vitals.LiveFrame(), hotbar = P.Hotbar.LiveFrame(), map = P.Minimap.LiveFrame();
            // Each check bounds only the edges nearest the element's anchor: on a 1920×1080 screen
            // the vitals must start left of 480 and have a yMin below 270.
            Assert.True(vitals.xMin < w / 4 && vitals.yMin < h / 4, "vitals " + vitals);
            Assert.True(hotbar.xMin < w / 4 && hotbar.yMax > h * 3 / 4, "hotbar " + hotbar);
            Assert.True(map.xMax > w * 3 / 4 && map.yMax > h * 3 / 4, "minimap " + map);
        }

        [Fact]
        public void TheInventoryPanelsFitTheScreen()
        {
            _game.Press(KeyCode.Tab);
            _game.Tick(30);
            // Tab toggles the inventory, so the finally block presses it again and waits, leaving
            // the inventory closed for the next test.
            try
            {
                Assert.True(InventoryGui.IsVisible());
                // The screen is grown by one pixel on every side so that a panel flush with an
                // edge still counts as inside after rounding.
                Rect screen = new Rect(-1f, -1f, Screen.width + 2f, Screen.height + 2f);
                Rect panel = OnScreen(InventoryGuiPatches.View.Panel), craft = OnScreen(InventoryGuiPatches.Craft.Panel);
                foreach (Rect r in new[] { panel, craft })
                {
                    Assert.True(screen.Contains(r.min) && screen.Contains(r.max), r.ToString());
                    // A panel must also be taller than a third of the screen, so a panel shrunk to
                    // almost nothing does not pass.
                    Assert.True(r.height > Screen.height / 3, r.ToString());
                }
            }
            finally { _game.Press(KeyCode.Tab); _game.Tick(30); }
        }
    }
}
