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

        // Its doubled food: marked on the plug-in's food card; its own mark on the game's health panel
        // only while that panel shows.
        [Fact]
        public void ItsDoubledFoodIsMarkedOnThePlugInsFoodAndItsOwnMarkWaitsForTheGamesPanel()
        {
            Player me = _game.EnterWorld();
            StatSet stats = Progress.Current.Stats;
            ItemDrop.ItemData berry = me.GetInventory().GetItem("$item_raspberries");
            Transform Own() => Hud.instance.m_healthPanel.Find("PT_FoodDouble");
            try
            {
                stats.Set(Stat.FoodDouble, 1f);
                Assert.True(me.EatFood(berry));
                _game.Tick(25);
                Assert.True(Part("x2").gameObject.activeInHierarchy);
                Assert.True(Own() == null || !Own().gameObject.activeSelf);

                LanlaNia.Core.Prefs.Vitals.On.Value = false;
                _game.Tick(3);
                Assert.True(Own().gameObject.activeSelf);
            }
            finally
            {
                LanlaNia.Core.Prefs.Vitals.On.Value = true;
                stats.Set(Stat.FoodDouble, 0f);
                me.GetFoods().Clear();
                _game.Tick(25);
            }
        }

        // Its status effects in the plug-in's list: its tree's carrier left out, its shield with the
        // points it counts, its endurance cycle shown as lasting.
        [Fact]
        public void ItsLastingStatusEffectsShowWithoutTime()
        {
            _game.EnterWorld();
            StatSet stats = Progress.Current.Stats;
            TMPro.TMP_Text[] Rows() => HudRoot.Root.GetComponentsInChildren<Transform>().Where(t => t.name == "StatusEffects")
                .SelectMany(t => t.GetComponentsInChildren<TMPro.TMP_Text>()).Where(x => x.name == "n").ToArray();
            string TimeOf(string words) => Rows().First(x => x.text.Contains(words)).transform.parent.Find("t").GetComponent<TMPro.TMP_Text>().text;
            try
            {
                stats.Set(Stat.EnergyShield, 40f);
                stats.Set(Stat.Endurance, 15f);
                _game.Tick(300);
                Assert.DoesNotContain(Rows(), x => x.text.Contains("pt_tree"));
                Assert.Equal("40", TimeOf("pt_energyshield"));
                Assert.Equal("", TimeOf("pt_endurance"));
            }
            finally
            {
                stats.Set(Stat.EnergyShield, 0f);
                stats.Set(Stat.Endurance, 0f);
                _game.Tick(60);
            }
        }
    }
}
