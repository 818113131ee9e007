// Chest jobs: the game's stack-all through the keep rule, the chest window's keys and craft seal,
// quick stack into nearby chests, sorting, and a marked group carried into a chest.
using System;
using System.Linq;
using BepInEx.Configuration;
using LanlaNia;
using LanlaNia.Inv;
using UnityEngine;
using Xunit;
using static TalmeVikUI.Tests.InventoryTests;

namespace TalmeVikUI.Tests
{
    /// <summary>
    /// Tests the chest and bag jobs through real key presses and clicks on a chest placed beside
    /// the player. The constructor enters the world and ticks before each test. Place, Open, Lock,
    /// Close and Remove below handle the chest and the window, while Own, Click, Mark and
    /// ClickNamed come from InventoryTests. Every test puts positions, stacks, key bindings and
    /// cell locks back in finally, so the shared player's bag is the same for the next test. Lock
    /// is an Alt+click toggle, so calling it a second time on a cell unlocks it.
    /// </summary>
    [Collection("game")]
    public class ChestTests
    {
        readonly GameFixture _g;
        readonly Player _p;
        /// <summary>
        /// Read again on each use, so it always points at the player's current inventory.
        /// </summary>
        Inventory Inv => _p.GetInventory();
        static InventoryGui Gui => InventoryGui.instance;

        public ChestTests(GameFixture g) { _g = g; _p = g.EnterWorld(); g.Tick(2); }

        [Fact]
        public void StackAllLeavesTheHotbarAndLockedCellsInTheBag()
        {
            // The chest's one stone gives stack-all a matching pile to join.
            var chest = Place();
            chest.GetInventory().AddItem("Stone", 1, 1, 0, 0L, "");
            // A free main-bag cell, which is later locked with stone put in it.
            var free = Slots.FindMain(Inv, false);
            var row = Inv.GetAllItems().First(i => i.m_shared.m_name == "$item_stone");
            int n = row.m_stack;
            // Row 0 is the hotbar, so these 5 stones sit outside the main rows.
            var hot = Own(Inv, "Stone", 5, 6, 0);
            var locked = Own(Inv, "Stone", 7, free.x, free.y);
            Open(chest);
            Lock(Gui.m_playerGrid, free);
            // The PlaceStacks stat is read first, so the one press can be shown to add exactly 1.
            float stacks = Stat(PlayerStatType.PlaceStacks);
            try
            {
                Gui.m_stackAllButton.onClick.Invoke();
                Assert.False(Inv.ContainsItem(row));
                Assert.True(Inv.ContainsItem(hot) && Inv.ContainsItem(locked));
                // The chest's 1 stone plus the n stones moved from the loose pile.
                Assert.Equal(1 + n, chest.GetInventory().CountItems("$item_stone"));
                Assert.Equal(stacks + 1, Stat(PlayerStatType.PlaceStacks));
            }
            finally
            {
                Lock(Gui.m_playerGrid, free);
                Close();
                Inv.RemoveItem(hot); Inv.RemoveItem(locked);
                // The moved stones come back as one stack, because the original item now lies in
                // the chest.
                Inv.AddItem("Stone", n, 1, 0, 0L, "");
                Remove(chest);
            }
        }

