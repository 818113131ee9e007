// The HUD's combat meters, driven as a player plays: attacking, running, jumping and casting spend
// stamina and eitr (an empty pool flashes its bar), blocked hits fill the trinket's adrenaline,
// crouching shows the stealth meter and hits fill the stagger meter.
using HarmonyLib;
using LanlaNia.Hud;
using UnityEngine;
using Xunit;

namespace TalmeVikUI.Tests
{
    /// <summary>
    /// Tests in the "game" collection share one GameFixture and, under xUnit, never run in parallel
    /// with each other, so player and HUD state left by one test is seen by the next; each test
    /// below undoes its own changes in finally.
    /// </summary>
    [Collection("game")]
    public class CombatTests
    {
        readonly GameFixture _game;
        /// <summary>
        /// xUnit builds a new CombatTests for every test, so EnterWorld runs before each one while
        /// the GameFixture itself stays shared.
        /// </summary>
        public CombatTests(GameFixture game) { _game = game; game.EnterWorld(); }

        /// <summary>
        /// Reads a non-public field by name through Harmony's Traverse, so these strings must match
        /// the HUD's field names exactly.
        /// </summary>
        static T Field<T>(object o, string name) => Traverse.Create(o).Field(name).GetValue<T>();
        /// <summary>
        /// Reads a static field of HudRoot, which holds one part of the HUD.
        /// </summary>
        static object Part(string name) => Traverse.Create(typeof(HudRoot)).Field(name).GetValue();
        /// <summary>
        /// The stamina, eitr and adrenaline rows are all read as fields of the _stamina part.
        /// </summary>
        static object Row(string name) => Field<object>(Part("_stamina"), name);

        // A creature's hit landing on the player.
        static HitData Hit(float damage)
        {
            // Only the base damage amount is set; the rest of the HitData is left as constructed.
            var hit = new HitData();
            hit.m_damage.m_damage = damage;
            return hit;
        }

        /// <summary>
        /// Hold and Release bracket s.Tick calls so the keys are down for those frames.
        /// </summary>
        static void Hold(params KeyCode[] keys) { foreach (KeyCode k in keys) Input.Press(k); }
        static void Release(params KeyCode[] keys) { foreach (KeyCode k in keys) Input.Release(k); }

        [Fact]
        public void SwingingRunningJumpingAndCastingSpendTheirPoolsAndAnEmptyPoolFlashesItsBar()
        {
            using var s = new Spot(_game, 2600);
            Player p = s.Player;
            ItemDrop.ItemData axe = p.GetInventory().GetItem("$item_axe_stone");
            ItemDrop.ItemData staff = p.PickupPrefab(ZNetScene.instance.GetPrefab("StaffEmbers")), cap = p.PickupPrefab(ZNetScene.instance.GetPrefab("MushroomMagecap"));
            object stamina = Row("_stamina"), eitr = Row("_eitr");
            try
            {
                p.EquipItem(axe);
                // 300 ticks pass after equipping before the baseline stamina is read.
                s.Tick(300);
                float had = p.GetStamina();
                _game.Press(KeyCode.Mouse0);
                Assert.True(p.InAttack());
                // The swing costs exactly the axe's m_attackStamina, compared to two decimal
                // places.
                Assert.Equal(had - axe.m_shared.m_attack.m_attackStamina, p.GetStamina(), 2);

                // Running drains it and carries the player further than a walk would.
                float before = p.GetStamina();
                Hold(KeyCode.LeftShift, KeyCode.W);
                s.Tick(30);
                Release(KeyCode.LeftShift, KeyCode.W);
                // The bounds expect 30 ticks of running to spend about half of m_runStaminaDrain:
                // with a drain of 10, stamina must end between 4.5 and 5.5 below where it started.
                Assert.InRange(p.GetStamina(), before - p.m_runStaminaDrain * 0.55f, before - p.m_runStaminaDrain * 0.45f);
                // With m_walkSpeed 2 the player must end more than 2 m from s.At, a distance a
                // walk over the same ticks is not expected to cover.
                Assert.True(Vector3.Distance(s.At, p.transform.position) > p.m_walkSpeed * 0.5f + 1f);

                // Jumps take the rest; one more finds too little, and the bar flashes empty.
                while (p.GetStamina() > p.m_jumpStaminaUsage) _game.Press(KeyCode.Space);
                // After the jumps that still had enough stamina the bar is at rest, read as Flash
                // above 0.7.
                Assert.True(Field<float>(stamina, "Flash") > 0.7f);
                _game.Press(KeyCode.Space);
                // The refused jump pushes Flash under 0.7, which the test takes as the empty
                // flash.
                Assert.True(Field<float>(stamina, "Flash") < 0.7f);

                // A staff casts with eitr, which food gives and which comes back over time.
                Assert.True(p.EatFood(cap));
                p.EquipItem(staff);
                s.Tick(300);
                // After 300 ticks the pool is exactly 10.
                Assert.Equal(10f, p.GetEitr());
                _game.Press(KeyCode.Mouse0);
                // One cast takes m_attackEitr, compared to one decimal place.
                Assert.Equal(10f - staff.m_shared.m_attack.m_attackEitr, p.GetEitr(), 1);
                s.Tick(30);
                // 30 ticks later the eitr bar is at rest again, with Flash above 0.7.
                Assert.True(Field<float>(eitr, "Flash") > 0.7f);
                // This second cast finds too little eitr, so the eitr bar flashes the way the
                // stamina bar did.
                _game.Press(KeyCode.Mouse0);
                Assert.True(Field<float>(eitr, "Flash") < 0.7f);
            }
            finally
            {
                // Unequipping and clearing the food leaves no weapon or eitr for the next test in
                // the collection.
                p.UnequipItem(staff);
                p.UnequipItem(axe);
                p.GetFoods().Clear();
            }
        }

