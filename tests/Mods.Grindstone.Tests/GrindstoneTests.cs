// Grindstone Skills: with its window setting on, the plug-in's skills window draws its book's page
// of the chosen skill and its sort; off, the game's window that the mod draws on is left alone.
using System.Linq;
using GrindstoneSkills;
using LanlaNia.Patches;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using Xunit;

namespace TalmeVikUI.Tests
{
    [Collection("game")]
    public class GrindstoneTests
    {
        readonly GameFixture _game;
        readonly Player _player;
        public GrindstoneTests(GameFixture game) { _game = game; _player = game.EnterWorld(); }

        static Transform Dialogs => InventoryGui.instance.transform.Find("LanlaNia_Dialogs");
        static Transform Panel => Dialogs.Find("skills/panel");
        static string Page => string.Join("\n", Panel.Find("gspage").GetComponentsInChildren<TMP_Text>().Select(t => t.text));

        static void Click(Transform t)
        {
            Assert.True(t.gameObject.activeInHierarchy, t.name + " is not shown");
            t.GetComponent<UIInputHandler>().OnPointerClick(new PointerEventData(EventSystem.current) { button = PointerEventData.InputButton.Left });
        }

        // The list's shown rows, top down, by their names.
        static string[] Rows() => Panel.Find("list/content").Cast<Transform>().Where(r => r.gameObject.activeSelf)
            .OrderBy(r => -((RectTransform)r).anchoredPosition.y).Select(r => r.Find("n").GetComponent<TMP_Text>().text).ToArray();

        void OpenSkills()
        {
            if (!InventoryGui.IsVisible()) _game.Press(KeyCode.Tab);
            _game.Tick(2);
            Click(InventoryGuiPatches.Tabs.Panel.Find("tab1"));
            _game.Tick(12);
        }

        void Close()
        {
            if (InventoryGui.IsVisible()) _game.Press(KeyCode.Tab);
            _game.Tick(20);
        }

        Skills.Skill Skill(Skills.SkillType t) => _player.GetSkills().GetSkillList().Single(s => s.m_info.m_skill == t);

        [Fact]
        public void SkillsWindowDrawsItsPageOfTheChosenSkillAndItsSort()
        {
            Skills.Skill blocking = Skill(Skills.SkillType.Blocking);
            blocking.m_level = 32f;
            try
            {
                OpenSkills();
                Assert.True(Panel.Find("gspage").gameObject.activeInHierarchy);
                // The first skill's page: its level, what it is, its headings and lines, its perks at its level.
                Assert.Contains("Level 0", Page);
                Assert.Contains("The craft of the axe", Page);
                Assert.Contains("RAISED BY", Page);
                Assert.Contains("Hitting trees and foes with an axe", Page);
                Assert.Contains("PERKS", Page);
                Assert.Contains("Lumberjack", Page);
                Assert.Contains("at level 25", Page);

                // A click on a row opens its page.
                Transform row = Panel.Find("list/content").Cast<Transform>().First(r => r.Find("n").GetComponent<TMP_Text>().text == "Blocking");
                Click(row);
                _game.Tick(10);
                Assert.Contains("Holding the line behind a shield.", Page);
                Assert.Contains("Bulwark", Page);
                Assert.Contains("unlocked", Page);

                // Its sort, chosen in the window, is its own setting and orders the list.
                Assert.Equal(new[] { "Axes", "Blocking", "Crafting" }, Rows());
                Click(Panel.Find("gssort/b2"));
                _game.Tick(10);
                Assert.Equal(SkillSort.Level, SkillOrder.Current);
                Assert.Equal("Blocking", Rows()[0]);
            }
            finally
            {
                SkillOrder.Choose(SkillSort.Default);
                blocking.m_level = 0f;
                Close();
            }
        }

        [Fact]
        public void WindowSettingOffLeavesTheGamesSkillsWindowToIt()
        {
            LanlaNia.Plugin.GrindstoneSkillsWindow.Value = false;
            try
            {
                OpenSkills();
                Assert.True(InventoryGui.instance.m_skillsDialog.gameObject.activeSelf);
                Assert.Equal(1f, InventoryGui.instance.m_skillsDialog.GetComponent<CanvasGroup>().alpha);
                Assert.False(Dialogs.Find("skills").gameObject.activeSelf);
            }
            finally
            {
                LanlaNia.Plugin.GrindstoneSkillsWindow.Value = true;
                Close();
            }
        }
    }
}
