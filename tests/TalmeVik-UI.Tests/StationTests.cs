// Stations and automation: the station window (smelter key + Use), fuel and ore from nearby chests
// on Use, auto-fill, the no-cost cheat, area pickup, and the spawn console command (stacked, and equipping with e).
using System;
using System.Linq;
using LanlaNia.Inv;
using UnityEngine;
using Xunit;

namespace TalmeVikUI.Tests
{
    /// <summary>
    /// Every class in the "game" collection shares one GameFixture, and xUnit runs the classes of a
    /// collection one after another, so these tests never drive the single game instance at the
    /// same time. xUnit builds a new instance for each test, so the constructor and Dispose run
    /// around every single test.
    /// </summary>
    [Collection("game")]
    public class StationTests : IDisposable
    {
        /// <summary>
        /// Shared game fixture that xUnit injects for the "game" collection; tests reach the world
        /// only through a Spot built on it.
        /// </summary>
        readonly GameFixture _game;
        // Auto-fill is off except in its own test, so it doesn't load stations under the others.
        public StationTests(GameFixture game) { _game = game; LanlaNia.Plugin.SmelterAuto.Value = false; }
        /// <summary>
        /// Runs after every test, even one that failed, so later tests and other classes always see
        /// auto-fill switched back on.
        /// </summary>
        public void Dispose() => LanlaNia.Plugin.SmelterAuto.Value = true;

        // A smelter 2 m ahead and a chest 8 m behind holding copper ore and coal; the player has
        // seen copper ore before (so the window lists it) but carries none.
        static (Smelter smelter, ZDO zdo, Container chest) Furnace(Spot s, int ore = 5, int coal = 5)
        {
            // Spot.Spawn takes sideways and forward offsets from the spot: the smelter sits 2 m
            // ahead and the chest 8 m behind, so the chest is 10 m from the station.
            var smelter = s.Spawn<Smelter>("smelter", 0, 2);
            var chest = s.Spawn<Container>("piece_chest_wood", 0, -8);
            // Two frames pass before the chest is filled, so the freshly spawned pieces exist in
            // the world when items are added to them.
            s.Tick(2);
            chest.GetInventory().AddItem(ZNetScene.instance.GetPrefab("CopperOre"), ore);
            chest.GetInventory().AddItem(ZNetScene.instance.GetPrefab("Coal"), coal);
            Inventory inv = s.Player.GetInventory();
            // AddItem returns the new stack and RemoveItem takes that same stack out again, so the
            // player has picked up copper ore once but the bag ends with none of it.
            inv.RemoveItem(inv.AddItem("CopperOre", 1, 1, 0, 0, ""));
            // The smelter's ZDO is returned because the tests read the queued ore count, the fuel
            // and the rule string from it rather than from the component.
            return (smelter, smelter.GetComponent<ZNetView>().GetZDO(), chest);
        }

        /// <summary>
        /// Counts by the item's shared name token, not by prefab name; Coal below works the same
        /// way.
        /// </summary>
        static int Ore(Container c) => c.GetInventory().CountItems("$item_copperore");
        static int Coal(Container c) => c.GetInventory().CountItems("$item_coal");

