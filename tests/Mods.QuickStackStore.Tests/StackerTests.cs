// Quick Stack Store and AzuAutoStore: the plug-in's stack buttons run Quick Stack Store's quick stack
// and restock; both mods' slot and favourite queries count the plug-in's equipment, quick and locked
// cells; Quick Stack Store's buttons and trash can stay hidden and its pad key waits while the
// plug-in's pad navigation runs.
using System;
using System.Linq;
using LanlaNia.Inv;
using UnityEngine;
using Xunit;
using static TalmeVikUI.Tests.World;

namespace TalmeVikUI.Tests
{
    /// <summary>
    /// Tests in the "game" collection run one at a time rather than in parallel, since each one
    /// drives the same live world through the shared GameFixture.
    /// </summary>
    [Collection("game")]
    public class StackerTests : IDisposable
    {
        readonly GameFixture _g;
        readonly Player _p;
        readonly int _wood;
        Container _chest;
        Inventory Inv => _p.GetInventory();
        /// <summary>
        /// Searches the inventory GUI's whole hierarchy, inactive objects included, for the object
        /// named "rsseg" that holds the b0 and b1 buttons clicked below; First throws if it is
        /// missing.
        /// </summary>
        static Transform Buttons => InventoryGui.instance.transform.GetComponentsInChildren<Transform>(true).First(t => t.name == "rsseg");

        // A chest 15 m off: in the mods' range, out of the plug-in's own stack range (10 m).
        public StackerTests(GameFixture g)
        {
            _g = g; _p = g.EnterWorld(); g.Tick(2);
            // The starting wood count is kept so Dispose can give the player the same amount back.
            _wood = Inv.CountItems("$item_wood");
            _chest = Place(g, _p, 15f);
        }

        /// <summary>
        /// xUnit builds a fresh instance for every test and disposes it afterwards, so each test
        /// starts with the inventory closed, no chest, and no coal or copper ore.
        /// </summary>
        public void Dispose()
        {
            Close(_g);
            Remove(_g, _chest);
            // Every wood stack is removed, including any the player started with, and then one
            // stack of the recorded count goes back at cell (0, 1).
            foreach (string name in new[] { "$item_wood", "$item_coal", "$item_copperore" })
                foreach (var it in Inv.GetAllItems().Where(i => i.m_shared.m_name == name).ToList()) Inv.RemoveItem(it);
            Inv.AddItem("Wood", _wood, 1, 0, 0L, "").m_gridPos = new Vector2i(0, 1);
        }

        [Fact]
        public void TheStackButtonsRunItsQuickStackAndRestock()
        {
            // The chest holds 10 copper ore and the player 5, so b1 is traced as the restock: the
            // chest's 10 join the player's stack for 15.
            Own(_chest.GetInventory(), "CopperOre", 10, 1, 0);
            var ore = Own(Inv, "CopperOre", 5, 7, 2);
            var coal = Own(Inv, "Coal", 4, 5, 2);
            Open(_g, _p);
            ClickNamed(Buttons, "b1");
            Assert.Equal(15, ore.m_stack);
            // One coal in the chest makes coal a kind the chest already holds, so b0 moves all 4
            // of the player's coal in, giving 1 + 4 = 5.
            Own(_chest.GetInventory(), "Coal", 1, 0, 0);
            ClickNamed(Buttons, "b0");
            Assert.False(Inv.ContainsItem(coal));
            Assert.Equal(5, _chest.GetInventory().CountItems("$item_coal"));
        }

