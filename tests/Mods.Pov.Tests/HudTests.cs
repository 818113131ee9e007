// Path of Valheiman's HUD parts: its widget faded with the plug-in's HUD and its badges placed left of
// the minimap by its corner setting, its parts registered as movable HUD elements, its creature bars
// and quick stack given way to the plug-in's, its tree window built once while hidden.
using System.Linq;
using HarmonyLib;
using LanlaNia.Hud;
using PassiveTree;
using PassiveTree.UI;
using TalmeVik.API;
using UnityEngine;
using Xunit;
using Plugin = LanlaNia.Plugin;

namespace TalmeVikUI.Tests
{
    [Collection("game")]
    public class PovHudTests
    {
        readonly GameFixture _game;
        public PovHudTests(GameFixture game) { _game = game; }

        [Fact]
        public void ItsHudPartsFollowThePlugInsHud()
        {
            _game.EnterWorld();
            StatSet stats = Progress.Current.Stats;
            // Its tree window waits two seconds after it is ready, is built hidden for a frame and
            // put away again.
            _game.Tick(200);
            GameObject tree = TreeWindow.Instance.root;
            Assert.False(tree.activeSelf);
            Assert.True(tree.transform.childCount > 0);
            Assert.Null(tree.GetComponent<CanvasGroup>());
            try
            {
                // Faded with the HUD: the open inventory fades it out.
                CanvasGroup group = HudWidget.Instance.GetComponent<CanvasGroup>();
                Assert.Equal(1f, group.alpha);
                _game.Press(KeyCode.Tab);
                _game.Tick(30);
                Assert.Equal(0f, group.alpha);
                Assert.False(group.blocksRaycasts);
                _game.Press(KeyCode.Tab);
                _game.Tick(30);
                Assert.Equal(1f, group.alpha);

                // Left of the minimap the plug-in places its badges; in the other corner they keep
                // their own place, and back left of the minimap the plug-in places them again.
                RectTransform badges = HudWidget.Instance.panel;
                Vector2 placed = badges.anchoredPosition;
                Assert.NotEqual(new Vector2(-250f, -20f), placed);
                PassiveTree.Plugin.HudCorner.Value = PassiveTree.Plugin.Corner.TopLeft;
                _game.Tick(2);
                Assert.Equal(new Vector2(20f, -20f), badges.anchoredPosition);
                PassiveTree.Plugin.HudCorner.Value = PassiveTree.Plugin.Corner.LeftOfMinimap;
                _game.Tick(2);
                Assert.Equal(placed, badges.anchoredPosition);

                // Its badges, tasks, monolith bar and buff strip are movable HUD elements.
                string[] ids = HudElements.Snapshot().Where(e => e.Owner == "talmeVik.valheim.ui").Select(e => e.Id).ToArray();
                Assert.Contains("pov.badges", ids);
                Assert.Contains("pov.tasks", ids);
                Assert.Contains("pov.monolith", ids);
                Assert.Contains("pov.pt_buffstrip", ids);

                // Its creature bars give way to the plug-in's, its own with the override off.
                Transform Bars() => EnemyHud.instance.transform.Find("PT_AilmentBars");
                Assert.True(Bars() == null || !Bars().gameObject.activeSelf);
                Plugin.OverridePovBars.Value = false;
                _game.Tick(2);
                Assert.True(Bars().gameObject.activeSelf);

                // Its quick stack is handled by the plug-in while the plug-in is on.
                stats.Set(PassiveTree.Stat.TidyPack, 1f);
                _game.Tick();
                Assert.False(QuickStack.Has);
                Assert.True(LanlaNia.Mods.Pov.TidyTaken);
            }
            finally
            {
                PassiveTree.Plugin.HudCorner.Value = PassiveTree.Plugin.Corner.LeftOfMinimap;
                Plugin.OverridePovBars.Value = true;
                stats.Set(PassiveTree.Stat.TidyPack, 0f);
                _game.Tick(3);
            }
        }

        // An element given a place of its own, as the HUD editor saves it.
        static LanlaNia.Core.Prefs.Elem Elem(string id) => LanlaNia.Core.Prefs.All.First(e => e.Key == "x.talmeVik.valheim.ui." + id);

        // Placed through the plug-in, its monolith bar only fades (its own SetAlpha no longer puts it
        // back) and its dodge badge stops following the stamina.
        [Fact]
        public void ItsPartsPlacedThroughThePlugInAreLeftWhereTheyAre()
        {
            Player me = _game.EnterWorld();
            _game.Tick(40);
            RectTransform root = (RectTransform)GameObject.Find("PT_MonolithGuardBar").transform.Find("Root");
            GameObject dodge = HudWidget.Instance.panel.Find("PT_Dodge").gameObject;
            try
            {
                root.anchoredPosition = new Vector2(77f, 77f);
                _game.Tick();
                Assert.Equal(new Vector2(0f, -90f), root.anchoredPosition);
                Assert.True(dodge.activeSelf);

                Elem("pov.monolith").PosX.Value = 0.5f;
                Elem("pov.monolith").PosY.Value = 0.5f;
                Elem("pov.badges").PosX.Value = 0.5f;
                Elem("pov.badges").PosY.Value = 0.5f;
                _game.Tick();
                root.anchoredPosition = new Vector2(77f, 77f);
                Traverse.Create(me).Field("m_stamina").SetValue(0f);
                _game.Tick();
                Assert.Equal(new Vector2(77f, 77f), root.anchoredPosition);
                Assert.Equal(1f, root.parent.GetComponent<CanvasGroup>().alpha);
                Assert.True(dodge.activeSelf);
            }
            finally
            {
                foreach (string id in new[] { "pov.monolith", "pov.badges" })
                {
                    Elem(id).PosX.Value = -1f;
                    Elem(id).PosY.Value = -1f;
                }
                _game.Tick(3);
            }
        }

        // Its logo goes on the main menu only while the plug-in's menu extras are on.
        [Fact]
        public void ItsLogoFollowsTheMenuExtrasOption()
        {
            _game.EnterWorld();
            bool Logo() => FejdStartup.instance.m_mainMenu.transform.Find("PT_Logo") != null;
            try
            {
                Plugin.MenuModExtras.Value = false;
                PovGearTests.MainMenu(_game);
                Assert.False(Logo());
                _game.EnterWorld();
                Plugin.MenuModExtras.Value = true;
                PovGearTests.MainMenu(_game);
                Assert.True(Logo());
            }
            finally
            {
                Plugin.MenuModExtras.Value = true;
                _game.EnterWorld();
            }
        }

        // Its rune reveal plate: the plug-in's message banner steps down clear of it while it shows.
        [Fact]
        public void TheBannerStepsClearOfItsRuneReveal()
        {
            Player me = _game.EnterWorld();
            RectTransform banner = HudRoot.Root.GetComponentsInChildren<RectTransform>(true).First(t => t.name == "banner");
            _game.Tick(2);
            float y = banner.anchoredPosition.y;
            ItemDrop.ItemData rune = me.GetInventory().AddItem("PT_RuneOfGuise", 1, 1, 0, 0, "");
            try
            {
                _game.Tick(30);
                Assert.True(RuneReveal.instance.gameObject.activeSelf);
                Assert.True(banner.anchoredPosition.y < y);
                _game.Tick(180);
                Assert.False(RuneReveal.instance.gameObject.activeSelf);
                Assert.Equal(y, banner.anchoredPosition.y);
            }
            finally
            {
                me.GetInventory().RemoveItem(rune);
                _game.Tick(2);
            }
        }
    }
}