        [Fact]
        public void StationWindowOpensOnTheKeyAndItsSwitchesLetUseFeedFromChests()
        {
            using var s = new Spot(_game, 1000);
            var (smelter, zdo, chest) = Furnace(s);
            // Alt with the Use key opens the window instead of using the station.
            s.Press(KeyCode.E, KeyCode.LeftAlt);
            Assert.True(SmelterView.IsOpen);
            Assert.Equal(0, zdo.GetInt(ZDOVars.s_queued));   // the same press loads nothing

            // The station window is built under InventoryGui, in the plug-in's dialog holder.
            Transform dlg = Spot.Find(InventoryGui.instance.transform, "LanlaNia_Dialogs/smelter");
            // Row r0 is the ore and row r1 is the fuel; each "on" switch adds a "+Name" entry to
            // the rule string. The string starts with "=" and separates its entries with commas.
            Spot.Click(Spot.Find(dlg, "r0/on"));
            Spot.Click(Spot.Find(dlg, "r1/on"));
            Assert.Equal("=+CopperOre,+Coal", zdo.GetString("talmevik_smelter"));
            // The gear opens the ore's rules; plus raises "keep" 1, 2, 3 and minus takes one back.
            Spot.Click(Spot.Find(dlg, "r0/rules"));
            for (int i = 0; i < 3; i++) Spot.Click(Spot.Find(dlg, "det/l0/p"));
            Spot.Click(Spot.Find(dlg, "det/l0/m"));
            // The keep rule is kept as a "|k" suffix on the ore's own entry, and the coal entry is
            // left as it was. After three clicks on plus and one on minus, keep is 2.
            Assert.Equal("=+CopperOre|k2,+Coal", zdo.GetString("talmevik_smelter"));
            Spot.Click(Spot.Find(dlg, "close"));
            // The window gets 40 frames to close before the next check.
            s.Tick(40);
            Assert.False(SmelterView.IsOpen);

            // A plain Use now draws one ore from the chest, 5 to 4, and puts it into the first
            // queue slot, item0.
            s.Press(KeyCode.E);
            Assert.Equal(1, zdo.GetInt(ZDOVars.s_queued));
            Assert.Equal("CopperOre", zdo.GetString("item0"));
            Assert.Equal(4, Ore(chest));
            // Shift with Use feeds fuel: one coal leaves the chest and the fuel rises to exactly
            // 1.
            s.Press(KeyCode.E, KeyCode.LeftShift);
            Assert.Equal(1f, zdo.GetFloat(ZDOVars.s_fuel));
            Assert.Equal(4, Coal(chest));
        }

        [Fact]
        public void AutoFillLoadsStationsWithRulesFromChestsWithin40mNeverFromTheBag()
        {
            using var s = new Spot(_game, 1100);
            // Switched on for this test only; Dispose switches it on again anyway.
            LanlaNia.Plugin.SmelterAuto.Value = true;
            var (smelter, zdo, chest) = Furnace(s);
            // This smelter and its chest both lie more than 40 m from the spot. The ore chest is
            // only 4 m from the smelter, yet the smelter must stay empty.
            var far = s.Spawn<Smelter>("smelter", 0, 41);
            var farChest = s.Spawn<Container>("piece_chest_wood", 0, 45);
            // A smelter with no rule string, placed 3 m beside the ruled one.
            var plain = s.Spawn<Smelter>("smelter", 3, 2);
            s.Tick(2);
            farChest.GetInventory().AddItem(ZNetScene.instance.GetPrefab("CopperOre"), 5);
            // The rules are written straight to the ZDO, in the same form the window saves, rather
            // than through clicks.
            zdo.Set("talmevik_smelter", "=+CopperOre,+Coal");
            ZDO farZdo = far.GetComponent<ZNetView>().GetZDO();
            farZdo.Set("talmevik_smelter", "=+CopperOre");
            // Three ore in the bag; the check below requires that auto-fill leaves them there.
            s.Player.GetInventory().AddItem("CopperOre", 3, 1, 0, 0, "");
            // The loop stops at the first queued ore, so the checks that follow show what the
            // first pass loads, with at most 100 frames of waiting.
            for (int i = 0; i < 100 && zdo.GetInt(ZDOVars.s_queued) == 0; i++) s.Tick();   // the auto-fill runs every 1.5 s

            Assert.Equal(1, zdo.GetInt(ZDOVars.s_queued));
            Assert.Equal(1f, zdo.GetFloat(ZDOVars.s_fuel));
            Assert.Equal(4, Ore(chest));
            Assert.Equal(3, s.Player.GetInventory().CountItems("$item_copperore"));
            Assert.Equal(0, farZdo.GetInt(ZDOVars.s_queued));
            Assert.Equal(0, plain.GetComponent<ZNetView>().GetZDO().GetInt(ZDOVars.s_queued));   // no rules, no auto-fill
        }

