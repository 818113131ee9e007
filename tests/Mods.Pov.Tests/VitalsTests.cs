// Path of Valheiman on the vitals: its energy shield and endurance threshold, read from its talents,
// drawn on the health column.
using System.Linq;
using LanlaNia.Hud;
using PassiveTree;
using UnityEngine;
using Xunit;
using Tree = PassiveTree.Plugin;

namespace TalmeVikUI.Tests
{
    [Collection("game")]
    public class PovVitalsTests
    {
        readonly GameFixture _game;
        public PovVitalsTests(GameFixture game) { _game = game; }

        static RectTransform Part(string name) =>
            HudRoot.Root.GetComponentsInChildren<RectTransform>(true).FirstOrDefault(t => t.name == name);

        [Fact]
        public void ItsShieldAndEnduranceAreDrawnOnTheHealthColumn()
        {
            _game.EnterWorld();
            StatSet stats = Progress.Current.Stats;
            try
            {
                stats.Set(Stat.EnergyShield, 40f);
                stats.Set(Stat.Endurance, 15f);
                // The shield fills up over four seconds.
                _game.Tick(300);
                Assert.Equal(40f, EnergyShield.Current);
                RectTransform shield = Part("shield"), endurance = Part("endurance");
                Assert.True(shield.gameObject.activeInHierarchy);
                Assert.True(shield.sizeDelta.y > 3f);
                Assert.True(endurance.gameObject.activeInHierarchy);

                // Its steadfast talent trades the threshold away while a shield is up.
                stats.Set(Stat.SteadfastRuneThreshold, 1f);
                _game.Tick(20);
                Assert.False(endurance.gameObject.activeInHierarchy);

                // Its shield switched off in its settings: no shield, and the threshold is back.
                Tree.ShieldEnabled.Value = false;
                _game.Tick(20);
                Assert.False(shield.gameObject.activeInHierarchy);
                Assert.True(endurance.gameObject.activeInHierarchy);
            }
            finally
            {
                Tree.ShieldEnabled.Value = true;
                stats.Set(Stat.EnergyShield, 0f);
                stats.Set(Stat.Endurance, 0f);
                stats.Set(Stat.SteadfastRuneThreshold, 0f);
                _game.Tick(20);
            }
        }
    }
}
