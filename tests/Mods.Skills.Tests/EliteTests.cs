// Elite Creatures Reborn: the star count on its ZDO value and the star colours from its trait
// palette, on enemy plates and boss bars.
using System.Linq;
using HarmonyLib;
using LanlaNia.Hud;
using UnityEngine;
using UnityEngine.UI;
using Xunit;

namespace TalmeVikUI.Tests
{
    [Collection("game")]
    public class EliteTests
    {
        readonly GameFixture _game;
        readonly Player _player;
        /// <summary>
        /// Each test re-enters the world and keeps the returned player, which Creature uses as its
        /// origin.
        /// </summary>
        public EliteTests(GameFixture game) { _game = game; _player = game.EnterWorld(); }

        // A creature standing at the offset from the player, made elite as the mod marks it.
        internal static Character Creature(Player player, string name, Vector3 offset, float health, bool boss, int stars, int mask)
        {
            var go = new GameObject(name);
            // The object stays inactive while its components are added. Unity only runs their
            // Awake at SetActive(true), so name, health, boss flag and faction are set by then.
            go.SetActive(false);
            go.transform.position = player.transform.position + offset;
            go.AddComponent<ZNetView>();
            var c = go.AddComponent<Character>();
            c.m_name = name; c.m_health = health; c.m_boss = boss; c.m_faction = Character.Faction.ForestMonsters;
            go.SetActive(true);
            // The ZDO is read after activation, when ZNetView has one. The stars and the trait
            // mask are written on it under the keys the test reads as the elite mod's.
            ZDO z = go.GetComponent<ZNetView>().GetZDO();
            // The mask is a bit set with one bit per trait, at the trait's enum value, as built by
            // the callers.
            z.Set("ecr_stars", stars);
            z.Set("ecr_mask", mask);
            return c;
        }

        /// <summary>
        /// The colour the elite mod's palette gives a trait. The expected colours are taken from
        /// there rather than hard-coded.
        /// </summary>
        static Color Of(EliteCreaturesReborn.Traits.Trait t) => EliteCreaturesReborn.Config.PaletteSettings.Of(t);

        [Fact]
        public void PlatesAndBossBarsShowItsStarsInItsTraitColours()
        {
            var swift = EliteCreaturesReborn.Traits.Trait.Swift;
            var burning = EliteCreaturesReborn.Traits.Trait.Burning;
            // The regular creature stands 3 units to the side with 3 stars and the Swift and
            // Burning bits. The boss stands 30 units ahead with 2 stars and Burning only.
            Character mob = Creature(_player, "Greyling", new Vector3(3f, 0f, 0f), 20f, false, 3, 1 << (int)swift | 1 << (int)burning);
            Character boss = Creature(_player, "The Elder", new Vector3(0f, 0f, 30f), 400f, true, 2, 1 << (int)burning);
            try
            {
                _game.Tick(20);
                // Finds the plate among the enemy HUD root's children by its name text.
                Transform card = EnemyHud.instance.m_hudRoot.transform.Cast<Transform>()
                    .First(t => t.GetComponentsInChildren<TMPro.TMP_Text>(true).Any(x => x.text == "Greyling"));
                // Only images under "sstars" whose names start with "s" count as stars.
                Image[] stars = card.GetComponentsInChildren<Transform>(true).First(t => t.name == "sstars")
                    .GetComponentsInChildren<Image>().Where(i => i.name.StartsWith("s")).ToArray();
                // Three stars of a level-one creature; the two traits share them out in order.
                Assert.Equal(3, stars.Length);
                // Colours are compared in order: Swift takes the first two stars, Burning the
                // third.
                Assert.Equal(new[] { Of(swift), Of(swift), Of(burning) }, stars.Select(s => s.color));

                // The boss bars are reached through private fields by Harmony's Traverse:
                // HudRoot._bosses, its _cards, each card's Who and Stars. Renaming any of those
                // breaks this lookup.
                object bosses = Traverse.Create(typeof(HudRoot)).Field("_bosses").GetValue();
                object c = Traverse.Create(bosses).Field("_cards").GetValue<object[]>().First(x => Traverse.Create(x).Field("Who").GetValue<Character>() == boss);
                // Only active star images count, so the two stars come from a possibly larger
                // pool.
                Image[] bossStars = Traverse.Create(c).Field("Stars").GetValue<Image[]>().Where(s => s.gameObject.activeSelf).ToArray();
                Assert.Equal(new[] { Of(burning), Of(burning) }, bossStars.Select(s => s.color));
            }
            finally
            {
                // Both creatures are destroyed even on failure, and 150 ticks give the HUD time to
                // drop their plates and bars.
                Object.Destroy(mob.gameObject);
                Object.Destroy(boss.gameObject);
                _game.Tick(150);
            }
        }
    }
}