        [Fact]
        public void KeepCapAndStopRulesHoldOreBack()
        {
            using var s = new Spot(_game, 1200);
            var (smelter, zdo, chest) = Furnace(s);
            chest.GetInventory().AddItem(ZNetScene.instance.GetPrefab("Copper"), 3);
            // Each call clears the queue, sets "+CopperOre" with the given suffix, and presses Use
            // six times, one more than the chest's 5 ore, so only the rule or the stock can stop
            // the loading. It returns how many ore went in.
            int Loads(string rule)
            {
                zdo.Set(ZDOVars.s_queued, 0);
                zdo.Set("talmevik_smelter", "=+CopperOre" + rule);
                for (int i = 0; i < 6; i++) s.Press(KeyCode.E);
                int n = zdo.GetInt(ZDOVars.s_queued);
                // The loaded ore goes back into the chest, so every call starts again with 5 ore.
                chest.GetInventory().AddItem(ZNetScene.instance.GetPrefab("CopperOre"), n);
                return n;
            }
            // Worked numbers: with no rule all 5 load. With keep 3, 5 − 3 = 2 load. With cap 1,
            // one loads. With stop 5, the chest already holds 3 bars, so 2 queued ore reach 5.
            Assert.Equal(5, Loads(""));
            Assert.Equal(2, Loads("|k3"));   // keep 3 in the chests
            Assert.Equal(1, Loads("|c1"));   // at most 1 queued
            Assert.Equal(2, Loads("|s5"));   // stop once bars in chests + queued ore reach 5
        }

        [Fact]
        public void LockedCellsOfAClosedChestGiveNoOreAndTakeNoQuickStack()
        {
            using var s = new Spot(_game, 1700);
            var (smelter, zdo, chest) = Furnace(s);   // ore in cell 0.0, coal in 1.0
            // Locked while the chest was open, kept on its ZDO: the ore's cell and the empty one after the coal.
            chest.GetComponent<ZNetView>().GetZDO().Set(Slots.LockKey, "0.0,2.0");
            zdo.Set("talmevik_smelter", "=+CopperOre");
            // The only ore sits in a locked cell, so Use loads nothing and the chest keeps all 5.
            s.Press(KeyCode.E);
            Assert.Equal(0, zdo.GetInt(ZDOVars.s_queued));
            Assert.Equal(5, Ore(chest));

            // Fifty coal in the bag to quick-stack into the chest, which already holds coal.
            s.Player.GetInventory().AddItem("Coal", 50, 1, 0, 0, "");
            // The first quick-stack key is bound to F6 for one press. The finally restores the
            // configured default, so other tests see the usual binding.
            LanlaNia.Plugin.StackKeys[0].Value = new BepInEx.Configuration.KeyboardShortcut(KeyCode.F6);
            try { s.Press(KeyCode.F6); }
            finally { LanlaNia.Plugin.StackKeys[0].Value = (BepInEx.Configuration.KeyboardShortcut)LanlaNia.Plugin.StackKeys[0].DefaultValue; }
            // Quick stack puts nothing into the locked empty cell 2,0; the coal it adds beyond
            // cell 1,0 lands in 3,0, the next cell that is not locked.
            Assert.Null(chest.GetInventory().GetItemAt(2, 0));
            Assert.Equal("$item_coal", chest.GetInventory().GetItemAt(3, 0)?.m_shared.m_name);
        }

        [Fact]
        public void EjectDropsTheQueuedOreAsOneStack()
        {
            using var s = new Spot(_game, 1300);
            var (smelter, zdo, chest) = Furnace(s);
            zdo.Set("talmevik_smelter", "=+CopperOre,+Coal");
            for (int i = 0; i < 3; i++) s.Press(KeyCode.E);
            Assert.Equal(3, zdo.GetInt(ZDOVars.s_queued));
            // Alt with Use opens the window that holds the eject buttons.
            s.Press(KeyCode.E, KeyCode.LeftAlt);
            Transform dlg = Spot.Find(InventoryGui.instance.transform, "LanlaNia_Dialogs/smelter");
            Spot.Click(Spot.Find(dlg, "r0/eject"));
            s.Tick(2);
            Assert.Equal(0, zdo.GetInt(ZDOVars.s_queued));
            // Single() requires exactly one copper ore drop near the spot, and it must carry all 3
            // queued ore.
            ItemDrop dropped = Drops(s, "$item_copperore").Single();
            Assert.Equal(3, dropped.m_itemData.m_stack);
            // Fuel comes out in whole units only.
            zdo.Set(ZDOVars.s_fuel, 2.6f);
            s.Tick(30);
            Spot.Click(Spot.Find(dlg, "r1/eject"));
            s.Tick(2);
            Assert.Equal(0.6f, zdo.GetFloat(ZDOVars.s_fuel), 3);
            Assert.Equal(2, Drops(s, "$item_coal").Single().m_itemData.m_stack);
            Spot.Click(Spot.Find(dlg, "close"));
        }

