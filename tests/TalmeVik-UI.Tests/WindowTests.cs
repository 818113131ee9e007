// The inventory's own windows: the character tabs and what they open (texts with the lifetime stats,
// skills, achievements, trophies, the unlock journal), the key-hint bar, and the skinned cells with
// their tooltips and numbers; and the game's text prompt in a dialog of the plug-in.
using System;
using System.IO;
using System.Linq;
using LanlaNia;
using LanlaNia.Core;
using LanlaNia.Patches;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using BepInEx.Configuration;
using Xunit;
using static TalmeVikUI.Tests.SettingsWindowTests;

namespace TalmeVikUI.Tests
{
    /// <summary>
    /// Shares the one game instance with the other "game" collection classes, so their tests never
    /// run in parallel with these.
    /// </summary>
    [Collection("game")]
    public class WindowTests
    {
        readonly GameFixture _game;
        public WindowTests(GameFixture game) { _game = game; }

        /// <summary>
        /// The holder of all the plug-in's dialogs under the inventory GUI; the other helpers look
        /// dialogs up under it by name.
        /// </summary>
        static Transform Dialogs => InventoryGui.instance.transform.Find("LanlaNia_Dialogs");
        /// <summary>
        /// GetComponentsInChildren is called without including inactive objects, so only texts that
        /// are currently shown count.
        /// </summary>
        static string[] Texts(Transform t) => t.GetComponentsInChildren<TextMeshProUGUI>().Select(x => x.text).ToArray();
        /// <summary>
        /// activeSelf checks the dialog's own flag, not whether its parents are active.
        /// </summary>
        static bool Shown(string dialog) => Dialogs.Find(dialog).gameObject.activeSelf;

        Player OpenInventory()
        {
            // EnterWorld gives the player. Tab is pressed only when the inventory is hidden,
            // because a second press would close it.
            Player me = _game.EnterWorld();
            if (!InventoryGui.IsVisible()) _game.Press(KeyCode.Tab);
            _game.Tick(2);
            return me;
        }

        // A click elsewhere: the selected field lets go.
        internal static void LeaveField(GameFixture game)
        {
            // The mouse stays down for one frame while the selection is cleared, then is released,
            // so the GUI sees a full click away from the field.
            Input.Press(KeyCode.Mouse0);
            EventSystem.current.SetSelectedGameObject(null);
            game.Tick();
            Input.Release(KeyCode.Mouse0);
            game.Tick();
        }

        /// <summary>
        /// Click comes in through the using static of SettingsWindowTests and must report that the
        /// tab was hit; the 12 frames let the tab's window open.
        /// </summary>
        void CharacterTab(int i) { Assert.True(Click(InventoryGuiPatches.Tabs.Panel.Find("tab" + i))); _game.Tick(12); }

        void CloseInventory()
        {
            // Tab is pressed only while the inventory shows; the 20 frames run either way, so a
            // closing animation can finish.
            if (InventoryGui.IsVisible()) _game.Press(KeyCode.Tab);
            _game.Tick(20);
        }

        [Fact]
        public void CharacterTabsOpenTheirWindowsOverTheHiddenGameOnesAndTogglePvp()
        {
            OpenInventory();
            InventoryGui gui = InventoryGui.instance;
            try
            {
                CharacterTab(1);
                // The game's own skills dialog stays active but has alpha 0, so the plug-in's
                // window is the one seen.
                Assert.True(gui.m_skillsDialog.gameObject.activeSelf);
                Assert.True(Shown("skills"));
                Assert.Equal(0f, gui.m_skillsDialog.GetComponent<CanvasGroup>().alpha);
                CloseInventory();
                Assert.False(Shown("skills"));

                OpenInventory();
                CharacterTab(3);
                Assert.True(Shown("trophies"));
                CloseInventory();
                OpenInventory();
                CharacterTab(0);
                Assert.True(Shown("texts"));
                CloseInventory();

                OpenInventory();
                bool pvp = gui.m_pvp.isOn;
                // The fifth tab opens no window; it flips the game's PvP toggle, and a second
                // click flips it back.
                CharacterTab(4);
                Assert.Equal(!pvp, gui.m_pvp.isOn);
                CharacterTab(4);
                Assert.Equal(pvp, gui.m_pvp.isOn);
            }
            finally { CloseInventory(); }
            // The fixture gathers logged errors, and none may appear during the whole tab round.
            Assert.Equal("", _game.Errors.ToString());
        }

