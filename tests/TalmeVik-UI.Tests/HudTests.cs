// The in-game HUD: Hud.Awake builds the own HUD under the game's HUD root, Hud.Update drives every
// element from the local player, and the game's own panels stay hidden behind it.
using System.Linq;
using HarmonyLib;
using LanlaNia.Hud;
using TMPro;
using UnityEngine;
using Xunit;
using P = LanlaNia.Core.Prefs;

namespace TalmeVikUI.Tests
{
    /// <summary>
    /// Every class in the "game" collection shares one GameFixture, and xUnit runs those tests one
    /// after another. The world, the player and every setting therefore outlive each test, so each
    /// test puts back the prefs, items, pins and objects it changes, mostly in finally blocks.
    /// </summary>
    [Collection("game")]
    public class HudTests
    {
        readonly GameFixture _game;
        readonly Player _player;
        /// <summary>
        /// xUnit builds this class anew for each test, so EnterWorld runs before every test, and
        /// the player it returns is the one every helper below reads and restores.
        /// </summary>
        public HudTests(GameFixture game) { _game = game; _player = game.EnterWorld(); }

        // The first shown text under the HUD element's layer that contains the words.
        static TMP_Text Shown(string layer, string words) =>
            HudRoot.Root.GetComponentsInChildren<Transform>(true).Where(t => t.name == layer && t.gameObject.activeInHierarchy)
                .SelectMany(t => t.GetComponentsInChildren<TMP_Text>()).FirstOrDefault(x => x.text.Contains(words));


        [Fact]
        public void HudStandsInForTheGamesPanelsAndHidesWithTheMapAndTheUser()
        {
            // Two frames pass before anything is checked, so the HUD has been built and updated at
            // least once.
            _game.Tick(2);
            Hud hud = Hud.instance;
            Assert.True(HudRoot.Built);
            // The game's HUD root is the parent of ours, so hiding or scaling the game's root
            // carries ours along with it.
            Assert.Same(hud.m_rootObject.transform, HudRoot.Root.parent);
            // Only activeSelf is checked for the game's health panel, second stamina bar and
            // hotkey bar, so it is each object's own switch that must be off, whatever its parents
            // do.
            Assert.False(hud.m_healthPanel.gameObject.activeSelf);
            Assert.False(hud.m_staminaBar2Root.gameObject.activeSelf);
            Assert.False(hud.GetComponentInChildren<HotkeyBar>(true).gameObject.activeSelf);
            Assert.Equal(HudRoot.Scale, HudRoot.Root.localScale.x);
            var group = HudRoot.Root.GetComponent<CanvasGroup>();
            // An alpha of 1 is the baseline that the map, inventory and user-hide checks below
            // must return to.
            Assert.Equal(1f, group.alpha);

            // Opening the map must take the group to 0 at once; after closing, alpha is read only
            // after three more ticks.
            _game.Press(KeyCode.M);
            Assert.True(Minimap.IsOpen());
            Assert.Equal(0f, group.alpha);
            _game.Press(KeyCode.M);
            _game.Tick(3);
            Assert.False(Minimap.IsOpen());
            Assert.Equal(1f, group.alpha);

            // The open inventory fades the HUD out, and it comes back when closed.
            var fade = HudRoot.Root.Find("menuFade").GetComponent<CanvasGroup>();
            // menuFade is a CanvasGroup of its own under the root, so it fades apart from the
            // group checked above; 30 ticks give it time to settle either way.
            _game.Press(KeyCode.Tab);
            _game.Tick(30);
            Assert.True(InventoryGui.IsVisible());
            Assert.Equal(0f, fade.alpha);
            _game.Press(KeyCode.Tab);
            _game.Tick(30);
            Assert.False(InventoryGui.IsVisible());
            Assert.Equal(1f, fade.alpha);

            // Ctrl+F3 hides the game's HUD and ours with it.
            _game.Press(KeyCode.F3, KeyCode.LeftControl);
            // Ctrl+F3 is pressed again below to show both HUDs, and the group must read 1 right
            // after that press.
            Assert.True(Hud.IsUserHidden());
            Assert.Equal(0f, group.alpha);
            _game.Press(KeyCode.F3, KeyCode.LeftControl);
            Assert.Equal(1f, group.alpha);

            // An element switched off gives the game its own panel back.
            P.Vitals.On.Value = false;
            // One tick after the pref changes is enough for the game's panel and ours to trade
            // places.
            _game.Tick();
            Assert.True(hud.m_healthPanel.gameObject.activeSelf);
            // activeInHierarchy is used, so this also holds when any parent of Inner is off.
            Assert.False(HudRoot.RigVitals.Inner.gameObject.activeInHierarchy);
            P.Vitals.On.Value = true;
            _game.Tick();
            Assert.False(hud.m_healthPanel.gameObject.activeSelf);
            Assert.True(HudRoot.RigVitals.Inner.gameObject.activeInHierarchy);

            // The size setting scales the element's layer.
            P.Vitals.Size.Value = 1.5f;
            _game.Tick();
            // The size lands on Inner's parent, divided by P.Global. For example, Size 1.5 with a
            // P.Global of 1.25 expects 1.2, compared to two decimals.
            Assert.Equal(1.5f / P.Global, HudRoot.RigVitals.Inner.parent.localScale.x, 2);
            // Size goes back to its default so later tests in the shared game see the usual
            // layout.
            P.Vitals.Size.Value = (float)P.Vitals.Size.DefaultValue;
            _game.Tick();
            // The whole run must leave no "Exception" text in _game.Errors, even when every assert
            // above passed.
            Assert.DoesNotContain("Exception", _game.Errors.ToString());
        }

