// Adventure Backpacks loaded: the worn backpack has its own cell and its contents a rail beside the
// bag, ctrl-click moves items between bag and backpack with the mod's moving flag set, the
// backpack's own window docks, and a cape worn with it gets its own slot whose look goes into the
// player's ZDO for the other players.
using System.Linq;
using LanlaNia.Inv;
using LanlaNia.Patches;
using UnityEngine;
using UnityEngine.EventSystems;
using Xunit;

namespace TalmeVikUI.Tests
{
    [Collection("game")]
    public class BackpacksTests
    {
        readonly GameFixture _g;
        readonly Player _p;
        Inventory Inv => _p.GetInventory();

        public BackpacksTests(GameFixture g) { _g = g; _p = g.EnterWorld(); g.Tick(2); }

        // An item of the mod's or the game's, from the console's spawn as the player gets one ("p" picks it up).
        ItemDrop.ItemData Spawn(string prefab)
        {
            // devcommands toggles cheats, so it runs before and after the spawn only when cheats
            // were off, which leaves them as they were.
            bool was = Terminal.m_cheat;
            if (!was) global::Console.instance.RunLine("devcommands");
            global::Console.instance.RunLine("spawn " + prefab + " 1 1 0.5 p");
            if (!was) global::Console.instance.RunLine("devcommands");
            // Unity's bool test skips items with no drop prefab. Last throws if the spawn added
            // nothing; with several matches it takes the last one listed.
            return Inv.GetAllItems().Last(i => i.m_dropPrefab && i.m_dropPrefab.name == prefab);
        }

        /// <summary>
        /// Only active grids count, and Single throws unless exactly one grid shows the inventory,
        /// so the rail must be visible.
        /// </summary>
        static InventoryGrid GridOf(Inventory inv) =>
            InventoryGui.instance.GetComponentsInChildren<InventoryGrid>(false).Single(g => g.GetInventory() == inv);

        void CtrlClick(InventoryGrid grid, Vector2i p)
        {
            // A tick passes with Control held before the left pointer-down is sent straight to the
            // cell's handler, with no raycast. First throws if no cell has position p.
            Input.Press(KeyCode.LeftControl);
            _g.Tick();
            grid.GetComponentsInChildren<InventoryElement>(true).First(e => e.Position.x == p.x && e.Position.y == p.y)
                .GetComponent<UIInputHandler>().OnPointerDown(new PointerEventData(EventSystem.current) { button = PointerEventData.InputButton.Left });
            Input.Release(KeyCode.LeftControl);
            _g.Tick(2);
        }

        /// <summary>
        /// Closes the inventory if it is open, then unequips and removes each item in the order
        /// given.
        /// </summary>
        void Done(params ItemDrop.ItemData[] items)
        {
            if (InventoryGui.IsVisible()) _g.Press(KeyCode.Tab);
            foreach (var it in items) { _p.UnequipItem(it); Inv.RemoveItem(it); }
            _g.Tick(5);
        }

        [Fact]
        public void TheBackpackHasItsCellAndItsContentsARailAndCtrlClickMovesItemsBothWays()
        {
            // List.Find gives null when no entry has that name, so a missing entry fails with an
            // exception rather than with false.
            Assert.True(LanlaNia.Core.Supported.All.Find(a => a.Name == "Adventure Backpacks").Installed);
            var pack = Spawn("BackpackMeadows");
            try
            {
                _p.UseItem(null, pack, true);
                _g.Tick(5);
                Assert.Equal(Slots.SlotCell(Inv, Slots.Backpack), pack.m_gridPos);
                Inventory contents = AdventureBackpacks.API.ABAPI.GetEquippedBackpackInventory(_p);
                _g.Press(KeyCode.Tab);
                _g.Tick(5);
                Assert.True(InventoryGuiPatches.Backpack.Shown);
                var rail = GridOf(contents);
                var wood = Inv.GetAllItems().First(i => i.m_shared.m_name == "$item_wood");
                // After this move wood.m_gridPos is its cell in the backpack, which is why the
                // same position is clicked on the rail next.
                CtrlClick(InventoryGui.instance.m_playerGrid, wood.m_gridPos);
                Assert.Contains(wood, contents.GetAllItems());
                Assert.DoesNotContain(wood, Inv.GetAllItems());
                CtrlClick(rail, wood.m_gridPos);
                Assert.Contains(wood, Inv.GetAllItems());
                // This holds only if the spawned backpack had nothing else in it.
                Assert.Empty(contents.GetAllItems());
            }
            finally { Done(pack); }
        }

        [Fact]
        public void TheBackpacksOwnWindowDocksBesideTheBag()
        {
            var pack = Spawn("BackpackIron");
            try
            {
                _p.UseItem(null, pack, true);
                _g.Tick(5);
                _g.Press(KeyCode.I);
                _g.Tick(5);
                Assert.True(InventoryGui.instance.IsContainerOpen());
                Assert.True(InventoryGuiPatches.Chest.Docked);
                Assert.False(InventoryGuiPatches.Backpack.Shown);     // the rail gives way to the docked window
            }
            finally { Done(pack); }
        }

        [Fact]
        public void ACapeWornWithTheBackpackHasItsOwnSlotAndItsLookGoesToTheZdo()
        {
            var pack = Spawn("BackpackMeadows");
            var cape = Spawn("CapeDeerHide");
            try
            {
                _p.UseItem(null, pack, true);
                _p.UseItem(null, cape, true);
                _g.Tick(5);
                Assert.True(pack.m_equipped && cape.m_equipped);
                // The item's own flag and the player's check must agree that both the pack and the
                // cape are worn.
                Assert.True(_p.IsItemEquiped(pack) && _p.IsItemEquiped(cape));
                Assert.Equal(Slots.SlotCell(Inv, Slots.Cape), cape.m_gridPos);
                Assert.Equal(Slots.SlotCell(Inv, Slots.Backpack), pack.m_gridPos);
                ZDO zdo = _p.GetComponent<ZNetView>().GetZDO();
                // The ZDO holds the stable hash of the cape's prefab name under the hashed key
                // LanlaNia.cape, and holds 0 once the cape is taken off.
                Assert.Equal("CapeDeerHide".GetStableHashCode(), zdo.GetInt("LanlaNia.cape".GetStableHashCode()));
                _p.UnequipItem(cape);
                Assert.Equal(0, zdo.GetInt("LanlaNia.cape".GetStableHashCode()));
            }
            finally { Done(cape, pack); }
        }
    }
}