        [Fact]
        public void BlockedHitsFillTheTrinketsAdrenalineAndAFullPoolFlashesTheBar()
        {
            using var s = new Spot(_game, 2700);
            Player p = s.Player;
            ItemDrop.ItemData shield = p.PickupPrefab(ZNetScene.instance.GetPrefab("ShieldWood"));
            ItemDrop.ItemData trinket = p.PickupPrefab(ZNetScene.instance.GetPrefab("TrinketBronze"));
            object row = Row("_adrenaline");
            try
            {
                p.EquipItem(shield);
                p.EquipItem(trinket);
                s.Tick(300);
                float hp = p.GetHealth(), st = p.GetStamina();
                // The adrenaline row starts hidden, at alpha 0.
                Assert.Equal(0f, Field<CanvasGroup>(row, "Group").alpha);
                // Mouse1 held raises the shield; one tick lets IsBlocking report it.
                Hold(KeyCode.Mouse1);
                s.Tick();
                Assert.True(p.IsBlocking());
                p.Damage(Hit(1f));
                p.Damage(Hit(1f));
                // Both 1-damage hits are blocked: health is unchanged and each costs
                // m_blockStaminaDrain, so with a drain of 10 stamina falls by exactly 20.
                Assert.Equal(hp, p.GetHealth());
                Assert.Equal(st - 2 * p.m_blockStaminaDrain, p.GetStamina());
                // Each blocked hit adds the shield's m_blockAdrenaline.
                Assert.Equal(2 * shield.m_shared.m_blockAdrenaline, p.GetAdrenaline());
                s.Tick(2);
                // Two ticks let the row fade in and report Upgrade above 1.2 while the pool is not
                // yet full.
                Assert.True(Field<CanvasGroup>(row, "Group").alpha > 0f);
                Assert.True(Field<float>(row, "Upgrade") > 1.2f);

                // The third blocked hit reaches the maximum, so adrenaline equals
                // GetMaxAdrenaline.
                p.Damage(Hit(1f));
                Assert.Equal(p.GetMaxAdrenaline(), p.GetAdrenaline());
                s.Tick();
                // With the pool full, Upgrade drops below 1.2, which the test reads as the
                // full-pool flash.
                Assert.True(Field<float>(row, "Upgrade") < 1.2f);
            }
            finally
            {
                // Mouse1 is released first so the player stops blocking before the gear comes off.
                Release(KeyCode.Mouse1);
                p.UnequipItem(shield);
                p.UnequipItem(trinket);
                _game.Tick(200);   // the stagger of the blocked hits drains
            }
            // With the trinket off and the ticks passed, the adrenaline row is hidden again.
            Assert.Equal(0f, Field<CanvasGroup>(row, "Group").alpha);
        }