        /// <summary>
        /// Traverse reads a private field by its name at run time, so renaming a field in the HUD
        /// code breaks these tests only when they run, not when they build.
        /// </summary>
        static T Field<T>(object o, string name) => Traverse.Create(o).Field(name).GetValue<T>();
        /// <summary>
        /// Static reads fields of HudRoot only; nested parts are reached by passing its result to
        /// Field, as in Field(Static("_stamina"), "_eitr").
        /// </summary>
        static T Static<T>(string name) => Traverse.Create(typeof(HudRoot)).Field(name).GetValue<T>();

        /// <summary>
        /// The berries are looked up by their token, and the tests expect the fixture's player to
        /// carry some.
        /// </summary>
        ItemDrop.ItemData Berries() => _player.GetInventory().GetItem("$item_raspberries");

        // Eaten food is taken back off, and the berries given back.
        void Uneat(int had)
        {
            // Clearing the foods removes whatever EatFood added, so later tests start with no food
            // active.
            _player.GetFoods().Clear();
            int now = _player.GetInventory().CountItems("$item_raspberries");
            // Only a shortfall is added back. With had 20 and now 19, the stack gains 1; at or
            // above had, nothing changes.
            if (now < had) Berries().m_stack += had - now;
            _game.Tick();
        }

        [Fact]
        public void HotbarShowsTheBoundItemsAndItsKeyUsesThem()
        {
            _game.Tick();
            ItemDrop.ItemData berries = Berries();
            int had = berries.m_stack;
            // The slot number comes from x alone, so the berries must lie in the first grid row,
            // the one the number keys reach.
            Assert.Equal(0, berries.m_gridPos.y);
            // Slots are named from 1: grid x 0 is "slot1", and the count text is the child "c".
            Transform slot = HudRoot.RigHotbar.Inner.Find("slot" + (berries.m_gridPos.x + 1));
            Assert.Equal(had.ToString(), slot.Find("c").GetComponent<TMP_Text>().text);

            // The key is Alpha1 plus x, so x 2 presses Alpha3, the key of slot3.
            _game.Press(KeyCode.Alpha1 + berries.m_gridPos.x);
            // Using the slot eats one berry, so the stack and the shown count both drop by one.
            Assert.Equal(had - 1, berries.m_stack);
            Assert.Equal((had - 1).ToString(), slot.Find("c").GetComponent<TMP_Text>().text);
            // Food and berries are put back before the toggle check, leaving the shared player as
            // it was.
            Uneat(had);

            // The toggle beside the quick slots folds them into a pill, and back.
            var toggle = HudRoot.RigHbFood.Inner.Find("qhide").GetComponent<UIInputHandler>();
            // The pref is kept before the click so it can be restored by writing it back rather
            // than clicking again.
            bool quick = LanlaNia.Plugin.HudQuickSlots.Value;
            // The click handler is invoked directly, with the handler itself as its argument,
            // instead of sending a mouse click.
            toggle.m_onLeftClick(toggle);
            _game.Tick();
            // Folded, the pill shows and the first quick slot is switched off.
            Assert.True(HudRoot.RigHbFood.Inner.Find("qpill").gameObject.activeSelf);
            Assert.False(HudRoot.RigHbFood.Inner.Find("quick1").gameObject.activeSelf);
            // Writing the kept value back must bring the first quick slot back.
            LanlaNia.Plugin.HudQuickSlots.Value = quick;
            _game.Tick();
            Assert.True(HudRoot.RigHbFood.Inner.Find("quick1").gameObject.activeSelf);
        }

        [Fact]
        public void EatingShowsTheFoodAndFlashesTheBarsItRaised()
        {
            _game.Tick();
            ItemDrop.ItemData berries = Berries();
            int had = berries.m_stack;
            // Two foods are eaten, the berries and a Magecap taken from its item prefab, so
            // stamina and eitr both rise.
            Assert.True(_player.EatFood(berries));
            Assert.True(_player.EatFood(ObjectDB.instance.GetItemPrefab("MushroomMagecap").GetComponent<ItemDrop>().m_itemData));
            _game.Tick();
            // The private HUD parts are fetched by name: _vitals and _stamina are statics of
            // HudRoot, and the stamina and eitr bars are fields inside _stamina.
            object vitals = Static<object>("_vitals"), stamina = Field<object>(Static<object>("_stamina"), "_stamina"),
                eitr = Field<object>(Static<object>("_stamina"), "_eitr");
            // Each bar's upgrade value, read right after eating, must stay below 1.2.
            Assert.True(Field<float>(vitals, "_upgrade") < 1.2f);
            Assert.True(Field<float>(stamina, "Upgrade") < 1.2f);
            Assert.True(Field<float>(eitr, "Upgrade") < 1.2f);
            // The stamina group already shows on this tick, while eitr is checked only after ten
            // more ticks, and the game's own eitr bar must stay off.
            Assert.True(Field<CanvasGroup>(stamina, "Group").alpha > 0f);
            _game.Tick(10);
            Assert.True(Field<CanvasGroup>(eitr, "Group").alpha > 0f);
            Assert.False(Hud.instance.m_eitrBarRoot.gameObject.activeSelf);
            Transform food = HudRoot.RigFood.Inner.Find("vitals/food");
            // Food slot 0 must show the very sprite object of the berries' icon, and time0 must
            // read "10m".
            Assert.Same(berries.GetIcon(), food.Find("food0/icon").GetComponent<UnityEngine.UI.Image>().sprite);
            Assert.Equal("10m", food.Find("time0").GetComponent<TMP_Text>().text);
            // After eating, the health text must read "25".
            Assert.Equal("25", HudRoot.RigVitals.Inner.Find("vitals/hp/text").GetComponent<TMP_Text>().text);

            // A guardian power on cooldown shows its time.
            var power = ScriptableObject.CreateInstance<StatusEffect>();
            // The full cooldown is 600 s. With 90 s left, the card must read "2m", so 1.5 minutes
            // is shown counted up to 2.
            power.name = "GP_Test"; power.m_icon = berries.GetIcon(); power.m_cooldown = 600f;
            // m_guardianSE is private on Player, so it is set through Traverse; both it and the
            // cooldown are cleared below so later tests see no power.
            Traverse.Create(_player).Field("m_guardianSE").SetValue(power);
            _player.m_guardianPowerCooldown = 90f;
            _game.Tick();
            Assert.Equal("2m", HudRoot.RigPower.Inner.Find("vitals/gp/power").GetComponentInChildren<TMP_Text>().text);
            Traverse.Create(_player).Field("m_guardianSE").SetValue(null);
            _player.m_guardianPowerCooldown = 0f;
            Uneat(had);
        }

