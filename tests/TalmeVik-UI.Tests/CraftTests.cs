// Crafting with materials from nearby chests, the crafting panel, the craft queue, the split dialog
// and the style-variant picker, driven as the player would: at a workbench, through the plug-in's
// own panel and the game's crafting.
using System;
using System.Collections.Generic;
using System.Linq;
using LanlaNia.Inv;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using Xunit;

namespace TalmeVikUI.Tests
{
    /// <summary>
    /// Shares the game fixture with the other test classes; the category filter outlives a test, as
    /// the food-chip test shows, so such state is put back.
    /// </summary>
    [Collection("game")]
    public class CraftTests
    {
        readonly GameFixture _game;
        public CraftTests(GameFixture game) { _game = game; }

        /// <summary>
        /// First throws InvalidOperationException if no recipe has that name.
        /// </summary>
        static Recipe Recipe(string name) => ObjectDB.instance.m_recipes.First(r => r.name == name);

        // Opens the workbench's crafting (Use on it) with the player's wood moved into a chest 8 m off.
        static (CraftingStation bench, Container chest) Workshop(Spot s)
        {
            // Two ticks let the placed bench and chest come up before the chest is filled.
            var bench = s.Spawn<CraftingStation>("piece_workbench", 0, 2);
            var chest = s.Spawn<Container>("piece_chest_wood", 0, -8);
            s.Tick(2);
            // ToList takes the wood stacks first, since moving them changes the inventory being
            // enumerated.
            foreach (var wood in s.Player.GetInventory().GetAllItems().Where(i => i.m_shared.m_name == "$item_wood").ToList())
                chest.GetInventory().MoveItemToThis(s.Player.GetInventory(), wood);
            // The player ends with no wood, so any wood a test needs is carried on purpose or
            // drawn from the chest.
            return (bench, chest);
        }

        [Fact]
        public void CraftsThroughTheQueueTakingCarriedWoodFirstThenTheChests()
        {
            using var s = new Spot(_game, 100);
            var (bench, chest) = Workshop(s);
            Player p = s.Player;
            // Four wood carried: the end state shows these go first and the chest pays only the
            // rest, e.g. a 10-wood recipe would take 6 from the chest.
            p.GetInventory().AddItem("Wood", 4, 1, 0, 0, "");
            // E uses the bench, opening the inventory with it as the crafting station.
            s.Press(KeyCode.E);
            Assert.True(InventoryGui.IsVisible());
            Assert.Equal(bench, p.GetCurrentCraftingStation());

            // The panel's list is the game's recipe list, built by the plug-in; the shield counts the chest's wood.
            Recipe shield = Recipe("Recipe_ShieldWood");
            var list = CraftState.Available(InventoryGui.instance).Cast<object>().ToList();
            // RecipeOf is compared by reference against the Recipe taken from ObjectDB.
            Assert.True(CraftState.CanOf(list.First(x => CraftState.RecipeOf(x) == shield)));

            // The search (Ctrl+F, typing) narrows the list.
            s.Press(KeyCode.F, KeyCode.LeftControl);
            Input.Type("shield");
            // Three ticks let the typed filter apply before the rows are read; exactly one row
            // must remain.
            s.Tick(3);
            Assert.Contains("Wood shield", Assert.Single(Rows()).Find("n").GetComponent<TMP_Text>().text);
            // Clicking the row selects the recipe; the craft button then queues one craft rather
            // than crafting at once.
            Spot.Click(Row("Wood shield"));
            Assert.Equal(shield, CraftState.RecipeOf(CraftState.Selected(InventoryGui.instance)));
            Spot.Click(Spot.Find(InventoryGui.instance.transform, "craft/craft"));
            Assert.Single(CraftQueue.Items);
            // 150 ticks are long enough for the queued craft to finish.
            s.Tick(150);
            // The game's craft and repair buttons are no other mod's tabs: no foreign tab shows.
            Assert.False(Spot.Find(InventoryGui.instance.transform, "craft/tab5").gameObject.activeSelf);

            Assert.Empty(CraftQueue.Items);
            Assert.Equal(1, p.GetInventory().CountItems("$item_shield_wood"));
            Assert.Equal(0, p.GetInventory().CountItems("$item_wood"));
            // The carried wood is gone entirely and the chest is left with 24.
            Assert.Equal(24, chest.GetInventory().CountItems("$item_wood"));
        }