        [Fact]
        public void CrouchingShowsTheStealthMeterWithTheStealthFactorAndTheSettingKeepsItShown()
        {
            using var s = new Spot(_game, 2800);
            Player p = s.Player;
            object center = Part("_center");
            // The meter is checked through its GameObject's own active flag, and the bar through
            // the last value it showed.
            GameObject meter = Field<RectTransform>(center, "_stealth").gameObject;
            object bar = Field<object>(center, "_stealthBar");
            try
            {
                if (p.IsCrouching()) _game.Press(KeyCode.LeftControl);   // Ctrl of an earlier chord crouched
                // Standing, the meter is inactive while StealthAlways is off.
                Assert.False(meter.activeSelf);
                _game.Press(KeyCode.LeftControl);
                // 60 ticks pass before IsCrouching and the meter are checked.
                s.Tick(60);
                Assert.True(p.IsCrouching());
                Assert.True(meter.activeSelf);
                float still = p.GetStealthFactor();
                // _last must be within 0.02 of the factor: a factor of 0.30 passes anywhere from
                // 0.28 to 0.32.
                Assert.InRange(Field<float>(bar, "_last"), still - 0.02f, still + 0.02f);

                // Moving makes the sneaking player easier to notice.
                Hold(KeyCode.W);
                s.Tick(30);
                Release(KeyCode.W);
                // Walking while crouched raises the factor above the still value, and the bar
                // follows within the same 0.02.
                Assert.True(p.GetStealthFactor() > still);
                Assert.InRange(Field<float>(bar, "_last"), p.GetStealthFactor() - 0.02f, p.GetStealthFactor() + 0.02f);

                _game.Press(KeyCode.LeftControl);
                // Standing up hides the meter at once, with no tick between.
                Assert.False(meter.activeSelf);
                // StealthAlways brings the meter back without crouching after one tick.
                LanlaNia.Plugin.StealthAlways.Value = true;
                s.Tick();
                Assert.True(meter.activeSelf);
            }
            finally
            {
                // The setting is reset and the player stood up, so the final check sees the meter
                // hidden.
                LanlaNia.Plugin.StealthAlways.Value = false;
                if (p.IsCrouching()) _game.Press(KeyCode.LeftControl);
                s.Tick();
            }
            Assert.False(meter.activeSelf);
        }

        [Fact]
        public void HitsFillTheStaggerMeterAndAFullBarStaggersAndFlashesIt()
        {
            using var s = new Spot(_game, 2900);
            Player p = s.Player;
            object center = Part("_center");
            // The meter fades through its CanvasGroup's alpha; its bar and flash value are read
            // from the centre part.
            CanvasGroup meter = Field<CanvasGroup>(center, "_staggerGroup");
            object bar = Field<object>(center, "_staggerBar");
            float hp = p.GetHealth();
            try
            {
                Assert.Equal(0f, meter.alpha);
                p.Damage(Hit(4f));
                s.Tick(10);
                // A 4-damage hit fills the stagger to between 20% and 40%.
                Assert.InRange(p.GetStaggerPercentage(), 0.2f, 0.4f);
                // Ten ticks fade the meter in past half opacity.
                Assert.True(meter.alpha > 0.5f);
                Assert.InRange(Field<float>(bar, "_last"), p.GetStaggerPercentage() - 0.02f, p.GetStaggerPercentage() + 0.02f);

                // The hit that fills the bar staggers the player and flashes it.
                p.Damage(Hit(12f));
                // 4 + 12 damage fills the bar, so the player staggers and the game resets its
                // percentage to 0.
                Assert.True(p.IsStaggering());
                Assert.Equal(0f, p.GetStaggerPercentage());
                s.Tick();
                Assert.True(Field<float>(center, "_staggerFlash") < 0.7f);
                // For that tick the HUD still shows the bar full, at 1, with the flash below 0.7,
                // even though the percentage is already 0.
                Assert.Equal(1f, Field<float>(bar, "_last"));
                s.Tick(150);
                // 150 ticks fade the meter out fully.
                Assert.Equal(0f, meter.alpha);

                // StaggerAlways keeps the meter at full alpha with no stagger at all.
                LanlaNia.Plugin.StaggerAlways.Value = true;
                s.Tick(20);
                Assert.Equal(1f, meter.alpha);
            }
            finally
            {
                LanlaNia.Plugin.StaggerAlways.Value = false;
                // Health taken by the 16 damage here is put back, and 20 ticks let the meter fade
                // out once the setting is off.
                p.SetHealth(hp);
                s.Tick(20);
            }
            Assert.Equal(0f, meter.alpha);
        }
    }
}