        [Fact]
        public void StatusEffectsListTheEffectsOnThePlayer()
        {
            var se = ScriptableObject.CreateInstance<StatusEffect>();
            // m_ttl 30 gives the time "30" that the row is expected to show beside the name.
            se.name = "SE_HudTest"; se.m_name = "Soaked through"; se.m_icon = Berries().GetIcon(); se.m_ttl = 30f;
            _player.GetSEMan().AddStatusEffect(se);
            _game.Tick(2);
            Assert.NotNull(Shown("StatusEffects", "Soaked through"));
            Assert.NotNull(Shown("StatusEffects", "30"));
            // The game's own status list root stays off while ours shows the effect.
            Assert.False(Hud.instance.m_statusEffectListRoot.gameObject.activeSelf);

            // The right-hand column takes them when asked.
            LanlaNia.Plugin.StatusRight.Value = true;
            _game.Tick(2);
            Assert.NotNull(Shown("StatusEffects2", "Soaked through"));
            // The column is turned back off before the effect is removed, so the Null check below
            // reads the left-hand layer.
            LanlaNia.Plugin.StatusRight.Value = false;
            _player.GetSEMan().RemoveStatusEffect(se.NameHash());
            // Sixty ticks let the removed row go, and the Null check relies on that wait.
            _game.Tick(60);
            Assert.Null(Shown("StatusEffects", "Soaked through"));

            // Two lasting copies of one effect fold into one row that counts them.
            var copies = new[] { "SE_HudTestA", "SE_HudTestB" }.Select(n =>
            {
                // These copies get no m_ttl, unlike se above.
                var c = ScriptableObject.CreateInstance<StatusEffect>();
                // Different object names make two distinct effects that share the display name
                // "Sheltered".
                c.name = n; c.m_name = "Sheltered"; c.m_icon = se.m_icon;
                _player.GetSEMan().AddStatusEffect(c);
                return c;
            }).ToList();
            _game.Tick(2);
            // Only active texts named "n" whose text is exactly "Sheltered" are counted, and
            // Assert.Single fails on zero rows or two.
            var rows = HudRoot.Root.GetComponentsInChildren<TMP_Text>().Where(t => t.name == "n" && t.text == "Sheltered").ToList();
            Assert.Single(rows);
            // The count sits in the sibling text "t" of the row's name.
            Assert.Equal("2", rows[0].transform.parent.Find("t").GetComponent<TMP_Text>().text);
            // Each copy is removed by the hash of its own object name.
            foreach (var c in copies) _player.GetSEMan().RemoveStatusEffect(c.NameHash());
            _game.Tick(60);
        }

        [Fact]
        public void CarryWeightReadsTheLoadAndTheLimit()
        {
            P.Weight.On.Value = true;
            _game.Tick();
            // The load is rounded up, and the limit is rounded the same way. A load of 12.2 with a
            // limit of 300 reads "13/300".
            int w = Mathf.CeilToInt(_player.GetInventory().GetTotalWeight());
            Assert.NotNull(Shown("Weight", w + "/" + Mathf.CeilToInt(_player.GetMaxCarryWeight())));
            // Readout 2 gives a percent of the rounded-up load over the unrounded limit: w 150
            // with a limit of 300 gives "50%".
            P.Weight.Readout.Value = 2;
            _game.Tick();
            Assert.NotNull(Shown("Weight", Mathf.RoundToInt(100f * w / _player.GetMaxCarryWeight()) + "%"));
            // The readout goes back to default, then the element is switched off, which must hide
            // its layer.
            P.Weight.Readout.Value = (int)P.Weight.Readout.DefaultValue;
            P.Weight.On.Value = false;
            _game.Tick();
            Assert.False(HudRoot.RigWeight.Inner.gameObject.activeInHierarchy);
        }

        [Fact]
        public void CheatLineShowsTheCheatsThatAreOn()
        {
            // god is run after devcommands is on; the cleanup below turns god off first, then
            // devcommands.
            Console.instance.RunLine("devcommands");
            Console.instance.RunLine("god");
            _game.Tick();
            // _items belongs to the private _debug part. With devcommands and god on, exactly the
            // first and sixth of the six items must be active.
            var items = Field<RectTransform[]>(Static<object>("_debug"), "_items");
            Assert.True(HudRoot.RigDebug.Inner.gameObject.activeInHierarchy);
            Assert.Equal(new[] { true, false, false, false, false, true }, items.Select(i => i.gameObject.activeSelf));
            Console.instance.RunLine("god");
            Console.instance.RunLine("devcommands");
            _game.Tick();
            // Turning devcommands off again must clear Terminal.m_cheat, and the cheat line then
            // hides.
            Assert.False(Terminal.m_cheat);
            Assert.False(HudRoot.RigDebug.Inner.Find("debug").gameObject.activeInHierarchy);
        }

        [Fact]
        public void SaveMarkStandsInForTheGamesSaveIcon()
        {
            Game.instance.SavePlayerProfile(false);
            _game.Tick();
            Hud hud = Hud.instance;
            // The game's save icon object stays active with its image disabled, so it keeps its
            // own timing while drawing nothing.
            Assert.True(hud.m_saveIcon.activeSelf);
            Assert.False(hud.m_saveIconImage.enabled);
            Transform mark = HudRoot.Root.Find("LanlaNia_Save");
            Assert.True(mark.gameObject.activeSelf);
            // Our mark copies the alpha of the game's icon colour into its own CanvasGroup.
            Assert.Equal(hud.m_saveIconImage.color.a, mark.GetComponent<CanvasGroup>().alpha);
            // After 150 ticks the mark must be gone.
            _game.Tick(150);
            Assert.False(mark.gameObject.activeSelf);
        }