        [Fact]
        public void SkillsWindowListsEverySkillAndFollowsItsLevel()
        {
            Player me = OpenInventory();
            // The first skill in the list is the one changed; the finally puts its level back to
            // 0.
            Skills.Skill swords = me.GetSkills().GetSkillList()[0];
            try
            {
                CharacterTab(1);
                Transform list = Dialogs.Find("skills/panel/list/content");
                // One active row per skill in the game's list.
                Assert.Equal(me.GetSkills().GetSkillList().Count, list.Cast<Transform>().Count(r => r.gameObject.activeSelf));
                swords.m_level = 23f;
                _game.Tick(10);
                // The row is found by its localized name, built from "$skill_" and the skill type
                // in lower case.
                Transform row = list.Cast<Transform>().First(r => Texts(r).Contains(Localization.instance.Localize("$skill_" + swords.m_info.m_skill.ToString().ToLower())));
                Assert.Contains("23", Texts(row));
                Assert.Contains(Texts(Dialogs.Find("skills/panel")), t => t.Contains("23"));
            }
            finally { swords.m_level = 0f; CloseInventory(); }
        }

        [Fact]
        public void TrophiesWindowShowsAPickedUpTrophyByItsName()
        {
            Player me = OpenInventory();
            try
            {
                CharacterTab(3);
                Transform grid = Dialogs.Find("trophies/panel/grid/content");
                // The empty-grid check runs only when the trophy has not been picked up already,
                // so the test holds whether or not an earlier test gave the deer trophy.
                if (!me.GetTrophies().Contains("TrophyDeer"))
                {
                    Assert.DoesNotContain(grid.Cast<Transform>(), c => c.gameObject.activeSelf);
                    me.GetInventory().AddItem("TrophyDeer", 1, 1, 0, 0L, "");
                    _game.Tick(2);
                }
                // The card drops the " trophy" word of the item's name; its lore is the name's _lore text.
                Transform card = grid.Cast<Transform>().Single(c => c.gameObject.activeSelf);
                Assert.Equal("Deer", card.Find("n").GetComponent<TextMeshProUGUI>().text);
            }
            finally
            {
                // Takes out up to 99, so no deer trophy stays in the bag whatever was added.
                me.GetInventory().RemoveItem("$item_trophy_deer", 99);
                CloseInventory();
            }
        }

        // A row of the game's achievements panel as the panel fills it: icon, name, description, button.
        static GameObject AchievementRow(Transform parent, string name, Action click)
        {
            // The children are named "icon", "name" and "description", and the button sits on the
            // row itself. The click action is passed in so the test chooses what the row does when
            // clicked.
            var row = new GameObject("achievement", typeof(RectTransform));
            row.transform.SetParent(parent, false);
            new GameObject("icon", typeof(RectTransform), typeof(Image)).transform.SetParent(row.transform, false);
            foreach (var (child, text) in new[] { ("name", name), ("description", name + " done") })
            {
                var t = new GameObject(child, typeof(RectTransform)).AddComponent<TextMeshProUGUI>();
                t.transform.SetParent(row.transform, false);
                t.text = text;
            }
            row.AddComponent<Button>().onClick.AddListener(() => click());
            return row;
        }

        [Fact]
        public void AchievementsWindowCardsFollowTheGamesListAndOpenItsDetails()
        {
            OpenInventory();
            AchievementsPanel panel = InventoryGui.instance.m_achievementsPanel;
            GameObject row = AchievementRow(panel.transform, "First steps", () => panel.m_achievementDetails.SetActive(true));
            // The row is registered in the panel's own list, the list the plug-in's cards follow,
            // and removed again in the finally.
            panel.m_achievementsList.Add(row);
            try
            {
                CharacterTab(2);
                Assert.True(Shown("achievements"));
                Transform card = Dialogs.Find("achievements/panel/grid/content/a0");
                Assert.Equal(new[] { "First steps", "First steps done" }, Texts(card));
                // The card clicks the game's row: its details open, the cards step aside, the details stay seen.
                Assert.True(Click(card));
                _game.Tick(20);
                Assert.True(panel.m_achievementDetails.activeSelf);
                Assert.False(Shown("achievements"));
                CanvasGroup g = panel.m_achievementDetails.GetComponent<CanvasGroup>();
                // The details may have no CanvasGroup at all; if one is present, it must be fully
                // opaque.
                Assert.True(g == null || g.alpha == 1f);
            }
            finally
            {
                panel.m_achievementsList.Remove(row);
                panel.m_achievementDetails.SetActive(false);
                UnityEngine.Object.Destroy(row);
                CloseInventory();
            }
        }

