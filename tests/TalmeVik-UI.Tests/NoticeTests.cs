// Notifications: the game's messages (pickups, unlocks, a found biome) reach the HUD through the
// notice bridge and show as capsules, a feed or the pickup pill; unlocks are kept as history.
using System;
using System.IO;
using System.Linq;
using LanlaNia.Hud;
using LanlaNia.Inv;
using TMPro;
using UnityEngine;
using Xunit;

namespace TalmeVikUI.Tests
{
    /// <summary>
    /// The shared "game" collection keeps these tests from running alongside others that drive the
    /// same world, so every test restores what it changes in its finally block.
    /// </summary>
    [Collection("game")]
    public class NoticeTests
    {
        readonly GameFixture _game;
        readonly Player _player;
        /// <summary>
        /// xUnit builds a new instance for each test, so EnterWorld runs before every test and the
        /// player is taken from its result.
        /// </summary>
        public NoticeTests(GameFixture game) { _game = game; _player = game.EnterWorld(); }

        // A text drawn under the HUD (its element's layers on, not faded out) that holds the words.
        static bool Shows(string words)
        {
            // GetComponentsInChildren without its includeInactive flag skips inactive objects, so
            // texts on hidden elements never count as shown.
            foreach (TMP_Text t in HudRoot.Root.GetComponentsInChildren<TMP_Text>())
            {
                if (!t.text.Contains(words)) continue;
                // Multiplies the alpha of every CanvasGroup from the text up to the root. For
                // example, groups at 1, 0.5 and 0 give 0, so the text does not count; groups at 1
                // and 0.5 give 0.5, so it does.
                float a = 1f;
                // The walk stops when the parent becomes null, through Unity's bool conversion of
                // a Transform.
                for (Transform p = t.transform; p; p = p.parent)
                    foreach (CanvasGroup g in p.GetComponents<CanvasGroup>()) a *= g.alpha;
                // A match that sits only in a faded group is skipped and the search goes on, so a
                // later visible copy of the words can still pass.
                if (a > 0f) return true;
            }
            return false;
        }

        /// <summary>
        /// Ticks the game one frame at a time until the condition holds or the frame budget runs
        /// out, then checks once more, so a condition that turns true on the last tick still
        /// passes. With frames at 0, it only checks once.
        /// </summary>
        bool Until(Func<bool> done, int frames = 3000)
        {
            for (int i = 0; i < frames && !done(); i++) _game.Tick();
            return done();
        }

        /// <summary>
        /// Removes only what came in beyond the count `had`, so items the player owned before the
        /// test stay. If the count is at or below `had`, nothing is removed.
        /// </summary>
        void TakeBack(string name, int had)
        {
            int now = _player.GetInventory().CountItems(name);
            if (now > had) _player.GetInventory().RemoveItem(name, now - had);
        }

        [Fact]
        public void PickupShowsAsCapsuleFeedOrPillAsChosen()
        {
            GameObject wood = ZNetScene.instance.GetPrefab("Wood");
            // Counts by the item's token name, which is also what TakeBack uses, not by the prefab
            // name "Wood".
            int had = _player.GetInventory().CountItems("$item_wood");
            // The notice mode setting is shared by all tests. The finally block sets it back to
            // its default value rather than to the value read here.
            var mode = LanlaNia.Plugin.Notices;
            try
            {
                // Capsules: a line with the item's name.
                _player.PickupPrefab(wood, 3);
                // Capsules are the default mode here; both texts must be visible within 30 ticks.
                Assert.True(Until(() => Shows("Wood") && Shows("3"), 30));

                mode.Value = LanlaNia.Plugin.NoticeMode.Feed;
                _game.Tick(600);
                _player.PickupPrefab(wood, 2);
                // Find returns null when the feed path is missing, and the chained call would then
                // throw rather than fail the assert.
                Assert.True(Until(() => HudRoot.Root.Find("menuFade/pickupfeed").GetComponentsInChildren<TMP_Text>()
                    .Any(t => t.text.Contains("Wood")), 30));

                // Line: the game's own message, drawn as the pill with the amount apart.
                mode.Value = LanlaNia.Plugin.NoticeMode.Line;
                _game.Tick(600);
                _player.PickupPrefab(wood, 4);
                Assert.True(Until(() => Shows("Added:") && Shows("+4"), 120));
                // In Line mode, the game's own message text stays fully transparent, so the
                // message is drawn once, by the pill.
                Assert.Equal(0f, MessageHud.instance.m_messageText.color.a);
            }
            finally
            {
                // DefaultValue is typed as object, hence the cast back to the enum.
                mode.Value = (LanlaNia.Plugin.NoticeMode)mode.DefaultValue;
                TakeBack("$item_wood", had);
                _game.Tick();
            }
        }