        [Fact]
        public void QueueStallsWhenMaterialsRunOutAndClosingAsksFirst()
        {
            using var s = new Spot(_game, 200);
            var (bench, chest) = Workshop(s);
            // Leaves 15 wood in the chest, enough for one shield and not for two, by the asserts
            // below.
            chest.GetInventory().RemoveItem("$item_wood", 15);
            s.Press(KeyCode.E);
            Spot.Click(Row("Wood shield"));
            var craft = Spot.Find(InventoryGui.instance.transform, "craft/craft");
            Spot.Click(craft);
            // Each click queues one more craft, so Total is 2.
            Spot.Click(craft);
            Assert.Equal(2, CraftQueue.Total());
            s.Tick(150);

            // One shield made from the 15 wood; the second waits, paused, until wood is back and play is pressed.
            Assert.Equal(1, s.Player.GetInventory().CountItems("$item_shield_wood"));
            Assert.True(CraftQueue.Paused);
            Assert.Equal(1, CraftQueue.Total());
            chest.GetInventory().AddItem("Wood", 10, 1, 0, 0, "");
            // qp is the queue's play button, which resumes the paused queue.
            Spot.Click(Spot.Find(InventoryGui.instance.transform, "queue/qp"));
            s.Tick(150);
            Assert.Equal(2, s.Player.GetInventory().CountItems("$item_shield_wood"));
            Assert.Empty(CraftQueue.Items);

            // Closing with a queue left asks; the reset button clears the queue and closes.
            chest.GetInventory().AddItem("Wood", 10, 1, 0, 0, "");
            s.Tick();
            Spot.Click(craft);
            // Escape with a craft still queued does not close the inventory; the qexit prompt
            // opens instead.
            s.Press(KeyCode.Escape);
            Assert.True(InventoryGui.IsVisible());
            var ask = Spot.Find(InventoryGui.instance.transform, "qexit");
            Assert.True(ask.gameObject.activeInHierarchy);
            // reset empties the queue and closes the inventory; two ticks let both happen.
            Spot.Click(Spot.Find(ask, "reset"));
            s.Tick(2);
            Assert.Empty(CraftQueue.Items);
            Assert.False(InventoryGui.IsVisible());
        }