        [Fact]
        public void CrosshairTakesTheChosenShapeAndGivesTheGamesBackWhenOff()
        {
            Hud hud = Hud.instance;
            // The game's sprite, kept by the _crosshair part, is read before any change as the
            // reference that switching off must restore.
            Sprite vanilla = Field<Sprite>(Static<object>("_crosshair"), "_sprite");
            P.Crosshair.Variant.Value = 3;
            _game.Tick();
            Sprite ring = hud.m_crosshair.sprite;
            Assert.NotSame(vanilla, ring);
            // Variant 3 gives a new sprite whose texture is 64 pixels wide.
            Assert.Equal(64, ring.texture.width);
            P.Crosshair.On.Value = false;
            _game.Tick();
            // Switched off, the very same sprite object must come back.
            Assert.Same(vanilla, hud.m_crosshair.sprite);
            P.Crosshair.On.Value = true;
            P.Crosshair.Variant.Value = (int)P.Crosshair.Variant.DefaultValue;
            _game.Tick();
            // The default variant must give a sprite other than the ring.
            Assert.NotSame(ring, hud.m_crosshair.sprite);
        }

        // A creature standing at the offset from the player.
        Character Creature(string name, Vector3 offset, float health, bool boss = false)
        {
            var go = new GameObject(name);
            // Components added to an inactive GameObject do not wake until SetActive(true), so the
            // position, the ZNetView and the Character fields are all set when they wake.
            go.SetActive(false);
            go.transform.position = _player.transform.position + offset;
            // ZNetView is added before Character, so it is already there when Character wakes.
            go.AddComponent<ZNetView>();
            var c = go.AddComponent<Character>();
            // m_health also serves as full health here: the boss test expects 400 to read 100%.
            c.m_name = name; c.m_health = health; c.m_boss = boss; c.m_faction = Character.Faction.ForestMonsters;
            go.SetActive(true);
            return c;
        }

        [Fact]
        public void MinimapWrapsTheGamesMapWithBiomeAndCoordinates()
        {
            Minimap mm = Minimap.instance;
            _game.Tick();
            Transform ours = HudRoot.MinimapRect;
            // The game's small map root is moved under our minimap rect.
            Assert.True(mm.m_smallRoot.transform.IsChildOf(ours));
            Assert.NotNull(Shown("Minimap", "Meadows"));

            Vector3 home = _player.transform.position;
            LanlaNia.Plugin.MinimapCoords.Value = true;
            // At x 2000, z 12 the biome must read Black forest and the coordinates "2000, 12", x
            // then z, with height left out.
            _player.transform.position = new Vector3(2000f, 0f, 12f);
            try
            {
                _game.Tick(20);
                Assert.NotNull(Shown("Minimap", "Black forest"));
                Assert.NotNull(Shown("Minimap", "2000, 12"));
            }
            finally
            {
                // The finally restores the coordinates setting and the player's position even when
                // an assert failed, since the shared world outlives this test.
                LanlaNia.Plugin.MinimapCoords.Value = false;
                _player.transform.position = home;
                _game.Tick(20);
            }

            // Switched off, the game's map goes back where it was.
            Transform parent = Field<Transform>(Static<object>("_minimap"), "_smallParent");
            // _smallParent is where the game's map sat before it was moved, and turning the
            // minimap off must put it back under that very transform.
            P.Minimap.On.Value = false;
            _game.Tick();
            Assert.Same(parent, mm.m_smallRoot.transform.parent);
            P.Minimap.On.Value = true;
            _game.Tick();
            Assert.True(mm.m_smallRoot.transform.IsChildOf(ours));
        }

        [Fact]
        public void InfoCardShowsDayClockAndWind()
        {
            _game.Tick();
            // The clock is found among all texts, inactive ones too, by its name "hour" under a
            // parent named "info".
            TMP_Text hour = HudRoot.Root.GetComponentsInChildren<TMP_Text>(true).First(t => t.name == "hour" && t.transform.parent.name == "info");
            // The day fraction times 1440 gives the minute of the day. A fraction of 0.5 gives
            // 720, shown "12:00"; 0.2513 gives 361.87, floored to 361, shown "06:01".
            int minute = Mathf.FloorToInt(EnvMan.instance.GetDayFraction() * 1440f);
            Assert.Equal((minute / 60).ToString("00") + ":" + (minute % 60).ToString("00"), hour.text);
            Assert.NotNull(Shown("WorldInfo", "Day " + EnvMan.instance.GetDay()));
            _game.Tick(60);
            // Sixty ticks later the minute must have moved on, so the clock follows world time.
            Assert.NotEqual((minute / 60).ToString("00") + ":" + (minute % 60).ToString("00"), hour.text);

            Transform arrow = hour.transform.parent.Find("arrow");
            Vector3 wind = EnvMan.instance.m_windDir;
            // A wind straight along +z must turn the arrow to 90 degrees on z, to one decimal.
            EnvMan.instance.m_windDir = new Vector3(0f, 0f, 1f);
            _game.Tick();
            Assert.Equal(90f, arrow.localEulerAngles.z, 1);
            EnvMan.instance.m_windDir = wind;
            _game.Tick();
            // localEulerAngles can report a turn near 0 as almost 360, so DeltaAngle measures the
            // restored wind's arrow against 0.
            Assert.Equal(0f, Mathf.DeltaAngle(0f, arrow.localEulerAngles.z), 1);
        }