        [Fact]
        public void NoCostCheatFuelsAndLoadsWithoutTheItem()
        {
            using var s = new Spot(_game, 1400);
            var fire = s.Spawn<Fireplace>("fire_pit", 0, 2);
            s.Tick(2);
            Inventory inv = s.Player.GetInventory();
            // All wood leaves the bag, so a plain Use has nothing to feed the fire with.
            inv.RemoveItem("$item_wood", inv.CountItems("$item_wood"));
            ZDO fz = fire.GetComponent<ZNetView>().GetZDO();
            float fuel = fz.GetFloat(ZDOVars.s_fuel);
            s.Press(KeyCode.E);
            // The check allows a drop because the fire burns fuel while frames pass.
            Assert.True(fz.GetFloat(ZDOVars.s_fuel) <= fuel);   // without the cheat nothing goes in

            // Cheats turns dev commands on for the block, so the console accepts "nocost". The
            // first "nocost" switches the cheat on, and the one in the finally switches it off
            // again.
            using (Cheats(true))
            {
                global::Console.instance.RunLine("nocost");
                try
                {
                    fuel = fz.GetFloat(ZDOVars.s_fuel);
                    s.Press(KeyCode.E);
                    // Accepts anything above 0.9 of a unit added, which leaves room for what burns
                    // between the two reads.
                    Assert.True(fz.GetFloat(ZDOVars.s_fuel) > fuel + 0.9f);
                    // The fire moves 10 m aside, so the smelter spawned on its spot becomes what
                    // the next Use aims at.
                    fire.transform.position += new Vector3(-10f, 0f, 0f);
                    var smelter = s.Spawn<Smelter>("smelter", 0, 2);
                    s.Tick(2);
                    s.Press(KeyCode.E);
                    ZDO sz = smelter.GetComponent<ZNetView>().GetZDO();
                    Assert.Equal("CopperOre", sz.GetString("item0"));
                    s.Press(KeyCode.E, KeyCode.LeftShift);
                    Assert.Equal(1f, sz.GetFloat(ZDOVars.s_fuel));
                }
                finally { global::Console.instance.RunLine("nocost"); }
            }
            // Both "nocost" lines have run, so the cheat is off again and cannot leak into later
            // tests.
            Assert.False(s.Player.NoCostCheat());
        }

        [Fact]
        public void AreaPickupHarvestsReadyNeighboursWithinTheRadius()
        {
            using var s = new Spot(_game, 1500);
            // Three bushes 2 m apart, at sideways offsets 0, 2 and 4; the first is the one Use
            // aims at.
            var bushes = Enumerable.Range(0, 3).Select(i => s.Spawn<Pickable>("RaspberryBush", i * 2, 2)).ToArray();
            // The hive stands 2 m behind the first bush, inside the radius, so the area pickup
            // reaches it too.
            var hive = s.Spawn<Beehive>("piece_beehive", 0, 4);
            s.Tick(2);
            // Level 2 gives the hive something to take; an area pickup must bring it to 0.
            hive.GetComponent<ZNetView>().GetZDO().Set(ZDOVars.s_level, 2);
            // The hover text of a ready bush advertises the area pickup hint.
            Assert.Contains(LanlaNia.Core.Loc.HintArea, bushes[0].GetHoverText());

            s.Press(KeyCode.E, KeyCode.LeftShift);
            // The target and the bush 2 m off are picked; the one 4 m off is past the 3 m radius.
            Assert.Equal(new[] { false, false, true }, bushes.Select(b => b.CanBePicked()));
            Assert.Equal(0, hive.GetComponent<ZNetView>().GetZDO().GetInt(ZDOVars.s_level));
            // Two picked bushes give two raspberry drops near the spot.
            Assert.Equal(2, Drops(s, "$item_raspberries").Length);

            // Same-kind only leaves the hive; a plain Use picks the target alone.
            LanlaNia.Plugin.AreaSame.Value = true;
            try
            {
                // Resetting the picked flag on the ZDO makes the bushes ready again without
                // waiting for them to regrow.
                foreach (var b in bushes) b.GetComponent<ZNetView>().GetZDO().Set(ZDOVars.s_picked, false);
                hive.GetComponent<ZNetView>().GetZDO().Set(ZDOVars.s_level, 2);
                s.Tick(2);
                s.Press(KeyCode.E, KeyCode.LeftShift);
                Assert.Equal(new[] { false, false, true }, bushes.Select(b => b.CanBePicked()));
                Assert.Equal(2, hive.GetComponent<ZNetView>().GetZDO().GetInt(ZDOVars.s_level));
            }
            finally { LanlaNia.Plugin.AreaSame.Value = false; }
            foreach (var b in bushes) b.GetComponent<ZNetView>().GetZDO().Set(ZDOVars.s_picked, false);
            s.Tick(15);   // past the key's grace time
            s.Press(KeyCode.E);
            // Only the aimed bush, the first, is picked.
            Assert.Equal(new[] { false, true, true }, bushes.Select(b => b.CanBePicked()));
        }

