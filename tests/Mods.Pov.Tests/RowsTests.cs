// Path of Valheiman's extra inventory rows: its row tick is taken over by the plug-in, which keeps the
// rows its talent gives in the player's data and adds them to its own grid.
using PassiveTree;
using Xunit;

namespace TalmeVikUI.Tests
{
    [Collection("game")]
    public class PovRowsTests
    {
        readonly GameFixture _game;
        public PovRowsTests(GameFixture game) { _game = game; }

        [Fact]
        public void ItsRowTalentGrowsThePlugInsGrid()
        {
            Player me = _game.EnterWorld();
            StatSet stats = Progress.Current.Stats;
            Inventory inv = me.GetInventory();
            _game.Tick(40);
            int height = inv.GetHeight();
            Assert.False(me.m_customData.ContainsKey("pt.invrows"));
            try
            {
                // Its tick runs twice a second; its own resize to its four rows plus two never happens.
                stats.Set(Stat.InventoryRows, 2f);
                _game.Tick(40);
                Assert.Equal("2", me.m_customData["pt.invrows"]);
                Assert.Equal(height + 2, inv.GetHeight());

                stats.Set(Stat.InventoryRows, 0f);
                _game.Tick(40);
                Assert.False(me.m_customData.ContainsKey("pt.invrows"));
                Assert.Equal(height, inv.GetHeight());
            }
            finally
            {
                stats.Set(Stat.InventoryRows, 0f);
                _game.Tick(40);
            }
        }
    }
}