        [Fact]
        public void ChestStockCountsOnlyChestsThatMayBeUsed()
        {
            using var s = new Spot(_game, 300);
            var (bench, chest) = Workshop(s);
            Player p = s.Player;
            // Setting the station directly, with no panel open, is enough for HaveRequirements to
            // count chests around it.
            p.SetCraftingStation(bench);
            Recipe shield = Recipe("Recipe_ShieldWood");
            ZDO zdo = chest.GetComponent<ZNetView>().GetZDO();
            // Ticks once before asking, so a change made to the chest just before is seen;
            // HaveRequirements is asked for one craft.
            bool Can() { s.Tick(); return p.HaveRequirements(shield, false, 1); }
            Assert.True(Can());

            // A chest with talmevik.nocraft set in its ZDO is left out; setting the value to empty
            // counts it again.
            zdo.Set("talmevik.nocraft", "1");
            Assert.False(Can());
            zdo.Set("talmevik.nocraft", "");
            Assert.True(Can());

            // Open by another player (who then owns it).
            zdo.SetOwner(ZDOMan.GetSessionID() + 1);
            // The in-use flag excludes the chest while another session owns it; ownership goes
            // back to this session before the next rule.
            zdo.Set(ZDOVars.s_inUse, 1);
            Assert.False(Can());
            zdo.Set(ZDOVars.s_inUse, 0);
            Assert.True(Can());
            zdo.SetOwner(ZDOMan.GetSessionID());

            // A private chest someone else built.
            zdo.Set(ZDOVars.s_creator, p.GetPlayerID() + 1);
            // Private with a different creator ID excludes it; Public restores it.
            chest.m_privacy = Container.PrivacySetting.Private;
            Assert.False(Can());
            chest.m_privacy = Container.PrivacySetting.Public;

            // Stacks below the world level don't count.
            Game.m_worldLevel = 1;
            // World level 1 excludes the chest's stacks; finally resets the level so a failed
            // assert doesn't leave it raised.
            try { Assert.False(Can()); }
            finally { Game.m_worldLevel = 0; }

            // Range is measured from the station: 15 m by default.
            chest.transform.position = bench.transform.position + new Vector3(0, 0, -14);
            // 14 m from the bench counts and 16 m doesn't, around the 15 m default; the chest then
            // goes to 10 m for the last checks.
            Assert.True(Can());
            chest.transform.position = bench.transform.position + new Vector3(0, 0, -16);
            Assert.False(Can());
            chest.transform.position = bench.transform.position + new Vector3(0, 0, -10);

            // With FromChests off only carried wood counts, and there is none, so the recipe can't
            // be made.
            LanlaNia.Plugin.FromChests.Value = false;
            try { Assert.False(Can()); }
            finally { LanlaNia.Plugin.FromChests.Value = true; }
            Assert.True(Can());
        }

        [Fact]
        public void SplitDialogTakesTypedDigitsAndHandsTheAmountToTheDrag()
        {
            using var s = new Spot(_game, 400);
            Inventory inv = s.Player.GetInventory();
            ItemDrop.ItemData berries = inv.GetItem("$item_raspberries");
            // had is the stack before splitting; the last asserts check that exactly 4 left it.
            int had = berries.m_stack;
            s.Press(KeyCode.Tab);
            InventoryGrid grid = InventoryGui.instance.m_playerGrid;
            // Shift held while pressing the berry cell opens the plug-in's split dialog.
            Input.Press(KeyCode.LeftShift);
            Spot.Down(Cell(grid, berries.m_gridPos));
            Input.Release(KeyCode.LeftShift);
            s.Tick(2);
            Transform dlg = Spot.Find(InventoryGui.instance.transform, "LanlaNia_Dialogs/split");
            Assert.True(dlg.gameObject.activeInHierarchy);

            // Digits typed within a second make one number; one past the stack starts over.
            s.Press(KeyCode.Alpha1);
            Assert.Equal(1f, InventoryGui.instance.m_splitDialog.SliderValue);
            s.Press(KeyCode.Alpha9);
            // 9 within the second makes 19 if the stack has that many; otherwise 19 exceeds it and
            // 9 starts over, e.g. a stack of 12 shows 9.
            Assert.Equal(had >= 19 ? 19f : 9f, InventoryGui.instance.m_splitDialog.SliderValue);
            s.Press(KeyCode.Alpha3);
            // 3 would make 193 or 93, more than the stack holds here, so it starts a new number.
            Assert.Equal(3f, InventoryGui.instance.m_splitDialog.SliderValue);
            s.Press(KeyCode.RightArrow);
            // The right arrow raises the amount by one, to 4.
            Assert.Equal(4f, InventoryGui.instance.m_splitDialog.SliderValue);
            s.Press(KeyCode.Return);
            // Return confirms the amount and closes the dialog; the 4 now rides on the drag.
            Assert.False(InventoryGui.instance.m_splitDialog.IsActive);

            // Scans cells row by row: index i is column i % width and row i / width, so with width
            // 8 index 10 is (2, 1); the first empty cell wins.
            Vector2i free = Enumerable.Range(0, inv.GetWidth() * inv.GetHeight()).Select(i => new Vector2i(i % inv.GetWidth(), i / inv.GetWidth()))
                .First(v => inv.GetItemAt(v.x, v.y) == null);
            // Pressing the empty cell drops the dragged 4 there.
            Spot.Down(Cell(grid, free));
            s.Tick(2);
            Assert.Equal(4, inv.GetItemAt(free.x, free.y).m_stack);
            Assert.Equal(had - 4, berries.m_stack);
        }