        [Fact]
        public void UnlockJournalRecordsWhatIsLearnedAndEscapeClosesItFirst()
        {
            Player me = OpenInventory();
            try
            {
                Transform badge = InventoryGuiPatches.Tabs.Panel.Find("tab5/badge");
                // The journal's unseen count before the new item; picking up honey must raise it
                // by exactly one.
                int before = LanlaNia.Inv.Unlocks.Unseen;
                me.GetInventory().AddItem("Honey", 1, 1, 0, 0L, "");
                _game.Tick(2);
                Assert.Equal(before + 1, LanlaNia.Inv.Unlocks.Unseen);
                // The badge on the sixth tab shows that count.
                Assert.Equal((before + 1).ToString(), badge.Find("t").GetComponent<TextMeshProUGUI>().text);

                CharacterTab(5);
                Assert.True(InventoryGuiPatches.Unlocks.Shown);
                // Its search finds the new line inside its folded group.
                Dialogs.Find("unlocks/panel/search").GetComponentInChildren<TMP_InputField>().OnSelect(null);
                Input.Type("hon");
                _game.Tick(20);
                Assert.Contains("Honey", Texts(Dialogs.Find("unlocks")));
                // The field lets go of focus before Escape, so Escape closes the journal while the
                // inventory stays open.
                LeaveField(_game);
                _game.Press(KeyCode.Escape);
                _game.Tick(20);
                Assert.False(InventoryGuiPatches.Unlocks.Shown);
                Assert.True(InventoryGui.IsVisible());
                // Opening the journal marks the entries as seen, so the badge hides.
                Assert.False(badge.gameObject.activeSelf);

                // Saving the profile writes the journal beside the config.
                Game.instance.SavePlayerProfile(false);
                // The journal file is named after the profile's file, in an unlocks folder under
                // the plug-in's config folder.
                string file = Path.Combine(_game.Root, "config", "TalmeVik-UI", "unlocks", Game.instance.GetPlayerProfile().GetFilename() + ".dat");
                // The first four bytes, read as an int, must equal a fixed header value.
                Assert.Equal(0x48554E53, BitConverter.ToInt32(File.ReadAllBytes(file), 0));
            }
            finally
            {
                me.GetInventory().RemoveItem("$item_honey", 99);
                CloseInventory();
            }
        }

        [Fact]
        public void TextsWindowShowsTheLifetimeStatsAndSavesTheirHistory()
        {
            OpenInventory();
            try
            {
                CharacterTab(0);
                Transform texts = Dialogs.Find("texts");
                // The stats group heading, from the plug-in's own localization, shows when the
                // texts window opens.
                Assert.Contains(Loc.T("StatGroupGeneral"), Texts(texts));
                // Another topic from the list: the game selects it and its text replaces the stats.
                string logs = Localization.instance.Localize("$inventory_logs");
                // Clicks the list row that shows the localized logs topic.
                Assert.True(Click(texts.Find("panel/list/content").Cast<Transform>().First(r => Texts(r).Contains(logs))));
                _game.Tick(2);
                Assert.Equal(logs, texts.Find("panel/topic").GetComponent<TextMeshProUGUI>().text);
                // The body mirrors the game's own text area, so the text comes from the game and
                // not from the plug-in.
                Assert.Equal(InventoryGui.instance.m_textsDialog.m_textArea.text, texts.Find("panel/body/content/t").GetComponent<TextMeshProUGUI>().text);
                Assert.DoesNotContain(Loc.T("StatGroupGeneral"), Texts(texts));
                Game.instance.SavePlayerProfile(false);
                // The stats history goes to a stats folder beside the journal's, one file per
                // profile.
                string file = Path.Combine(_game.Root, "config", "TalmeVik-UI", "stats", Game.instance.GetPlayerProfile().GetFilename() + ".dat");
                Assert.Equal(0x53545348, BitConverter.ToInt32(File.ReadAllBytes(file), 0));     // "STSH"
            }
            finally { CloseInventory(); }
        }

