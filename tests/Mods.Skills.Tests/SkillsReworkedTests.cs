// Skills Reworked: the plug-in's skills window drawn from its level, attributes and points, with its
// buttons; its level on the HUD's experience bar.
using System.Linq;
using LanlaNia.Hud;
using LanlaNia.Patches;
using SkillsReworked.Bootstrap;
using SkillsReworked.Persistence;
using SkillsReworked.UI.SkillPanel;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using Xunit;

namespace TalmeVikUI.Tests
{
    [Collection("game")]
    public class SkillsReworkedTests
    {
        readonly GameFixture _game;
        readonly Player _player;
        /// <summary>
        /// Each test enters the world and keeps the player whose skills it edits.
        /// </summary>
        public SkillsReworkedTests(GameFixture game) { _game = game; _player = game.EnterWorld(); }

        /// <summary>
        /// These paths resolve afresh on each call, so they follow the UI after it is rebuilt. Text
        /// throws if the named child is missing.
        /// </summary>
        static Transform Dialogs => InventoryGui.instance.transform.Find("LanlaNia_Dialogs");
        static Transform Panel => Dialogs.Find("skills/panel");
        static string Text(Transform t, string name) => t.Find(name).GetComponent<TMP_Text>().text;

        /// <summary>
        /// Asserts the target is visible first, so a click on a hidden button fails with its name
        /// instead of passing silently. The click itself is a left OnPointerClick called directly.
        /// </summary>
        static void Click(Transform t)
        {
            Assert.True(t.gameObject.activeInHierarchy, t.name + " is not shown");
            t.GetComponent<UIInputHandler>().OnPointerClick(new PointerEventData(EventSystem.current) { button = PointerEventData.InputButton.Left });
        }

        /// <summary>
        /// Single throws if the player has no skill of that type or has it twice.
        /// </summary>
        Skills.Skill Skill(Skills.SkillType t) => _player.GetSkills().GetSkillList().Single(s => s.m_info.m_skill == t);

        // The shown row whose name reads the words.
        static Transform Row(string name) => Panel.Find("list/content").Cast<Transform>()
            .Single(r => r.gameObject.activeSelf && r.GetComponent<CanvasGroup>().alpha > 0.5f && Text(r, "n") == name);

        /// <summary>
        /// Tab toggles the inventory, so it is pressed only when the inventory is closed. Then tab1
        /// is clicked and the window gets 12 ticks to draw.
        /// </summary>
        void OpenSkills()
        {
            if (!InventoryGui.IsVisible()) _game.Press(KeyCode.Tab);
            _game.Tick(2);
            Click(InventoryGuiPatches.Tabs.Panel.Find("tab1"));
            _game.Tick(12);
        }

        /// <summary>
        /// Waits for the confirm dialog, clicks its ok button and gives the result 8 ticks.
        /// </summary>
        void Confirm()
        {
            _game.Tick(2);
            Click(Dialogs.Find("srask/panel/ok"));
            _game.Tick(8);
        }