        [Fact]
        public void ChestKeysPutAllPastALockedCellAndTakeAllAndTheHammerSealsTheChest()
        {
            var chest = Place();
            var cells = Inv.GetAllItems().ToDictionary(i => i, i => i.m_gridPos);
            Open(chest);
            // Slot 0 of the chest keys is bound to F9 and slot 2 to F10, the put-all and take-all
            // used below.
            Bind(Plugin.ChestKeys[0], KeyCode.F9);
            Bind(Plugin.ChestKeys[2], KeyCode.F10);
            try
            {
                var zdo = chest.GetComponent<ZNetView>().GetZDO();
                Lock(Gui.ContainerGrid, new Vector2i(0, 0));
                // Locking chest cell (0,0) writes "0.0" into the chest's ZDO, so the lock travels
                // with the chest.
                Assert.Equal("0.0", zdo.GetString(Slots.LockKey));
                _g.Press(KeyCode.F9);
                Assert.Null(chest.GetInventory().GetItemAt(0, 0));       // a locked chest cell takes nothing
                // the main rows below the hotbar went; the hotbar and the reserved rows stay
                Assert.All(cells.Keys, i => Assert.Equal(cells[i].y == 0 || cells[i].y >= Slots.MainRows(Inv), Inv.ContainsItem(i)));
                // Everything that left the bag arrived in the chest.
                Assert.Equal(cells.Keys.Count(i => !Inv.ContainsItem(i)), chest.GetInventory().NrOfItems());
                _g.Press(KeyCode.F10);
                Assert.Equal(0, chest.GetInventory().NrOfItems());
                Assert.Equal(cells.Count, Inv.NrOfItems());
                Lock(Gui.ContainerGrid, new Vector2i(0, 0));
                // Unlocking the cell clears the stored key to an empty string.
                Assert.Equal("", zdo.GetString(Slots.LockKey));
                // The craft button toggles the seal. Once on, the chest is blocked and its ZDO
                // holds "1".
                ClickNamed(LanlaNia.Patches.InventoryGuiPatches.Chest.Panel, "craft");
                Assert.True(LanlaNia.Core.Stock.Blocked(chest));
                Assert.Equal("1", zdo.GetString("talmevik.nocraft"));
                ClickNamed(LanlaNia.Patches.InventoryGuiPatches.Chest.Panel, "craft");
                Assert.False(LanlaNia.Core.Stock.Blocked(chest));
            }
            finally
            {
                Unbind(Plugin.ChestKeys[0]); Unbind(Plugin.ChestKeys[2]);
                Close();
                // Items that came back have their old cells set again.
                foreach (var kv in cells) if (Inv.ContainsItem(kv.Key)) kv.Key.m_gridPos = kv.Value;
                Remove(chest);
            }
        }

        [Fact]
        public void QuickStackKeyPutsLikeItemsIntoNearbyChestsOnly()
        {
            var near = Place();
            // The far chest stands 40 m away along x and holds a stone, so a wrongly reached chest
            // would show as missing stones.
            var far = Place(40f);
            near.GetInventory().AddItem("Wood", 1, 1, 0, 0L, "");
            far.GetInventory().AddItem("Stone", 1, 1, 0, 0L, "");
            var wood = Inv.GetAllItems().First(i => i.m_shared.m_name == "$item_wood");
            int n = wood.m_stack, stone = Inv.CountItems("$item_stone");
            Bind(Plugin.StackKeys[0], KeyCode.F6);
            Open();                                                   // the stack keys work with the bag open too
            try
            {
                _g.Press(KeyCode.F6);
                Assert.False(Inv.ContainsItem(wood));
                Assert.Equal(1 + n, near.GetInventory().CountItems("$item_wood"));
                Assert.Equal(stone, Inv.CountItems("$item_stone"));   // the far chest is out of range
            }
            finally
            {
                Unbind(Plugin.StackKeys[0]);
                Close();
                // The wood returns at (0,1) as one stack.
                Inv.AddItem("Wood", n, 1, 0, 0L, "").m_gridPos = new Vector2i(0, 1);
                Remove(near); Remove(far);
            }
        }

        [Fact]
        public void SortKeyOrdersTheMainRowsByNameAndLeavesTheHotbarAndLockedCells()
        {
            Open();
            var cells = Inv.GetAllItems().ToDictionary(i => i, i => i.m_gridPos);
            var stone = Inv.GetAllItems().First(i => i.m_shared.m_name == "$item_stone");
            // A wooden shield at (7,3) gives the sort one more name to place.
            var shield = Own(Inv, "ShieldWood", 1, 7, 3);
            Lock(Gui.m_playerGrid, stone.m_gridPos);
            Bind(Plugin.SortKeys[0], KeyCode.F4);
            try
            {
                _g.Press(KeyCode.F4);
                Assert.Equal(cells[stone], stone.m_gridPos);
                var hotbar = cells.Keys.Where(i => cells[i].y == 0);
                Assert.All(hotbar, i => Assert.Equal(cells[i], i.m_gridPos));
                // Reads the main rows below the hotbar in reading order, with 8 cells to a row,
                // leaving out the locked stone. It then turns each item into its localized name.
                var sorted = Inv.GetAllItems().Where(i => i.m_gridPos.y >= 1 && i.m_gridPos.y < Slots.MainRows(Inv) && i != stone)
                    .OrderBy(i => i.m_gridPos.y * 8 + i.m_gridPos.x).Select(i => Localization.instance.Localize(i.m_shared.m_name)).ToList();
                // The sorted names must already be in ordinal order.
                Assert.Equal(sorted.OrderBy(s => s, StringComparer.Ordinal), sorted);
                Assert.NotNull(Inv.GetItemAt(0, 1));                  // packed from the first cell under the hotbar
            }
            finally
            {
                Unbind(Plugin.SortKeys[0]);
                Lock(Gui.m_playerGrid, stone.m_gridPos);
                Inv.RemoveItem(shield);
                foreach (var kv in cells) kv.Key.m_gridPos = kv.Value;
                Close();
            }
        }

