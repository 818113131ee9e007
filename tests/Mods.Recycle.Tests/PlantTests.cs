// PlantEverything, Valharvest and PlantEasily loaded: the plug-in's plant and bush timers and its
// area pickup in their place, theirs back when its override is off.
using System.Linq;
using LanlaNia;
using UnityEngine;
using Xunit;

namespace TalmeVikUI.Tests
{
    [Collection("game")]
    public class PlantTests
    {
        readonly GameFixture _game;
        public PlantTests(GameFixture game) { _game = game; }

        /// <summary>
        /// Reads all text under the HUD's "hudroot", where the plug-in's timer card appears.
        /// </summary>
        static string Card() => Spot.Text(Spot.Find(Hud.instance.transform, "hudroot"));

        [Fact]
        public void TheirBushTimersAreStrippedForOursAndPutBackWhenTheOverrideIsOff()
        {
            using var s = new Spot(_game, 3000);
            var bush = s.Spawn<Pickable>("RaspberryBush", 0, 2);
            s.Tick(2);
            ZDO zdo = bush.GetComponent<ZNetView>().GetZDO();
            // Marking the bush picked at the current network time starts its regrow, and 70 ticks
            // pass before anything is read.
            zdo.Set(ZDOVars.s_picked, true);
            zdo.Set(ZDOVars.s_pickedTime, ZNet.instance.GetTime().Ticks);
            s.Tick(70);
            // With the override on, the bush's own hover text is empty and the timer shows in the
            // HUD card instead.
            Assert.Equal("", bush.GetHoverText());
            Assert.Contains("Regrows in", Card());

            // The override is switched off inside try/finally so a failed assertion cannot leave
            // it off for the other tests.
            Plugin.OverridePlantTimers.Value = false;
            try
            {
                s.Tick(70);
                string theirs = bush.GetHoverText();
                Assert.Contains("Ready in 4h 59m", theirs);
                Assert.Contains("regrowing 0%", theirs);
                Assert.DoesNotContain("Regrows in", Card());
            }
            finally { Plugin.OverridePlantTimers.Value = true; }
            // Once the override is back on, the hover is empty again, so the mod's timer is
            // stripped again without a restart.
            Assert.Equal("", bush.GetHoverText());
        }

        [Fact]
        public void TheSaplingByTheStartShowsOurGrowTimerInPlaceOfTheirsUntilTheOverrideIsOff()
        {
            // The player stands 3 m from the sapling, nearer to it than to the bushes.
            using var s = new Spot(_game, 10);
            // Single throws unless exactly one Plant exists, which pins the test to the sapling by
            // the start.
            Plant sapling = Object.FindObjectsByType(typeof(Plant), FindObjectsSortMode.None).Cast<Plant>().Single();
            s.Tick(70);
            Assert.Same(sapling.gameObject, s.Player.GetHoverObject());
            Assert.Contains("Grown in", Card());
            Assert.Equal("Raspberry sapling ( Healthy )", sapling.GetHoverText());

            Plugin.OverridePlantTimers.Value = false;
            try
            {
                s.Tick(70);
                string theirs = sapling.GetHoverText();
                Assert.Contains("Planted ", theirs);
                Assert.Contains("(growing for ", theirs);
                Assert.DoesNotContain("Grown in", Card());
            }
            finally { Plugin.OverridePlantTimers.Value = true; }
        }

        [Fact]
        public void WithTheOverrideOnItsBulkHarvestFindsNothingAndItsHintIsHiddenSoAreaPickupHarvests()
        {
            using var s = new Spot(_game, 3100);
            // The three bushes are spawned 2 apart, at offsets 0, 2 and 4.
            var bushes = Enumerable.Range(0, 3).Select(i => s.Spawn<Pickable>("RaspberryBush", i * 2, 2)).ToArray();
            s.Tick(2);
            string hover = bushes[0].GetHoverText();
            Assert.Contains(LanlaNia.Core.Loc.HintArea, hover);
            Assert.DoesNotContain("Harvest within", hover);
            // Shift with E is the area pickup, and CanBePicked turning false marks a bush as
            // harvested.
            s.Press(KeyCode.E, KeyCode.LeftShift);
            // The plug-in's 3 m sweep: the bush 4 m off, inside PlantEasily's 5 m, stays.
            Assert.Equal(new[] { false, false, true }, bushes.Select(b => b.CanBePicked()));

            Plugin.OverridePlantEasily.Value = false;
            try
            {
                // Clearing the picked flag on all three makes them harvestable again, and 15 ticks
                // pass before the hover is read.
                foreach (var b in bushes) b.GetComponent<ZNetView>().GetZDO().Set(ZDOVars.s_picked, false);
                s.Tick(15);
                hover = bushes[0].GetHoverText();
                Assert.Contains("Harvest within 5 m", hover);
                Assert.DoesNotContain(LanlaNia.Core.Loc.HintArea, hover);
                s.Press(KeyCode.E, KeyCode.LeftShift);
                // With PlantEasily's own 5 m harvest in charge, the same press takes all three,
                // the bush 4 m off included.
                Assert.Equal(new[] { false, false, false }, bushes.Select(b => b.CanBePicked()));
            }
            finally { Plugin.OverridePlantEasily.Value = true; }
        }
    }
}