        [Fact]
        public void SkillsWindowShowsItsLevelAttributesAndPointsAndItsButtonsWork()
        {
            Skills.Skill level = Skill(SkillsReworked.Api.SkillsReworkedApi.LevelSkillType);
            Skills.Skill strength = Skill(AttributeRegistry.GetSkillType(AttributeId.Strength));
            // At level 12 the points read 5 + 12 = 17.
            level.m_level = 12f;
            try
            {
                OpenSkills();
                // The level heads the window; 5 points to start with and one a level.
                Assert.Equal("Level 12", Text(Panel, "lvl"));
                Assert.EndsWith(" 17", Text(Panel, "pts"));
                // No rank shows before any prestige.
                Assert.False(Panel.Find("rank").gameObject.activeSelf);
                // Each attribute followed by the skills filed under it.
                Assert.Equal(new[] { "Strength", "Axes", "Blocking", "Dexterity", "Intellect", "Crafting" },
                    Panel.Find("list/content").Cast<Transform>().Where(r => r.gameObject.activeSelf)
                        .OrderBy(r => -((RectTransform)r).anchoredPosition.y).Select(r => Text(r, "n")));

                // Plus plans a point into the attribute, shown on it and its skills; minus takes it back.
                Click(Row("Strength").Find("plus"));
                _game.Tick(2);
                // One planned point shows as 1 allocated, "1" on the Strength row, "+1" on Axes
                // filed under it, and 17 − 1 = 16 points left.
                Assert.Equal(1, SkillUiController.GetAllocated(strength.m_info.m_skill));
                Assert.Equal("1", Text(Row("Strength"), "n2"));
                Assert.Equal("+1", Text(Row("Axes"), "b"));
                Assert.EndsWith(" 16", Text(Panel, "pts"));
                Click(Row("Strength").Find("minus"));
                _game.Tick(2);
                // After minus, nothing is planned.
                Assert.Equal(0, SkillUiController.GetTotalAllocated());

                // Reset drops a plan; apply spends it once confirmed.
                Click(Row("Strength").Find("plus"));
                _game.Tick(2);
                // With a plan in place, reset only drops the plan.
                Click(Panel.Find("reset"));
                _game.Tick(2);
                Assert.Equal(0, SkillUiController.GetTotalAllocated());
                // Two points are planned, then applied through the confirm dialog.
                Click(Row("Strength").Find("plus"));
                Click(Row("Strength").Find("plus"));
                _game.Tick(2);
                Click(Panel.Find("apply"));
                Confirm();
                // Strength becomes 2 and the points read 17 − 2 = 15.
                Assert.Equal(2f, strength.m_level);
                Assert.EndsWith(" 15", Text(Panel, "pts"));

                // With nothing planned the same button offers rebirth: every point back.
                Click(Panel.Find("reset"));
                Confirm();
                Assert.Equal(0f, strength.m_level);
                Assert.EndsWith(" 17", Text(Panel, "pts"));

                // At the highest level prestige shows; once confirmed the rank shows and the level starts over.
                Assert.False(Panel.Find("prestige").gameObject.activeSelf);
                // The level is raised to 100 and 8 ticks are given so the prestige button appears.
                level.m_level = 100f;
                _game.Tick(8);
                Click(Panel.Find("prestige"));
                Confirm();
                // The rank is read back from the progression store, and the level shows 0 again.
                Assert.Equal(1, PlayerProgressionStore.GetPrestigeRank(_player));
                Assert.Equal("Prestige 1", Text(Panel, "rank"));
                Assert.True(Panel.Find("rank").gameObject.activeSelf);
                Assert.Equal("Level 0", Text(Panel, "lvl"));

                // The arrow folds an attribute's skills away.
                Click(Row("Strength").Find("arrow"));
                // The fold is given 30 ticks before the Axes row is expected to be gone.
                _game.Tick(30);
                Assert.True(SkillListLayout.IsCollapsed(AttributeId.Strength));
                Assert.DoesNotContain(Panel.Find("list/content").Cast<Transform>(), r => r.gameObject.activeSelf && Text(r, "n") == "Axes");
            }
            finally
            {
                // The collapse state outlives the test, so Strength is unfolded only if it is
                // still folded. Toggle would fold it otherwise.
                if (SkillListLayout.IsCollapsed(AttributeId.Strength)) SkillListLayout.Toggle(AttributeId.Strength);
                // Removes the rank and spent-point keys this test's prestige and apply wrote to
                // the player.
                _player.m_customData.Remove("m2_sr_rank");
                _player.m_customData.Remove("m2_sr_spent");
                level.m_level = 0f;
                strength.m_level = 0f;
                // Tab is pressed only if the inventory is still open.
                if (InventoryGui.IsVisible()) _game.Press(KeyCode.Tab);
                _game.Tick(20);
            }
        }

        [Fact]
        public void ExperienceBarShowsItsLevel()
        {
            Skills.Skill level = Skill(SkillsReworked.Api.SkillsReworkedApi.LevelSkillType);
            level.m_level = 7f;
            // Half the next level's requirement is stored, so the bar should read 50%.
            level.m_accumulator = level.GetNextLevelRequirement() / 2f;
            try
            {
                _game.Tick(30);
                // The bar is the "xp" object that has a "level" child. An alpha above zero means
                // it is shown.
                Transform xp = HudRoot.Root.GetComponentsInChildren<Transform>(true).First(t => t.name == "xp" && t.Find("level"));
                Assert.True(xp.GetComponent<CanvasGroup>().alpha > 0f);
                Assert.Equal("Level 7", Text(xp, "level"));
                Assert.Equal("50%", Text(xp, "pct"));
            }
            finally
            {
                // The level and its progress are both put back, and 30 ticks let the bar update.
                level.m_level = 0f;
                level.m_accumulator = 0f;
                _game.Tick(30);
            }
        }
    }
}