        [Fact]
        public void CtrlHeldClicksMarkAGroupThatOneDropCarriesIntoTheChest()
        {
            var chest = Place();
            var wood = Inv.GetAllItems().First(i => i.m_shared.m_name == "$item_wood");
            var stone = Inv.GetAllItems().First(i => i.m_shared.m_name == "$item_stone");
            // The cells and counts are saved so the finally block can rebuild both stacks.
            Vector2i w = wood.m_gridPos, s = stone.m_gridPos;
            int nw = wood.m_stack, ns = stone.m_stack;
            Open(chest);
            try
            {
                // Mark puts each item into the selection. The count of 2 shows that both were
                // taken.
                Mark(_g, wood); Mark(_g, stone);
                Assert.Equal(2, Selection.Count);
                Click(Gui.m_playerGrid, w);                           // picks the group up
                Assert.True(Selection.Group);
                Click(Gui.ContainerGrid, new Vector2i(0, 0));
                // Thirty frames give the group drop time to move every item.
                _g.Tick(30);
                Assert.False(Inv.ContainsItem(wood) || Inv.ContainsItem(stone));
                Assert.Equal(nw, chest.GetInventory().CountItems("$item_wood"));
                Assert.Equal(ns, chest.GetInventory().CountItems("$item_stone"));
            }
            finally
            {
                Close();
                Inv.AddItem("Wood", nw, 1, 0, 0L, "").m_gridPos = w;
                Inv.AddItem("Stone", ns, 1, 0, 0L, "").m_gridPos = s;
                Remove(chest);
            }
        }

        [Fact]
        public void AChestFillsFromTheTopAndKeepsACoinPileAboveTheStackCapThroughALoad()
        {
            var chest = Place();
            try
            {
                var inv = chest.GetInventory();
                // The first item added to an empty chest lands in the top-left cell.
                Assert.Equal(new Vector2i(0, 0), inv.AddItem("Wood", 5, 1, 0, 0L, "").m_gridPos);
                Own(inv, "Coins", 1500, 4, 1);
                var pkg = new ZPackage();
                inv.Save(pkg);
                inv.Load(new ZPackage(pkg.GetArray()));
                // After the save and load the coin pile still holds 1500, so the load does not cut
                // it down to the stack size.
                Assert.Equal(1500, inv.GetItemAt(4, 1).m_stack);
            }
            finally { Remove(chest); }
        }

        [Fact]
        public void ACtrlClickLetGoAtOnceStillMovesTheItemIntoTheChest()
        {
            var chest = Place();
            var shield = Own(Inv, "ShieldWood", 1, 6, 2);
            Open(chest);
            try
            {
                // Ctrl goes down for one click only and is let go before any frame passes.
                Input.Press(KeyCode.LeftControl);
                Click(Gui.m_playerGrid, shield.m_gridPos);
                Input.Release(KeyCode.LeftControl);
                _g.Tick(2);
                Assert.False(Inv.ContainsItem(shield));
                Assert.Equal(1, chest.GetInventory().CountItems("$item_shield_wood"));
                // The item moved at once and nothing was left marked.
                Assert.Equal(0, Selection.Count);
            }
            finally { Close(); Inv.RemoveItem(shield); Remove(chest); }
        }

        [Fact]
        public void RestockTopsUpFromANearbyChestAndConsolidateMergesTheBagButNotTheReservedRows()
        {
            var near = Place();
            // 40 wood in the near chest, placed at its cell (0,0).
            Own(near.GetInventory(), "Wood", 40, 0, 0);
            var wood = Inv.GetAllItems().First(i => i.m_shared.m_name == "$item_wood");
            int n = wood.m_stack;
            Bind(Plugin.StackKeys[1], KeyCode.F9);
            Bind(Plugin.StackKeys[2], KeyCode.F10);
            ItemDrop.ItemData loose = null, parked = null;
            try
            {
                _g.Press(KeyCode.F9);
                // Restock fills the bag's wood to 50. The chest gives up 50 minus n, so with n at
                // 30 it keeps 20.
                Assert.Equal(50, wood.m_stack);
                Assert.Equal(40 - (50 - n), near.GetInventory().CountItems("$item_wood"));
                wood.m_stack = 20;
                // A loose pile of 15 in the main bag, and a parked pile of 10 on the action row.
                loose = Own(Inv, "Wood", 15, 5, 2);
                parked = Own(Inv, "Wood", 10, 1, Slots.ActionRow(Inv));
                _g.Press(KeyCode.F10);
                // Consolidate merges the loose 15 into the 20 to make 35, and leaves the action
                // row's 10 alone.
                Assert.Equal(35, wood.m_stack);
                Assert.False(Inv.ContainsItem(loose));
                Assert.Equal(10, parked.m_stack);
            }
            finally
            {
                Unbind(Plugin.StackKeys[1]); Unbind(Plugin.StackKeys[2]);
                wood.m_stack = n;
                Inv.RemoveItem(loose); Inv.RemoveItem(parked);
                Remove(near);
            }
        }