        [Fact]
        public void CompassShowsNearPinsWithTheirDistance()
        {
            LanlaNia.Plugin.CompassNames.Value = true;
            // The pin stands 120 units ahead along z, and the compass must read its name, a middle
            // dot, then "120".
            Vector3 at = _player.transform.position + new Vector3(0f, 0f, 120f);
            Minimap.PinData pin = Minimap.instance.AddPin(at, Minimap.PinType.Icon0, "Camp", true, false);
            try
            {
                _game.Tick(20);
                Assert.NotNull(Shown("Compass", "Camp · 120"));
            }
            finally
            {
                // The pin is removed in finally so no pin leaks into the shared world.
                Minimap.instance.RemovePin(pin);
                LanlaNia.Plugin.CompassNames.Value = false;
                _game.Tick(20);
            }
            // Once the pin is removed and names are off, nothing with "Camp" may show.
            Assert.Null(Shown("Compass", "Camp"));
        }

        [Fact]
        public void RaidShowsItsBannerWithTheTimeLeft()
        {
            // The game's dev command starts the world's raid at the player.
            Console.instance.RunLine("devcommands");
            // The raid is started by its event name, and the active event is fetched right after
            // so its time and duration can be compared.
            Console.instance.RunLine("event army_eikthyr");
            RandomEvent raid = RandEventSystem.instance.GetActiveEvent();
            try
            {
                _game.Tick(300);
                Assert.NotNull(Shown("Compass", "The forest is moving"));
                var ev = HudRoot.Event;
                Assert.True(ev.Shown);
                // _left is the card's fraction of time left. A time of 30 in a duration of 120
                // gives 0.75.
                float left = Field<float>(ev, "_left");
                Assert.Equal(1f - raid.m_time / raid.m_duration, left, 0.002f);   // the card moves it on in steps of 0.001
            }
            finally
            {
                // Stopping the event and turning devcommands off again keeps the raid and the
                // cheats out of later tests; 60 ticks let the card hide.
                Console.instance.RunLine("stopevent");
                Console.instance.RunLine("devcommands");
                _game.Tick(60);
            }
            Assert.False(HudRoot.Event.Shown);
        }

        [Fact]
        public void BossNearShowsABarWithItsHealth()
        {
            // The boss stands 30 units ahead, with 400 health and the boss flag set.
            Character boss = Creature("The Elder", new Vector3(0f, 0f, 30f), 400f, boss: true);
            try
            {
                _game.Tick(20);
                Assert.NotNull(Shown("BossBars", "The Elder"));
                Assert.NotNull(Shown("BossBars", "100%"));
                // Health 100 of the 400 must read "25%".
                boss.SetHealth(100f);
                _game.Tick(20);
                Assert.NotNull(Shown("BossBars", "25%"));
            }
            finally
            {
                UnityEngine.Object.Destroy(boss.gameObject);
                // After the boss is destroyed, 150 ticks pass before the whole bosses layer must
                // be off.
                _game.Tick(150);
            }
            Assert.False(HudRoot.RigBosses.Inner.Find("bosses").gameObject.activeSelf);
        }

        [Fact]
        public void EnemyCardsAreRestyledWithTheirHealth()
        {
            // The Values mode shows current health over full health.
            LanlaNia.Plugin.EnemyHealth.Value = LanlaNia.Plugin.BossHpMode.Values;
            Character mob = Creature("Greyling", new Vector3(3f, 0f, 0f), 20f);
            try
            {
                _game.Tick(3);
                // Single requires exactly one enemy card, so this creature must be the only one
                // shown.
                Transform card = EnemyHud.instance.m_hudRoot.transform.Cast<Transform>().Single();
                Assert.Equal("20 / 20", card.Find("Health/shp").GetComponent<TMP_Text>().text);
                mob.SetHealth(7.5f);
                _game.Tick();
                // Health 7.5 must read "8 / 20", rounded to a whole number.
                Assert.Equal("8 / 20", card.Find("Health/shp").GetComponent<TMP_Text>().text);
                LanlaNia.Plugin.EnemyHealth.Value = LanlaNia.Plugin.BossHpMode.Percent;
                _game.Tick();
                // In Percent mode, 7.5 of 20 is 37.5, shown as "38%".
                Assert.Equal("38%", card.Find("Health/shp").GetComponent<TMP_Text>().text);
            }
            finally
            {
                // The mode goes back to Hidden in finally, so later tests see no enemy health.
                LanlaNia.Plugin.EnemyHealth.Value = LanlaNia.Plugin.BossHpMode.Hidden;
                UnityEngine.Object.Destroy(mob.gameObject);
                _game.Tick(2);
            }
        }

        // A thing of the world with its network view, built before it wakes.
        static T Place<T>(string name, Vector3 at, System.Action<T> setup = null) where T : Component
        {
            var go = new GameObject(name);
            go.SetActive(false);
            go.transform.position = at;
            go.AddComponent<ZNetView>();
            T c = go.AddComponent<T>();
            // setup runs while the object is still inactive, so fields such as m_health are set
            // before the component wakes; a null setup is skipped.
            setup?.Invoke(c);
            go.SetActive(true);
            return c;
        }

        [Fact]
        public void TargetPlateShowsTheHealthOfTheTreeAimedAt()
        {
            LanlaNia.Plugin.TargetHealth.Value = true;
            // The tree stands six units along the player's facing, so the crosshair aims at it,
            // and m_health 60 is its full health.
            TreeBase tree = Place<TreeBase>("Beech1", _player.transform.position + _player.transform.forward * 6f, t => t.m_health = 60f);
            tree.gameObject.AddComponent<Collider>();
            // A collider and a tall scale let the aim hit the tree.
            tree.transform.localScale = new Vector3(1f, 10f, 1f);
            try
            {
                // The current health is read from the ZDO, not from the component: 29.5 shows as
                // 30, over the 60 of m_health.
                tree.GetComponent<ZNetView>().GetZDO().Set(ZDOVars.s_health, 29.5f);
                _game.Tick(20);
                Assert.NotNull(Shown("Crosshair", "30 / 60"));
                LanlaNia.Plugin.TargetHealth.Value = false;
                _game.Tick();
                // With the plate setting off, the same text must be gone after one tick.
                Assert.Null(Shown("Crosshair", "30 / 60"));
            }
            finally
            {
                LanlaNia.Plugin.TargetHealth.Value = false;
                UnityEngine.Object.Destroy(tree.gameObject);
                _game.Tick();
            }
        }

