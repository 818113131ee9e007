// Equipment and Quick Slots loaded: the plug-in leaves the player's inventory to it (no extra rows;
// the inventory, chest, crafting, tabs and hint panels stay the game's) and tells the player once;
// the settings window's list marks it installed.
using LanlaNia.Patches;
using TMPro;
using UnityEngine;
using Xunit;

namespace TalmeVikUI.Tests
{
    [Collection("game")]
    public class EaqsTests
    {
        readonly GameFixture _g;
        public EaqsTests(GameFixture g) { _g = g; }

        static string NoticeTitle()
        {
            var go = GameObject.Find("LanlaNia_Notice");
            return go && LanlaNia.Hud.NoticeModal.Open ? go.transform.Find("root/box/title").GetComponent<TextMeshProUGUI>().text : null;
        }

        static float Alpha(Component c) => c.GetComponent<CanvasGroup>() ? c.GetComponent<CanvasGroup>().alpha : 1f;

        [Fact]
        public void TheInventoryStaysTheGamesAndThePlayerIsToldOnce()
        {
            Player p = _g.EnterWorld();
            for (int i = 0; i < 200 && !LanlaNia.Hud.NoticeModal.Open; i++) _g.Tick();
            Assert.Equal(LanlaNia.Core.Loc.EaqsTitle, NoticeTitle());
            _g.Press(KeyCode.Escape);
            _g.Tick(120);
            Assert.False(LanlaNia.Hud.NoticeModal.Open);
            p.OnSpawned();                                           // a respawn tells nothing again
            _g.Tick(120);
            Assert.False(LanlaNia.Hud.NoticeModal.Open);

            Assert.True(LanlaNia.Core.Supported.All.Find(a => a.Name == "Equipment and Quick Slots").Installed);   // the settings list sees it
            Assert.Equal(4, p.GetInventory().GetHeight());          // the game's rows, none added
            _g.Press(KeyCode.Tab);
            _g.Tick(3);
            InventoryGui gui = InventoryGui.instance;
            Assert.True(InventoryGui.IsVisible());
            Assert.Same(gui.m_player, gui.m_playerGrid.transform.parent);   // the game's grid where the game put it
            Assert.Equal(1f, Alpha(gui.m_crafting));
            Assert.Equal(1f, Alpha(gui.m_info));
            Assert.Equal(1f, Alpha(gui.m_container));
            Assert.False(InventoryGuiPatches.Craft.Shown);
            _g.Press(KeyCode.Tab);
            _g.Tick(3);
        }
    }
}