        [Fact]
        public void TextPromptOfAPortalShowsInOurDialogWhichConfirmsOrCancels()
        {
            // The cases run in order on one portal, and each starts from the tag the last one
            // left. That is why the cancelled "x" and "y" still expect "home".
            using (Spot spot = new Spot(_game, 4700f))
            {
                TeleportWorld portal = spot.Spawn<TeleportWorld>("portal_wood", 2f, 0f);
                Transform dlg = Dialogs.Find("textinput");
                // OK and Enter give the typed tag to the portal; Cancel and Escape leave it.
                foreach ((string typed, Action close, string tag) in new (string, Action, string)[]
                {
                    ("home", () => Click(dlg.Find("panel/ok")), "home"),
                    ("x", () => spot.Press(KeyCode.Escape), "home"),
                    ("y", () => Click(dlg.Find("panel/close")), "home"),
                    ("away", () => spot.Press(KeyCode.Return), "away"),
                })
                {
                    // Using the portal opens the game's text prompt, which the plug-in shows
                    // inside its own dialog.
                    spot.Player.Interact(portal.gameObject, false, false);
                    spot.Tick(3);
                    Assert.True(Shown("textinput"));
                    Assert.Equal("Tag", dlg.Find("panel/orn/t").GetComponent<TextMeshProUGUI>().text);
                    // The game's prompt panel is still there but has alpha 0, so only the
                    // plug-in's dialog is seen.
                    Assert.Equal(0f, TextInput.instance.m_panel.GetComponent<CanvasGroup>().alpha);
                    Input.Type(typed);
                    spot.Tick();
                    close();
                    spot.Tick(20);
                    Assert.False(Shown("textinput"));
                    Assert.False(TextInput.IsVisible());
                    Assert.False(Menu.IsVisible());     // the prompt's own keys don't reach the game
                    Assert.Equal(tag, portal.GetText());
                }
            }
        }

        [Fact]
        public void HintBarFollowsTheOpenPanelsAndTheKeys()
        {
            Player me = OpenInventory();
            Transform bar = InventoryGuiPatches.Hints.Panel;
            // A chest is placed 1 m ahead of the player for the quick-move case and destroyed in
            // the finally.
            GameObject box = UnityEngine.Object.Instantiate(ZNetScene.instance.GetPrefab("piece_chest_wood"), me.transform.position + Vector3.forward, Quaternion.identity);
            try
            {
                Assert.Contains(Loc.HintSearch, Texts(bar));
                Assert.DoesNotContain(Loc.HintQuickMove, Texts(bar));
                // The bar shows the current binding, so rebinding the search key makes "F6"
                // appear. The default comes back in the finally.
                Plugin.SearchKey.Value = new KeyboardShortcut(KeyCode.F6);
                _game.Tick(2);
                Assert.Contains("F6", Texts(bar));

                // With a chest open the craft hints give way to the quick move.
                CloseInventory();
                // The inventory is closed first, and then opening the chest brings it back with
                // the chest beside it.
                box.GetComponent<Container>().Interact(me, false, false);
                _game.Tick(5);
                Assert.Contains(Loc.HintQuickMove, Texts(bar));
                Assert.DoesNotContain(Loc.HintSearch, Texts(bar));
            }
            finally
            {
                Plugin.SearchKey.Value = (KeyboardShortcut)Plugin.SearchKey.DefaultValue;
                CloseInventory();
                UnityEngine.Object.Destroy(box);
                _game.Tick();
            }
        }