        [Fact]
        public void ItsQuickStackLeavesTheQuickAndLockedCellsAndItsRestockFillsTheQuickRowButNotTheEquipmentRow()
        {
            // One wood in the chest gives the quick stack a match, so every wood stack would move
            // unless its cell is kept.
            Own(_chest.GetInventory(), "Wood", 1, 0, 0);
            var quick = Own(Inv, "Wood", 2, 0, Slots.QuickRow(Inv));
            var locked = Own(Inv, "Wood", 3, 7, 2);
            var loose = Own(Inv, "Wood", 4, 6, 2);
            Open(_g, _p);
            // The alt-click on the locked stack's cell marks it locked, and the finally block
            // repeats the same click so the cell is not left locked for the next test.
            AltClick(InventoryGui.instance.m_playerGrid, locked.m_gridPos);
            try
            {
                ClickNamed(Buttons, "b0");
                Assert.False(Inv.ContainsItem(loose));
                Assert.True(Inv.ContainsItem(quick) && Inv.ContainsItem(locked));
                // A wood stack in the equipment row, added after the quick stack, checks that
                // restock passes that row by while still topping up the quick-row stack from the
                // chest.
                var worn = Own(Inv, "Wood", 2, Slots.Belt, Slots.EqRow(Inv));
                ClickNamed(Buttons, "b1");
                Assert.Equal(2, worn.m_stack);
                Assert.True(quick.m_stack > 2);
            }
            finally { AltClick(InventoryGui.instance.m_playerGrid, locked.m_gridPos); }
        }

        [Fact]
        public void AzuAutoStoreStoresAllButTheQuickAndLockedCells()
        {
            Own(_chest.GetInventory(), "Wood", 1, 0, 0);
            var quick = Own(Inv, "Wood", 2, 0, Slots.QuickRow(Inv));
            var locked = Own(Inv, "Wood", 3, 7, 2);
            var loose = Own(Inv, "Wood", 4, 6, 2);
            Open(_g, _p);
            // The lock is set with the inventory open, and the inventory is then closed before the
            // Period key that triggers AzuAutoStore's store.
            AltClick(InventoryGui.instance.m_playerGrid, locked.m_gridPos);
            Close(_g);
            try
            {
                _g.Press(KeyCode.Period);
                Assert.False(Inv.ContainsItem(loose));
                Assert.True(Inv.ContainsItem(quick) && Inv.ContainsItem(locked));
            }
            finally { Open(_g, _p); AltClick(InventoryGui.instance.m_playerGrid, locked.m_gridPos); }
        }

        [Fact]
        public void ItsButtonsAndTrashCanStayHidden()
        {
            Open(_g, _p);
            _g.Tick(2);
            var mod = typeof(QuickStackStore.ButtonRenderer);
            // Every static non-public field of ButtonRenderer is read as a Component; the count
            // uses Unity's bool conversion, so exactly eight must be live, and Assert.All would
            // throw on a null one.
            var buttons = mod.GetFields(System.Reflection.BindingFlags.Static | System.Reflection.BindingFlags.NonPublic)
                .Select(f => (Component)f.GetValue(null)).ToList();
            Assert.Equal(8, buttons.Count(b => b));
            Assert.All(buttons, b => Assert.False(b.gameObject.activeSelf));
            var trash = (Component)typeof(QuickStackStore.TrashModule).GetField("trashRoot", System.Reflection.BindingFlags.Static | System.Reflection.BindingFlags.NonPublic).GetValue(null);
            Assert.True(trash && !trash.gameObject.activeSelf);
        }

        [Fact]
        public void ItsPadKeyWaitsWhileThePluginsPadNavigationRuns()
        {
            Own(_chest.GetInventory(), "Coal", 1, 0, 0);
            var coal = Own(Inv, "Coal", 4, 5, 2);
            try
            {
                _g.Press(KeyCode.JoystickButton3);                 // Y opens the inventory on the pad
                Assert.True(PadNav.Active);
                // JoystickButton9 is pressed while pad navigation is active and the coal must
                // stay; after B closes the inventory and three ticks pass, the same press must
                // move it into the chest.
                _g.Press(KeyCode.JoystickButton9);
                Assert.True(Inv.ContainsItem(coal));
                _g.Press(KeyCode.JoystickButton1);                 // B closes it
                _g.Tick(3);
                Assert.False(InventoryGui.IsVisible() || PadNav.Active);
                _g.Press(KeyCode.JoystickButton9);
                Assert.False(Inv.ContainsItem(coal));
            }
            finally { _g.Press(KeyCode.RightShift); _g.Tick(5); }
        }
    }
}