        [Fact]
        public void UnlocksShowAsCardsAndAreKeptWithTheirCauseAndSaved()
        {
            // Unlock entries added by this test are those past this index; Skip(before) separates
            // them from the history that was already there.
            int before = Unlocks.All.Count;
            _player.GetInventory().AddItem("DeerHide", 6, 1, 0, 0L, "");
            // Single throws if the hides produce no material unlock or more than one, so a
            // duplicate entry fails here.
            Unlocks.Entry hide = Unlocks.All.Skip(before).Single(e => e.Kind == Unlocks.Material);
            Assert.Equal("DeerHide", hide.Key);

            // A workbench in use teaches the recipes it makes; the station is their cause.
            GameObject bench = UnityEngine.Object.Instantiate(ZNetScene.instance.GetPrefab("piece_workbench"), _player.transform.position, Quaternion.identity);
            try
            {
                // Using the station is what teaches its recipes, so they appear among the entries
                // past `before` with the bench as their cause.
                _player.SetCraftingStation(bench.GetComponent<CraftingStation>());
                var learned = Unlocks.All.Skip(before).Where(e => e.Kind == Unlocks.Recipe).ToList();
                Assert.Contains(learned, e => e.Key == "ArmorLeatherChest" && e.CauseKind == Unlocks.ByStation && e.Station == "piece_workbench");

                Assert.True(Until(() => Shows("New material") && Shows("Deer hide")));
                Assert.True(Until(() => Shows("New recipe") && Shows("Leather tunic")));
                // The game's own unlock message object stays inactive while the card is shown.
                Assert.False(MessageHud.instance.transform.Find("UnlockMessage").gameObject.activeSelf);

                // Saving the profile also writes the unlock history to Unlocks.StorePath.
                Game.instance.SavePlayerProfile(false);
                Assert.True(File.Exists(Unlocks.StorePath));
                // Read back, the history is the same.
                var kept = Unlocks.All.Select(e => e.Kind + e.Key + e.Cause + e.Station).ToList();
                Unlocks.Reload();
                Assert.Equal(kept, Unlocks.All.Select(e => e.Kind + e.Key + e.Cause + e.Station));
            }
            finally
            {
                // The station is cleared before the bench is destroyed. TakeBack with 0 then
                // removes all deer hide.
                _player.SetCraftingStation(null);
                UnityEngine.Object.Destroy(bench);
                TakeBack("$item_deerhide", 0);
                _game.Tick();
            }
        }

        [Fact]
        public void AFoundBiomeShowsItsBanner()
        {
            Vector3 home = _player.transform.position;
            _player.transform.position = new Vector3(2000f, 0f, 0f);
            try
            {
                Assert.True(Until(() => Shows("Black forest")));
                // The game's own BiomeFound text stays empty, so only the plugin's banner shows
                // the name.
                Assert.Equal("", MessageHud.instance.transform.Find("BiomeFound").GetComponent<TMP_Text>().text);
            }
            finally
            {
                _player.transform.position = home;
                _game.Tick();
            }
        }

        // The first notice line drawn with the words, with its icon.
        static UnityEngine.UI.Image LineIcon(string words)
        {
            // Looks among all images under the matching text's parent and returns the first one
            // named "icon" or "i". It returns null when nothing matches.
            foreach (TMP_Text t in HudRoot.Root.GetComponentsInChildren<TMP_Text>())
                if (t.text.Contains(words))
                    foreach (UnityEngine.UI.Image i in t.transform.parent.GetComponentsInChildren<UnityEngine.UI.Image>())
                        if (i.name == "icon" || i.name == "i") return i;
            return null;
        }