        [Fact]
        public void HoveredCellShowsTheItemsTooltipAndCellsTheirNumbers()
        {
            Player me = OpenInventory();
            try
            {
                // Uses the first wood stack in the bag, which the fixture's character carries.
                ItemDrop.ItemData wood = me.GetInventory().GetAllItems().First(i => i.m_shared.m_name == "$item_wood");
                // The cell whose grid position matches the wood's position.
                InventoryElement cell = InventoryGui.instance.m_playerGrid.GetComponentsInChildren<InventoryElement>()
                    .First(e => e.Position.x == wood.m_gridPos.x && e.Position.y == wood.m_gridPos.y);
                // The game's own tooltip is blanked; ours opens after its short delay and goes on leaving.
                Assert.Equal("", cell.m_tooltip.m_text);
                // The pointer events are sent straight to the cell's input handler, without moving
                // a real mouse.
                var h = cell.GetComponentInChildren<UIInputHandler>();
                h.OnPointerEnter(new PointerEventData(EventSystem.current));
                _game.Tick(10);
                Transform tip = GameObject.Find("LanlaNia_Tooltip").transform.Find("tip");
                Assert.True(tip.gameObject.activeSelf);
                Assert.Equal("Wood", tip.Find("t").GetComponent<TextMeshProUGUI>().text);
                h.OnPointerExit(new PointerEventData(EventSystem.current));
                _game.Tick(2);
                Assert.False(tip.gameObject.activeSelf);

                // The stack count with its maximum beside it while StackMax is on.
                TextMeshProUGUI count = cell.GetComponentsInChildren<TextMeshProUGUI>().First(t => t.name == "c");
                // Inactive children are searched too, because the "cm" maximum text may be hidden.
                Transform max = cell.GetComponentsInChildren<TextMeshProUGUI>(true).First(t => t.name == "cm").transform;
                Assert.Equal(wood.m_stack.ToString(), count.text);
                // The maximum shows as "/" followed by the item's max stack size.
                Assert.Equal("/" + wood.m_shared.m_maxStackSize, max.GetComponent<TextMeshProUGUI>().text);
                Assert.True(max.gameObject.activeSelf);
                Plugin.StackMax.Value = false;
                _game.Tick();
                Assert.False(max.gameObject.activeSelf);
                Plugin.StackMax.Value = true;

                Plugin.CellNumbers.Value = true;
                _game.Tick();
                // The debug text's first line is the cell's "x,y" grid position.
                Assert.Equal(wood.m_gridPos.x + "," + wood.m_gridPos.y, cell.transform.Find("dbgnum").GetComponent<TextMeshProUGUI>().text.Split('\n')[0]);
                Plugin.CellNumbers.Value = false;
                _game.Tick();
                Assert.False(cell.transform.Find("dbgnum").gameObject.activeSelf);
            }
            finally { Plugin.CellNumbers.Value = false; Plugin.StackMax.Value = true; CloseInventory(); }
        }

        [Fact]
        public void AWornSetPiecesTooltipShowsItsSetCard()
        {
            Player me = OpenInventory();
            ItemDrop.ItemData tunic = me.GetInventory().GetItem("$item_chest_leather");
            // The second UseItem, in the finally, takes the tunic off again; 70 frames let the
            // equip finish first.
            me.UseItem(null, tunic, true);
            _game.Tick(70);
            var h = InventoryTests.Cell(InventoryGui.instance.m_playerGrid, tunic.m_gridPos).GetComponent<UIInputHandler>();
            try
            {
                h.OnPointerEnter(new PointerEventData(EventSystem.current));
                _game.Tick(10);
                Transform tip = GameObject.Find("LanlaNia_Tooltip").transform.Find("tip");
                string Row(string part, int i) => tip.Find(part + i).GetComponent<TextMeshProUGUI>().text;
                // The set's row index is taken from the name of the "rl" label whose text is the
                // set title, parsed from the characters after "rl".
                int set = int.Parse(tip.GetComponentsInChildren<TextMeshProUGUI>().First(t => t.name.StartsWith("rl") && t.text == Loc.SetTitle).name.Substring(2));
                Assert.Equal("Leather", Row("rv", set));
                // One worn piece of a set of two gives "(1/2)", in the "rs" text on the same row
                // as the set's value.
                Assert.Equal("(1/2)", Row("rs", set));
                Assert.Equal("Running +15", Row("rl", set + 2));       // under the bonus head
            }
            finally
            {
                h.OnPointerExit(new PointerEventData(EventSystem.current));
                me.UseItem(null, tunic, true);
                _game.Tick(70);
                CloseInventory();
            }
        }
    }
}
