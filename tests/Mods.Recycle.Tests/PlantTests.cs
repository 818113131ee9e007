// PlantEverything, Valharvest and PlantEasily loaded: the plug-in's plant and bush timers and its
// area pickup in their place, theirs back when its override is off.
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

        static string Card() => Spot.Text(Spot.Find(Hud.instance.transform, "hudroot"));

        [Fact]
        public void TheirBushTimersAreStrippedForOursAndPutBackWhenTheOverrideIsOff()
        {
            using var s = new Spot(_game, 3000);
            var bush = s.Spawn<Pickable>("RaspberryBush", 0, 2);
            s.Tick(2);
            ZDO zdo = bush.GetComponent<ZNetView>().GetZDO();
            zdo.Set(ZDOVars.s_picked, true);
            zdo.Set(ZDOVars.s_pickedTime, ZNet.instance.GetTime().Ticks);
            s.Tick(70);
            Assert.Equal("", bush.GetHoverText());
            Assert.Contains("Regrows in", Card());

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
            Assert.Equal("", bush.GetHoverText());
        }
    }
}