        [Fact]
        public void EffectAndOutOfAmmoMessagesCarryTheirIconAndItemName()
        {
            // The effect is built at runtime with its own sprite, so the notice icon can be
            // checked by reference with Assert.Same.
            var rested = ScriptableObject.CreateInstance<StatusEffect>();
            rested.name = "SE_NoticeTest"; rested.m_icon = Sprite.Create(new Texture2D(8, 8), new Rect(0f, 0f, 8f, 8f), Vector2.zero);
            rested.m_startMessage = "You feel at ease";
            _player.GetSEMan().AddStatusEffect(rested);
            try
            {
                Assert.True(Until(() => Shows("You feel at ease"), 30));
                Assert.Same(rested.m_icon, LineIcon("You feel at ease").sprite);

                // A bare item name in the out-of-ammo line becomes the item's own word.
                _player.Message(MessageHud.MessageType.Center, "$msg_outof Arrow_Wood");
                Assert.True(Until(() => Shows("Wood arrow"), 30));
            }
            finally
            {
                // The effect is removed by its name hash, so the next test starts without it.
                _player.GetSEMan().RemoveStatusEffect(rested.NameHash(), true);
                _game.Tick();
            }
        }

        [Fact]
        public void DamageNumbersTakeTheHudFont()
        {
            float hp = _player.GetHealth();
            var hit = new HitData();
            hit.m_damage.m_damage = 3f;
            _player.Damage(hit);
            // Takes the newest damage number as the last child of DamageText's transform.
            TMP_Text shown = DamageText.instance.transform.GetChild(DamageText.instance.transform.childCount - 1).GetComponent<TMP_Text>();
            Assert.Equal("3", shown.text);
            Assert.NotNull(shown.font);
            // Bold is expected, with SemiBold when Bold is null.
            Assert.Same(LanlaNia.Theme.Fonts.Bold ?? LanlaNia.Theme.Fonts.SemiBold, shown.font);
            _player.SetHealth(hp);
            _game.Tick();
        }

        // The capsule line whose name holds the words: its value text.
        static string LineValue(string name)
        {
            // A capsule line is a parent named "l" holding a name text "n" and a value text "v".
            // This returns the value text of the first matching line, or null when none exists.
            foreach (TMP_Text t in HudRoot.Root.GetComponentsInChildren<TMP_Text>())
                if (t.name == "n" && t.text.Contains(name) && t.transform.parent.name == "l") return t.transform.parent.Find("v").GetComponent<TMP_Text>().text;
            return null;
        }

        [Fact]
        public void RepeatedPickupsAndDropsCollapseAndOddSkillLinesStayTheGames()
        {
            GameObject prefab = ZNetScene.instance.GetPrefab("Coal");
            Inventory inv = _player.GetInventory();
            try
            {
                _player.PickupPrefab(prefab, 3);
                _player.PickupPrefab(prefab, 2);
                // Pickups of 3 and then 2 merge into one line whose value reads +5.
                Assert.True(Until(() => LineValue("Coal") == "+5", 30));
                // Exactly one name text mentions Coal, so the second pickup updated the line
                // instead of adding one.
                Assert.Single(HudRoot.Root.GetComponentsInChildren<TMP_Text>(), t => t.name == "n" && t.text.Contains("Coal"));

                ItemDrop.ItemData coal = inv.GetItem("$item_coal");
                _player.DropItem(inv, coal, 2);
                _player.DropItem(inv, coal, 3);
                // The two drops, 2 and 3, collapse the same way into one line reading ×5.
                Assert.True(Until(() => HudRoot.Root.GetComponentsInChildren<TMP_Text>().Any(t => t.name == "v" && t.text == "×5"), 30));

                // A skill-up is a line of its own; one the game words oddly is left to the game.
                _player.Message(MessageHud.MessageType.TopLeft, "$msg_skillup $skill_axes: 12");
                Assert.True(Until(() => LineValue("Axes") != null, 30));
                // Without a skill token and level, the message has no capsule line; it is drawn by
                // the game's own message text, and no line shows the raw token.
                _player.Message(MessageHud.MessageType.TopLeft, "$msg_skillup Axes");
                Assert.True(Until(() => MessageHud.instance.m_messageText.text.Contains("Axes"), 120));
                Assert.Null(LineValue("$msg_skillup"));
            }
            finally
            {
                // Coal dropped into the world is destroyed so that it is not picked up later and
                // does not change other tests' counts.
                foreach (ItemDrop d in UnityEngine.Object.FindObjectsByType(typeof(ItemDrop), FindObjectsSortMode.None).Cast<ItemDrop>())
                    if (d.m_itemData.m_shared.m_name == "$item_coal") UnityEngine.Object.Destroy(d.gameObject);
                TakeBack("$item_coal", 0);
                _game.Tick();
            }
        }
    }
}