        [Fact]
        public void StackedSpawnMakesFullStacksAndLeavesOtherLinesToTheGame()
        {
            using var s = new Spot(_game, 1600);
            using (Cheats(true))
            {
                global::Console.instance.RunLine("spawn Wood 120");
                s.Tick(2);
                // Worked split: 120 wood gives stacks of 50, 50 and 20. The sizes are sorted
                // before the check because the order of the found drops is not fixed.
                Assert.Equal(new[] { 20, 50, 50 }, Drops(s, "$item_wood").Select(d => d.m_itemData.m_stack).OrderBy(n => n));
                global::Console.instance.RunLine("spawn AxeStone 2");   // unstackable: the game's spawn, one each
                // A single wood makes one more drop, so 3 stacks plus 1 gives 4.
                global::Console.instance.RunLine("spawn Wood 1");
                s.Tick(2);
                Assert.Equal(2, Drops(s, "$item_axe_stone").Length);
                Assert.Equal(4, Drops(s, "$item_wood").Length);
                // Every wood drop, whichever path spawned it, carries the cheated flag on its ZDO.
                Assert.All(Drops(s, "$item_wood"), d => Assert.True(d.GetComponent<ZNetView>().GetZDO().GetBool(ZDOVars.s_cheated)));
                // "p" picks the stacks up.
                int carried = s.Player.GetInventory().CountItems("$item_wood");
                global::Console.instance.RunLine("spawn Wood 60 1 0.5 p");
                s.Tick(2);
                Assert.Equal(carried + 60, s.Player.GetInventory().CountItems("$item_wood"));
                // Still 4 drops: the 60 wood went straight into the bag and left nothing on the
                // ground.
                Assert.Equal(4, Drops(s, "$item_wood").Length);
            }
        }

        [Fact]
        public void SpawnWithEEquipsTheItemPutInTheBag()
        {
            using var s = new Spot(_game, 1800);
            using (Cheats(true))
            {
                global::Console.instance.RunLine("spawn StaffEmbers 1 e");
                ItemDrop.ItemData staff = s.Player.GetInventory().GetItem("$item_staff_embers");
                Assert.True(s.Player.IsItemEquiped(staff));
                // Unequipped again, so later tests start with the staff unworn.
                s.Player.UnequipItem(staff);
            }
        }

        /// <summary>
        /// Finds live item drops with the given shared name within 40 m of the spot. The "d
        /// &amp;&amp;" test uses Unity's object truth check, so destroyed drops are skipped, and
        /// drops without a ZDO are skipped too.
        /// </summary>
        static ItemDrop[] Drops(Spot s, string shared) => UnityEngine.Object.FindObjectsByType(typeof(ItemDrop), FindObjectsSortMode.None)
            .Cast<ItemDrop>().Where(d => d && d.GetComponent<ZNetView>()?.GetZDO() != null && d.m_itemData.m_shared.m_name == shared
                && Vector3.Distance(d.transform.position, s.At) < 40f).ToArray();

        // Dev commands on (through the console, as the player turns them on) until disposed.
        static IDisposable Cheats(bool on)
        {
            // Records whether dev commands were on. The console command toggles them, so it runs
            // only when the state differs from the one asked for. The undo toggles back only if
            // the state still differs from the recorded one, so nested or already-on cases end
            // where they began.
            bool was = Terminal.m_cheat;
            if (was != on) global::Console.instance.RunLine("devcommands");
            return new Undo(() => { if (Terminal.m_cheat != was) global::Console.instance.RunLine("devcommands"); });
        }

        /// <summary>
        /// Runs its action on Dispose, so a using block restores the state even when an assertion
        /// throws.
        /// </summary>
        sealed class Undo : IDisposable
        {
            readonly Action _a;
            public Undo(Action a) { _a = a; }
            public void Dispose() => _a();
        }
    }
}
