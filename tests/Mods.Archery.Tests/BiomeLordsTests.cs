// BiomeLords loaded: its Featherweight rows stay off while the plug-in runs the inventory, so the
// inventory keeps its rows and its items.
using Xunit;

namespace TalmeVikUI.Tests
{
    [Collection("game")]
    public class BiomeLordsTests
    {
        readonly GameFixture _g;
        public BiomeLordsTests(GameFixture g) { _g = g; }

        [Fact]
        public void FeatherweightLeavesThePlugInsRowsAlone()
        {
            Player p = _g.EnterWorld();
            Inventory inv = p.GetInventory();
            var bottom = inv.AddItem("Wood", 5, 1, 0, 0L, "");
            bottom.m_gridPos = new Vector2i(0, 3);
            int height = inv.GetHeight(), count = inv.NrOfItems();
            _g.Tick(30);
            Assert.True(height > 3);
            Assert.Equal(height, inv.GetHeight());
            Assert.Equal(count, inv.NrOfItems());
            inv.RemoveItem(bottom);
        }
    }
}