        [Fact]
        public void TargetPlateSumsARocksAreasAndNamesThingsByTheirKind()
        {
            LanlaNia.Plugin.TargetHealth.Value = true;
            Vector3 at = _player.transform.position + _player.transform.forward * 6f;
            // m_health 10 is taken per area.
            MineRock5 rock = Place<MineRock5>("rock4_copper", at, r => r.m_health = 10f);
            rock.gameObject.AddComponent<Collider>();
            rock.transform.localScale = new Vector3(2f, 10f, 2f);
            var areas = new ZPackage();
            // The record holds a count of 3, then the area healths 10, 5 and -2. The plate "15 /
            // 30" has a full value of 3 areas times 10; the current value adds 10 and 5, while the
            // -2 area adds nothing.
            areas.Write(3); areas.Write(10f); areas.Write(5f); areas.Write(-2f);
            Destructible stump = null;
            try
            {
                // The areas are stored as a Base64 string under the same health key that holds a
                // float for the tree.
                rock.GetComponent<ZNetView>().GetZDO().Set(ZDOVars.s_health, areas.GetBase64());
                _game.Tick(20);
                Assert.NotNull(Shown("Crosshair", "15 / 30"));

                // A record that can't be read shows no plate.
                rock.GetComponent<ZNetView>().GetZDO().Set(ZDOVars.s_health, "AAAA#");
                _game.Tick(20);
                // "/ 30" is checked so that any plate for this rock fails the test.
                Assert.Null(Shown("Crosshair", "/ 30"));
                // The rock is destroyed inside try; the finally tests each object first, so it
                // destroys only what still exists.
                UnityEngine.Object.Destroy(rock.gameObject);

                // Something without a name of its own is named from its prefab.
                stump = Place<Destructible>("SwampTree2", at, d => d.m_health = 40f);
                stump.gameObject.AddComponent<Collider>();
                stump.transform.localScale = new Vector3(2f, 10f, 2f);
                _game.Tick(20);
                Assert.NotNull(Shown("Crosshair", "40 / 40"));
                Assert.NotNull(Shown("Crosshair", "Swamp Tree"));
            }
            finally
            {
                LanlaNia.Plugin.TargetHealth.Value = false;
                if (rock) UnityEngine.Object.Destroy(rock.gameObject);
                if (stump) UnityEngine.Object.Destroy(stump.gameObject);
                _game.Tick();
            }
        }

        [Fact]
        public void BuilderCardNamesWhoBuiltTheHoveredPiece()
        {
            Inventory inv = _player.GetInventory();
            ItemDrop.ItemData hammer = inv.GetItem("$item_hammer");
            int wood = inv.CountItems("$item_wood");
            // Equipping the hammer must put the player in place mode within five ticks.
            _player.EquipItem(hammer);
            _game.Tick(5);
            Assert.True(_player.InPlaceMode());
            // A left click places a piece, which is then the hovered piece.
            _game.Press(KeyCode.Mouse0);
            _game.Tick(5);
            Piece built = _player.GetHoveringPiece();
            try
            {
                Assert.NotNull(built);
                Assert.True(Hud.instance.m_hoveredPieceAuthorWindow.activeSelf);
                // The game's author window stays active but is scaled to zero, while our crosshair
                // layer shows the builder's name.
                Assert.Equal(Vector3.zero, Hud.instance.m_hoveredPieceAuthorWindow.transform.localScale);
                Assert.NotNull(Shown("Crosshair", _player.GetPlayerName()));
            }
            finally
            {
                UnityEngine.Object.Destroy(built.gameObject);
                _player.UnequipItem(hammer);
                // Placing used wood, so only the shortfall is added back.
                if (inv.CountItems("$item_wood") < wood) inv.AddItem("Wood", wood - inv.CountItems("$item_wood"), 1, 0, 0L, "");
                _game.Tick(15);
            }
            // With the piece destroyed and the hammer put away, the name must be gone.
            Assert.Null(Shown("Crosshair", _player.GetPlayerName()));
        }

        [Fact]
        public void KeyHintsRedrawTheGamesHintsForWhatThePlayerDoes()
        {
            _game.Tick(2);
            // The game's KeyHints stays, but at alpha 0, while ours show Attack and Block and no
            // Place.
            Assert.Equal(0f, KeyHints.instance.GetComponent<CanvasGroup>().alpha);
            Assert.NotNull(Shown("KeyHints", "Attack"));
            Assert.NotNull(Shown("KeyHints", "Block"));
            Assert.Null(Shown("KeyHints", "Place"));

            ItemDrop.ItemData hammer = _player.GetInventory().GetItem("$item_hammer");
            _player.EquipItem(hammer);
            _game.Tick(5);
            // With the hammer, Place shows and Attack is gone.
            Assert.NotNull(Shown("KeyHints", "Place"));
            Assert.Null(Shown("KeyHints", "Attack"));
            // The game's piece text stays empty while the build panel is ours.
            Assert.True(Hud.instance.m_buildHud.activeSelf);
            Assert.Equal("", Hud.instance.m_pieceDescription.text);
            _player.UnequipItem(hammer);
            _game.Tick(5);

            // Off, the game's own hints come back.
            P.Hints.On.Value = false;
            _game.Tick();
            // Switched off, the game's hints are back at alpha 1.
            Assert.Equal(1f, KeyHints.instance.GetComponent<CanvasGroup>().alpha);
            P.Hints.On.Value = true;
            _game.Tick();
        }

