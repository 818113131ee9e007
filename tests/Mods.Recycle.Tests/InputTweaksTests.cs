// InputTweaks loaded: its keyboard cell navigation over the plug-in's inventory grid.
using System.Linq;
using LanlaNia.Inv;
using UnityEngine;
using Xunit;

namespace TalmeVikUI.Tests
{
    [Collection("game")]
    public class InputTweaksTests
    {
        readonly GameFixture _game;
        public InputTweaksTests(GameFixture game) { _game = game; }

        [Fact]
        public void ItsCellWalkSkipsHiddenCellsAndReachesTheCellsOfAGridThatGrew()
        {
            Assert.True(LanlaNia.Core.Supported.All.Single(a => a.Name == "InputTweaks").Installed);
            using var s = new Spot(_game, 3200);
            Inventory inv = s.Player.GetInventory();
            s.Press(KeyCode.Tab);
            Assert.True(InventoryGui.IsVisible());
            s.Press(KeyCode.DownArrow);   // its lists are collected, the focus on the first cell
            Assert.Equal(new Vector2i(0, 0), GridSkin.HoverCell.El.Position);

            LanlaNia.Core.Prefs.Slots.Value = 36;
            ItemDrop.ItemData shield = null;
            try
            {
                s.Tick(30);
                Assert.Equal(5 + 5, inv.GetHeight());
                Assert.True(Slots.Dead(inv, 4, 4));
                shield = RecycleTests.Shield(inv, 3, 4);
                s.Tick(2);

                foreach (KeyCode k in new[] { KeyCode.DownArrow, KeyCode.DownArrow, KeyCode.DownArrow, KeyCode.DownArrow,
                    KeyCode.RightArrow, KeyCode.RightArrow, KeyCode.RightArrow, KeyCode.RightArrow })
                    s.Press(k);
                // The last step, onto the hidden cell (4,4), is not taken.
                Assert.Equal(new Vector2i(3, 4), GridSkin.HoverCell.El.Position);
                // Enter presses the focused cell: the shield there is taken up.
                s.Press(KeyCode.Return);
                Assert.Same(shield, HarmonyLib.Traverse.Create(InventoryGui.instance).Field("m_dragItem").GetValue());
            }
            finally
            {
                InventoryGui.instance.Hide();
                if (shield != null) inv.RemoveItem(shield);
                LanlaNia.Core.Prefs.Slots.Value = 32;
                s.Tick(30);
            }
        }
    }
}
