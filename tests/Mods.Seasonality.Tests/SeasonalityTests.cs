// Seasonality: the season's name, icon and time left in the time card, or on its status effect, as
// the season setting says.
using System.Linq;
using LanlaNia;
using LanlaNia.Hud;
using Seasonality;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using Xunit;

namespace TalmeVikUI.Tests
{
    [Collection("game")]
    public class SeasonalityTests
    {
        readonly GameFixture _game;
        /// <summary>
        /// xUnit builds a new instance for each test, so every test starts by entering the world.
        /// </summary>
        public SeasonalityTests(GameFixture game) { _game = game; game.EnterWorld(); }

        // The shown object of that name under the HUD element's layer.
        static T Shown<T>(string layer, string name) where T : Component =>
            HudRoot.Root.GetComponentsInChildren<Transform>(true).Where(t => t.name == layer && t.gameObject.activeInHierarchy)
                .SelectMany(t => t.GetComponentsInChildren<T>()).FirstOrDefault(c => c.name == name);

        /// <summary>
        /// Returns the first text under an active StatusEffects object that reads exactly the given
        /// words, or null when there is none.
        /// </summary>
        static TMP_Text Listed(string words) =>
            HudRoot.Root.GetComponentsInChildren<Transform>(true).Where(t => t.name == "StatusEffects" && t.gameObject.activeInHierarchy)
                .SelectMany(t => t.GetComponentsInChildren<TMP_Text>()).FirstOrDefault(x => x.text == words);

        [Fact]
        public void SeasonShowsInTheTimeCardOrOnItsStatusEffect()
        {
            // The name is read once before the setting changes, and the same string is expected in
            // both places.
            string name = SeasonSE.SE_Season.GetSeasonName();
            try
            {
                // In Card mode the name, the time left and the icon sit under WorldInfo, and no
                // status-effect text carries the name.
                Plugin.SeasonPlace.Value = Plugin.SeasonSpot.Card;
                _game.Tick(40);
                Assert.Equal(name, Shown<TMP_Text>("WorldInfo", "season").text);
                Assert.Equal(SeasonSE.GetSeasonTime(), Shown<TMP_Text>("WorldInfo", "seasonleft").text);
                Assert.Same(SeasonSE.GetIcon(), Shown<Image>("WorldInfo", "seasoni").sprite);
                Assert.Null(Listed(name));

                // In Effects mode the card's season label is gone, because Shown returns null when
                // no active match exists. The name and the time left appear among the status
                // effects instead.
                Plugin.SeasonPlace.Value = Plugin.SeasonSpot.Effects;
                _game.Tick(40);
                Assert.Null(Shown<TMP_Text>("WorldInfo", "season"));
                Assert.NotNull(Listed(name));
                Assert.NotNull(Listed(SeasonSE.GetSeasonTime()));
            }
            finally
            {
                // Card is restored whatever the outcome, and the ticks let the HUD settle before
                // the next test.
                Plugin.SeasonPlace.Value = Plugin.SeasonSpot.Card;
                _game.Tick(40);
            }
        }
    }
}