        [Fact]
        public void ShipControlShowsTheSailSetting()
        {
            // The Karve is placed 1.5 units beside the player, so the E press lands on it.
            Ship ship = UnityEngine.Object.Instantiate(ZNetScene.instance.GetPrefab("Karve"), _player.transform.position + new Vector3(1.5f, 0f, 0f), Quaternion.identity).GetComponent<Ship>();
            try
            {
                _game.Tick();
                _game.Press(KeyCode.E);
                Assert.Same(ship, _player.GetControlledShip());
                // The helm disc sits on the ship's own helm point.
                Assert.True(ShipView.HelmAt(out Vector2 helm));
                // The helm disc is compared to the helm point projected through the main camera in
                // scaled screen coordinates, to two decimals.
                Vector3 at = Utils.WorldToScreenPointScaled(Utils.GetMainCamera(), ship.m_controlGuiPos.position);
                Assert.Equal(at.x, helm.x, 2);
                Assert.Equal(at.y, helm.y, 2);
                _game.Press(KeyCode.W);
                _game.Press(KeyCode.W);
                // Two W presses from the start setting give Half, and the first two of the three
                // chevrons light.
                Assert.Equal(Ship.Speed.Half, ship.GetSpeedSetting());
                Assert.True(HudRoot.Ship.CtrlShown);
                var chev = Field<UnityEngine.UI.Image[]>(HudRoot.Ship, "_chev");
                Assert.Equal(new[] { true, true, false }, chev.Select(c => c.gameObject.activeSelf));

                // On the minimap the ship is drawn upright under the player's marker.
                ship.transform.rotation = Quaternion.Euler(0f, 90f, 0f);
                _game.Tick(2);
                RectTransform marker = Minimap.instance.m_smallShipMarker;
                Assert.True(marker.gameObject.activeSelf);
                Assert.Equal(Quaternion.identity, marker.rotation);
                Assert.Equal(Minimap.instance.m_smallMarker.anchoredPosition, marker.anchoredPosition);
                _game.Press(KeyCode.E);
                Assert.Null(_player.GetControlledShip());
                // Pressing E again leaves the helm and hides the ship control.
                Assert.False(HudRoot.Ship.CtrlShown);
            }
            finally
            {
                // Ship control is stopped in finally as well, in case an assert failed while
                // steering.
                _player.StopShipControl();
                UnityEngine.Object.Destroy(ship.gameObject);
                _game.Tick();
            }
        }

        [Fact]
        public void ChestLinksArcFromTheHoveredStationToTheChestsNear()
        {
            Vector3 here = _player.transform.position;
            GameObject bench = UnityEngine.Object.Instantiate(ZNetScene.instance.GetPrefab("piece_workbench"), here + new Vector3(1f, 0f, 0f), Quaternion.identity);
            // The bench stands one unit to the side and the chest six units further along z.
            GameObject chest = UnityEngine.Object.Instantiate(ZNetScene.instance.GetPrefab("piece_chest_wood"), here + new Vector3(1f, 0f, 6f), Quaternion.identity);
            // Links is a static list in ChestLinks read by name; each entry carries Active,
            // Target, Core and To.
            var links = Traverse.Create(typeof(ChestLinks)).Field("Links").GetValue<System.Collections.IList>();
            try
            {
                // Sixty ticks let the bench become the hovered object and its links be built.
                _game.Tick(60);
                Assert.Same(bench, _player.GetHoverObject());
                // Single requires exactly one active link, and its target must be the chest.
                object link = links.Cast<object>().Single(l => Field<bool>(l, "Active"));
                Assert.Same(chest.GetComponent<Container>(), Field<Container>(link, "Target"));
                LineRenderer core = Field<LineRenderer>(link, "Core");
                Assert.True(core.enabled);
                // The line ends half a unit above the chest's position.
                Assert.Equal(chest.transform.position + Vector3.up * 0.5f, Field<Vector3>(link, "To"));

                // Switching the feature off disables the line renderer; the link object itself is
                // still read afterwards.
                LanlaNia.Plugin.ChestLinks.Value = false;
                _game.Tick(60);
                Assert.False(core.enabled);
            }
            finally
            {
                // Chest links are switched back on in finally for later tests.
                LanlaNia.Plugin.ChestLinks.Value = true;
                UnityEngine.Object.Destroy(bench);
                UnityEngine.Object.Destroy(chest);
                _game.Tick(60);
            }
        }

        [Fact]
        public void PingKeyMarksTheCreatureAimedAtForThePingTime()
        {
            // The creature stands eight units along the player's facing, with a collider and a
            // tall scale so the middle mouse ping aims at it.
            Character mob = Creature("Greyling", _player.transform.forward * 8f, 20f);
            mob.gameObject.AddComponent<Collider>();
            mob.transform.localScale = new Vector3(1f, 4f, 1f);
            // PingTime is set to 10 s, longer than the game's five.
            LanlaNia.Plugin.PingTime.Value = 10f;
            try
            {
                _game.Press(KeyCode.Mouse2);
                // Exactly one ping world text must exist after the press.
                Chat.WorldTextInstance wt = Chat.instance.WorldTexts.Single(w => w.m_type == Talker.Type.Ping);
                var marker = wt.m_gui.GetComponent<PingMarker>();
                // HasTarget shows the marker is bound to the aimed creature.
                Assert.True(marker.HasTarget);
                _game.Tick();
                Assert.Contains("Greyling", wt.m_gui.GetComponentsInChildren<TMP_Text>().First(t => t.name == "n").text);

                // Past the game's five seconds the ping still stands.
                _game.Tick(360);
                Assert.Contains(wt, Chat.instance.WorldTexts);
                // The two waits fall on either side of the ten seconds: the ping is still there
                // after 360 ticks and gone after 300 more.
                _game.Tick(300);
                Assert.DoesNotContain(wt, Chat.instance.WorldTexts);
            }
            finally
            {
                LanlaNia.Plugin.PingTime.Value = (float)LanlaNia.Plugin.PingTime.DefaultValue;
                UnityEngine.Object.Destroy(mob.gameObject);
                _game.Tick();
            }
        }