        [Fact]
        public void VariantPickerHandsTheChosenStyleToTheCraft()
        {
            using var s = new Spot(_game, 500);
            var (bench, chest) = Workshop(s);
            var shared = Recipe("Recipe_ShieldWood").m_item.m_itemData.m_shared;
            Sprite[] icons = shared.m_icons;
            // The recipe's shared item data is made to offer three styles, each with the first
            // icon; finally puts both back since this object outlives the test.
            shared.m_variants = 3;
            shared.m_icons = new[] { icons[0], icons[0], icons[0] };
            try
            {
                s.Press(KeyCode.E);
                Spot.Click(Row("Wood shield"));
                s.Tick(2);
                // The variant button opens the plug-in's picker; v2 picks style 2.
                Spot.Click(Spot.Find(InventoryGui.instance.transform, "variant"));
                s.Tick(2);
                Transform dlg = Spot.Find(InventoryGui.instance.transform, "LanlaNia_Dialogs/variant");
                Assert.True(dlg.gameObject.activeInHierarchy);
                Spot.Click(Spot.Find(dlg, "v2"));
                s.Tick(2);
                Assert.Equal(2, CraftState.SelectedVariant(InventoryGui.instance));
                // After the pick the game's own variant dialog is not shown.
                Assert.False(InventoryGui.instance.m_variantDialog.gameObject.activeSelf);
                Spot.Click(Spot.Find(InventoryGui.instance.transform, "craft/craft"));
                s.Tick(150);
                // The crafted shield carries the picked variant.
                Assert.Equal(2, s.Player.GetInventory().GetItem("$item_shield_wood").m_variant);
            }
            finally
            {
                shared.m_variants = 0;
                shared.m_icons = icons;
            }
        }

        [Fact]
        public void ARawRecipeIsListedInTheFoodGroupByTheFoodItBecomes()
        {
            using var s = new Spot(_game, 600);
            Workshop(s);
            s.Press(KeyCode.E);
            Transform cats = Spot.Find(InventoryGui.instance.transform, "cats");
            Spot.Click(Spot.Find(cats, "c4"));   // the food chip
            try
            {
                s.Tick(2);
                Assert.Contains("Bread dough", Assert.Single(Rows()).Find("n").GetComponent<TMP_Text>().text);
            }
            finally { Spot.Click(Spot.Find(cats, "c0")); }   // back to all, for the next test at the bench
        }

        /// <summary>
        /// Finds the grid's InventoryElement for a cell; First throws if no element sits at that
        /// position.
        /// </summary>
        static InventoryElement Cell(InventoryGrid grid, Vector2i pos) => grid.m_gridRoot.GetComponentsInChildren<InventoryElement>()
            .First(e => e.Position.x == pos.x && e.Position.y == pos.y);

        // The recipe row of the plug-in's list whose name reads so.
        static Component Row(string name) => Rows().First(t => t.Find("n").GetComponent<TMP_Text>().text.Contains(name));
        /// <summary>
        /// A row counts only when active with an active n child; Find returning null reads as false
        /// through Unity's object bool conversion, so rows without one are skipped.
        /// </summary>
        static IEnumerable<Transform> Rows() => Spot.All(InventoryGui.instance.transform)
            .Where(t => t.name.StartsWith("row") && t.gameObject.activeInHierarchy && t.Find("n") && t.Find("n").gameObject.activeSelf);
    }
}