        [Fact]
        public void ChestSortKeyOrdersTheWholeChestAndLeavesItsLockedCells()
        {
            var chest = Place();
            var inv = chest.GetInventory();
            // The locked cell (0,0) holds stone. Wood is split into piles of 5 and 7 at (4,1) and
            // (3,0), with coal at (2,1).
            var stone = Own(inv, "Stone", 5, 0, 0);
            Own(inv, "Wood", 5, 4, 1); Own(inv, "Coal", 5, 2, 1); Own(inv, "Wood", 7, 3, 0);
            Open(chest);
            Lock(Gui.ContainerGrid, new Vector2i(0, 0));
            Bind(Plugin.ChestSortKeys[0], KeyCode.F4);
            try
            {
                _g.Press(KeyCode.F4);
                Assert.Equal(new Vector2i(0, 0), stone.m_gridPos);
                Assert.Equal("$item_coal", inv.GetItemAt(1, 0).m_shared.m_name);
                // The locked stone stays put, coal follows at (1,0), and both wood piles merge
                // into 12 at (2,0), so three items remain.
                Assert.Equal(12, inv.GetItemAt(2, 0).m_stack);           // both wood piles as one
                Assert.Equal(3, inv.NrOfItems());
            }
            finally { Unbind(Plugin.ChestSortKeys[0]); Lock(Gui.ContainerGrid, new Vector2i(0, 0)); Close(); Remove(chest); }
        }

        // ---- helpers ----
        Container Place(float dist = 1.5f)
        {
            // The chest stands dist metres from the player along x. The default of 1.5 is in reach
            // of the quick-stack keys.
            var go = UnityEngine.Object.Instantiate(ZNetScene.instance.GetPrefab("piece_chest_wood"), _p.transform.position + new Vector3(dist, 0f, 0f), Quaternion.identity);
            _g.Tick();
            return go.GetComponent<Container>();
        }

        /// <summary>
        /// The chest is destroyed through ZNetScene, and one frame lets the destroy take effect.
        /// </summary>
        void Remove(Container c) { ZNetScene.instance.Destroy(c.gameObject); _g.Tick(); }

        void Open(Container c = null)
        {
            // With a chest, Interact opens its window. Without one, Tab opens the bag only when it
            // is closed, because Tab toggles.
            if (c) c.Interact(_p, false, false);
            else if (!InventoryGui.IsVisible()) _g.Press(KeyCode.Tab);
            _g.Tick(3);
            Assert.True(InventoryGui.IsVisible());
        }

        /// <summary>
        /// Escape is pressed only when the window is open.
        /// </summary>
        void Close() { if (InventoryGui.IsVisible()) _g.Press(KeyCode.Escape); _g.Tick(3); }

        void Lock(InventoryGrid grid, Vector2i cell)
        {
            // Alt held during the click toggles the lock on that cell.
            Input.Press(KeyCode.LeftAlt);
            Click(grid, cell);
            Input.Release(KeyCode.LeftAlt);
        }

        static void Bind(ConfigEntry<KeyboardShortcut> e, KeyCode k) => e.Value = new KeyboardShortcut(k);
        /// <summary>
        /// Unbind sets the entry back to its default shortcut.
        /// </summary>
        static void Unbind(ConfigEntry<KeyboardShortcut> e) => e.Value = (KeyboardShortcut)e.DefaultValue;

        /// <summary>
        /// The value comes from the profile's first stats table, looked up by stat type.
        /// </summary>
        static float Stat(PlayerStatType t) => Game.instance.GetPlayerProfile().m_playerStats[0][t];
    }
}
