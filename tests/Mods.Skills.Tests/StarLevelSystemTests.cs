// Star Level System: the setting picks its stars or the plug-in's on enemy plates, and the time left
// of the raid the player stands in shows on the event card.
using System.Linq;
using HarmonyLib;
using LanlaNia.Hud;
using StarLevelSystem.modules.Raids;
using TMPro;
using UnityEngine;
using Xunit;

namespace TalmeVikUI.Tests
{
    [Collection("game")]
    public class StarLevelSystemTests
    {
        readonly GameFixture _game;
        readonly Player _player;
        public StarLevelSystemTests(GameFixture game) { _game = game; _player = game.EnterWorld(); }

        [Fact]
        public void SettingPicksItsStarsOrThePlugInsOnEnemyPlates()
        {
            // The creature gets 0 stars and an empty mask, so only the level in the game's own ZDO
            // field drives its stars.
            Character mob = EliteTests.Creature(_player, "Neck", new Vector3(3f, 0f, 0f), 20f, false, 0, 0);
            mob.GetComponent<ZNetView>().GetZDO().Set(ZDOVars.s_level, 3);
            try
            {
                _game.Tick(5);
                // The plate is found among the enemy HUD root's children by its name text.
                Transform card = EnemyHud.instance.m_hudRoot.transform.Cast<Transform>()
                    .First(t => t.GetComponentsInChildren<TMP_Text>(true).Any(x => x.text == "Neck"));
                // Its own star row on the creature's plate: two stars for a level-3 creature.
                Transform row = card.Find("SLS_level_3");
                Assert.Equal(2, row.GetComponentsInChildren<UnityEngine.UI.Image>().Length);
                // The plug-in's own star row sits on the same plate.
                Transform ours = card.GetComponentsInChildren<Transform>(true).First(t => t.name == "sstars");

                // After 40 more ticks with the setting off, the other mod's row is faded to alpha
                // 0 and the plug-in's row shows the 2 stars for level 3.
                _game.Tick(40);
                Assert.Equal(0f, row.GetComponent<CanvasGroup>().alpha);
                Assert.True(ours.gameObject.activeInHierarchy);
                Assert.Equal(2, ours.GetComponentsInChildren<UnityEngine.UI.Image>().Count(i => i.name.StartsWith("s")));

                // Turning the setting on swaps them: the other mod's row reaches alpha 1 and the
                // plug-in's is deactivated.
                LanlaNia.Plugin.SlsStars.Value = true;
                _game.Tick(40);
                Assert.Equal(1f, row.GetComponent<CanvasGroup>().alpha);
                Assert.False(ours.gameObject.activeInHierarchy);
            }
            finally
            {
                // The setting goes back to off and the creature is destroyed even on failure.
                LanlaNia.Plugin.SlsStars.Value = false;
                Object.Destroy(mob.gameObject);
                _game.Tick(2);
            }
        }

        [Fact]
        public void EventCardShowsTheTimeLeftOfTheRaidThePlayerStandsIn()
        {
            var go = new GameObject("raid");
            go.transform.position = _player.transform.position;
            // The raid runner is placed at the player's position so the player stands in it. Its
            // cached definition gives a 120 s duration.
            var raid = go.AddComponent<RaidRunner>();
            raid.raidCache = new RaidDefinition { Name = "Draugr siege", Duration = 120f };
            // Backdating the start 30 s makes the raid already a quarter through.
            raid.raidStartTimeCache = ZNet.instance.GetTimeSeconds() - 30;
            try
            {
                // After the ticks, _left is the fraction still to run: 1 − 31/120 ≈ 0.742, which
                // rounds to 0.74 at the two digits compared.
                _game.Tick(60);
                Assert.True(HudRoot.Event.Shown);
                Assert.Contains(HudRoot.Root.GetComponentsInChildren<TMP_Text>(), t => t.text.Contains("Draugr siege"));
                // 31 of its 120 seconds gone.
                Assert.Equal(0.74f, Traverse.Create(HudRoot.Event).Field("_left").GetValue<float>(), 2);
            }
            finally
            {
                // The raid object is removed and 60 ticks pass, then the card must be hidden. That
                // check sits after finally, so it only runs when the try block passed.
                Object.Destroy(go);
                _game.Tick(60);
            }
            Assert.False(HudRoot.Event.Shown);
        }
    }
}