        [Fact]
        public void JoinCodeShowsAsAToastInPlaceOfTheGamesBanner()
        {
            ZPlayFabMatchmaking.JoinCode = "QX7K2P";
            try
            {
                _game.Press(KeyCode.Escape);
                Assert.True(Menu.IsVisible());
                // The menu is opened and closed first, and the toast is checked 30 ticks after it
                // closes.
                _game.Press(KeyCode.Escape);
                _game.Tick(10);
                Assert.False(Menu.IsVisible());
                _game.Tick(30);
                Assert.True(JoinCode.m_instance.m_root.activeSelf);
                // The game's join code root stays active but scaled to zero, while our toast under
                // LanlaNia_joincode shows the code.
                Assert.Equal(Vector3.zero, JoinCode.m_instance.m_root.transform.localScale);
                Assert.NotNull(Shown("LanlaNia_joincode", "QX7K2P"));
                // After 600 more ticks the toast must be gone.
                _game.Tick(600);
                Assert.Null(Shown("LanlaNia_joincode", "QX7K2P"));
            }
            finally
            {
                // The join code is cleared in finally.
                ZPlayFabMatchmaking.JoinCode = "";
                _game.Tick();
            }
        }

        [Fact]
        public void CompassKeepsOneOfTwoPinsSideBySideAndLeavesCheckedOnesOut()
        {
            Vector3 p = _player.transform.position;
            var near = Minimap.instance.AddPin(p + new Vector3(0f, 0f, 100f), Minimap.PinType.Icon1, "Near", true, false);
            // Far lies one unit aside and twice as far along z, at nearly the bearing of Near, so
            // only the nearer pin may show.
            var far = Minimap.instance.AddPin(p + new Vector3(1f, 0f, 200f), Minimap.PinType.Icon1, "Far", true, false);
            // Done is a checked pin, the last AddPin argument, standing off to the side.
            var done = Minimap.instance.AddPin(p + new Vector3(-60f, 0f, 60f), Minimap.PinType.Icon2, "Done", true, true);
            LanlaNia.Plugin.CompassNames.Value = true;
            // With this setting off, checked pins are left out of the compass.
            LanlaNia.Plugin.CompassChecked.Value = false;
            try
            {
                _game.Tick(20);
                Assert.NotNull(Shown("Compass", "Near"));
                Assert.Null(Shown("Compass", "Far"));
                Assert.Null(Shown("Compass", "Done"));
                LanlaNia.Plugin.CompassChecked.Value = true;
                _game.Tick(20);
                Assert.NotNull(Shown("Compass", "Done"));
            }
            finally
            {
                // The setting goes back to its default, and all three pins are removed.
                LanlaNia.Plugin.CompassChecked.Value = (bool)LanlaNia.Plugin.CompassChecked.DefaultValue;
                LanlaNia.Plugin.CompassNames.Value = false;
                foreach (var pin in new[] { near, far, done }) Minimap.instance.RemovePin(pin);
                _game.Tick(20);
            }
        }

        [Fact]
        public void OrePingsNameTheOreAndBadTargetsPointNowhere()
        {
            Vector3 at = _player.transform.position + new Vector3(0f, 0f, 20f);
            // A ping is sent through the routed ChatMessage RPC to everyone, 20 units ahead, from
            // the local user. With no creature to bind, the marker has no target and its name text
            // reads Copper.
            ZRoutedRpc.instance.InvokeRoutedRPC(ZRoutedRpc.Everybody, "ChatMessage", at, (int)Talker.Type.Ping, UserInfo.GetLocalUser(), "SNO|Copper");
            _game.Tick();
            var wt = Chat.instance.WorldTexts.Single(w => w.m_type == Talker.Type.Ping);
            var marker = wt.m_gui.GetComponent<PingMarker>();
            Assert.False(marker.HasTarget);
            Assert.Contains("Copper", wt.m_gui.GetComponentsInChildren<TMP_Text>().First(t => t.name == "n").text);

            // The same world text and marker are read again, so the second ping updates the first
            // one's card. It still has no target, and the ore name must be gone.
            ZRoutedRpc.instance.InvokeRoutedRPC(ZRoutedRpc.Everybody, "ChatMessage", at, (int)Talker.Type.Ping, UserInfo.GetLocalUser(), "SNP|x:1|Greyling");
            _game.Tick();
            Assert.False(marker.HasTarget);
            Assert.DoesNotContain("Copper", wt.m_gui.GetComponentsInChildren<TMP_Text>().First(t => t.name == "n").text);
            // Seven hundred ticks let the ping expire before the next test.
            _game.Tick(700);
        }

        [Fact]
        public void ActionBarShowsATimedEquipInPlaceOfTheGames()
        {
            Inventory inv = _player.GetInventory();
            ItemDrop.ItemData tunic = inv.GetItem("$item_chest_leather");
            // The tunic's worn state is kept, since each UseItem switches it.
            bool worn = tunic.m_equipped;
            _player.UseItem(inv, tunic, false);
            _game.Tick(15);
            // After 15 ticks our action bar reads Equipping or Unequipping, and the game's own bar
            // stays off.
            Assert.NotNull(Shown("ActionBar", worn ? "Unequipping" : "Equipping"));
            Assert.False(Hud.instance.m_actionBarRoot.activeSelf);
            _game.Tick(90);
            Assert.NotEqual(worn, tunic.m_equipped);
            // Once the switch is done, our action group is back at alpha 0.
            Assert.Equal(0f, Field<CanvasGroup>(Static<object>("_stamina"), "_actionGroup").alpha);
            // A second UseItem returns the tunic to its starting state for later tests.
            _player.UseItem(inv, tunic, false);
            _game.Tick(90);
            Assert.Equal(worn, tunic.m_equipped);
        }
    }
}
