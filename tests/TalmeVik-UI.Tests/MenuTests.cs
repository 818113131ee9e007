// The main menu, character and start screens, their dialogs, the pause menu, the barber and the
// settings guard, driven through the game's screens as a player would.
//
// Order: the main menu tests need the start scene, the others a world. Each main menu test starts
// on a fresh main menu (Menu()): a world that is up is left as the game leaves it (Game.Logout,
// which loads the start scene again), and a main menu that is up is made anew as the start scene
// loads; when the test ends, a world that was up before is entered again (the fixture's EnterWorld:
// the character comes back from its saved profile). World tests enter the world through the
// fixture. So tests of any class may run before or after these in any order.
using System;
using System.Linq;
using BepInEx;
using BepInEx.Bootstrap;
using LanlaNia;
using LanlaNia.Core;
using LanlaNia.Theme;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using Xunit;
using Object = UnityEngine.Object;

namespace TalmeVikUI.Tests
{
    // What a player does on the screens: clicks an object, types into a field; and finding objects.
    public static class Screens
    {
        public static Transform Deep(Transform root, string path)
        {
            Transform t = root;
            foreach (string name in path.Split('/'))
                t = t ? t.GetComponentsInChildren<Transform>(true).FirstOrDefault(c => c.name == name && c != t) : null;
            return t;
        }

        public static void Click(Transform t, PointerEventData.InputButton button = PointerEventData.InputButton.Left) =>
            ExecuteEvents.Execute<IPointerClickHandler>(t.gameObject, new PointerEventData(EventSystem.current) { button = button },
                (h, d) => h.OnPointerClick((PointerEventData)d));

        public static void Type(Transform field, string text) => field.GetComponent<TMP_InputField>().text = text;

        public static string Text(Transform t) => t.GetComponentInChildren<TMP_Text>(true).text;

        public static float Alpha(GameObject go) => go.GetComponent<CanvasGroup>().alpha;
    }

    [Collection("game")]
    public class MenuTests : IDisposable
    {
        readonly GameFixture _game;
        readonly bool _world;
        readonly int _log, _errors;

        public MenuTests(GameFixture game)
        {
            _game = game;
            _world = Player.m_localPlayer;
            _log = game.LogMark;
            _errors = game.Errors.ToString().Length;
        }

        // Every screen ran without a fault the plug-in logs or the engine reports.
        public void Dispose()
        {
            if (_world && !Player.m_localPlayer) _game.EnterWorld();
            Assert.DoesNotContain(_game.LogSince(_log), l => l.StartsWith("Error"));
            Assert.Equal("", _game.Errors.ToString().Substring(_errors));
        }

        FejdStartup Menu()
        {
            if (Game.instance) Game.instance.Logout();
            else
            {
                Object.Destroy(FejdStartup.instance.transform.root.gameObject);
                _game.Tick();
                FejdStartup.CreateMainMenu();
            }
            _game.Tick(2);
            FejdStartup f = FejdStartup.instance;
            if (f.m_eulaWindow.m_window.activeSelf) f.m_eulaWindow.m_window.GetComponentInChildren<Button>().onClick.Invoke();
            _game.Tick(20);
            return f;
        }

        static string[] Rows(Transform stack) => Enumerable.Range(0, 24).Select(i => stack.Find("r" + i))
            .Where(r => r && r.gameObject.activeSelf).Select(r => Screens.Text(r.Find("t"))).ToArray();

        // Another mod's plug-in, whose button on the main menu is credited to it.
        [BepInPlugin("test.menu.mod", "Rune Mod", "1.0")]
        public class RuneMod : BaseUnityPlugin { }

        [Fact]
        public void MainMenuColumnMirrorsTheGameButtonsCreditsModButtonsAndStartsTheGame()
        {
            FejdStartup f = Menu();
            Transform view = Screens.Deep(f.transform.parent, "LanlaNia_MainMenu");
            Assert.Equal(1f, Screens.Alpha(view.gameObject));
            Assert.Equal(0f, Screens.Alpha(f.m_menuList));
            string[] rows = Rows(view.Find("stack"));
            Assert.Equal(new[] { "Start game", "Settings", Loc.MenuLook, "Discord", "Credits" }, rows);

            // A button another mod adds is mirrored with the mod's name under it, and dropped
            // when mod extras are off.
            Chainloader.Register(typeof(RuneMod));
            GameObject holder = new GameObject("RuneModHost");
            RuneMod mod = holder.AddComponent<RuneMod>();
            Button runes = Object.Instantiate(f.m_menuList.transform.Find("Credits").GetComponent<Button>(), f.m_menuList.transform);
            runes.name = "Runes";
            Screens.Deep(runes.transform, "Text").GetComponent<TMP_Text>().text = "Runes";
            bool clicked = false;
            runes.onClick.AddListener(() => clicked = true);
            try
            {
                _game.Tick(40);
                Transform row = Enumerable.Range(0, 24).Select(i => view.Find("stack/r" + i)).First(r => Screens.Text(r.Find("t")) == "Runes");
                Assert.Equal("Rune Mod", row.Find("tag").GetComponent<TMP_Text>().text);
                Screens.Click(row);
                Assert.True(clicked);
                Plugin.MenuModExtras.Value = false;
                _game.Tick(40);
                Assert.DoesNotContain("Runes", Rows(view.Find("stack")));
            }
            finally
            {
                Plugin.MenuModExtras.Value = true;
                Chainloader.PluginInfos.Remove("test.menu.mod");
                Object.Destroy(holder);
                Object.Destroy(runes.gameObject);
            }

            Screens.Click(view.Find("stack/r0"));
            _game.Tick(2);
            Assert.True(f.m_characterSelectScreen.activeSelf);
            Assert.Equal(0f, Screens.Alpha(view.gameObject));
        }

        [Fact]
        public void MenuLookDialogPicksTheLayoutAndTurnsTheMenuOff()
        {
            FejdStartup f = Menu();
            Transform view = Screens.Deep(f.transform.parent, "LanlaNia_MainMenu");
            Transform look = f.transform.Find("LanlaNia_MenuLook");
            Transform lookRow = Enumerable.Range(0, 24).Select(i => view.Find("stack/r" + i)).First(r => Screens.Text(r.Find("t")) == Loc.MenuLook);
            try
            {
                Screens.Click(lookRow);
                _game.Tick(20);
                Assert.True(look.gameObject.activeSelf);
                Assert.Equal(0f, Screens.Alpha(view.gameObject));

                Screens.Click(Screens.Deep(look, "seg/b1"));
                _game.Tick(5);
                Assert.Equal(Plugin.MenuSide.Left, Plugin.MainMenuLayout.Value);
                Assert.True(view.Find("wash").gameObject.activeSelf);

                // The third choice gives the game's own column back.
                Screens.Click(Screens.Deep(look, "seg/b2"));
                _game.Tick(5);
                Assert.False(Prefs.MainMenu.On.Value);
                Assert.Equal(1f, Screens.Alpha(f.m_menuList));
            }
            finally
            {
                Prefs.MainMenu.On.Value = true;
                Plugin.MainMenuLayout.Value = Plugin.MenuSide.Center;
            }
            _game.Press(KeyCode.Escape);
            _game.Tick(30);
            Assert.False(look.gameObject.activeSelf);
            Assert.Equal(1f, Screens.Alpha(view.gameObject));
        }

        static Transform Row(Transform stack, string label) => Enumerable.Range(0, 24).Select(i => stack.Find("r" + i))
            .FirstOrDefault(r => r && r.gameObject.activeSelf && Screens.Text(r.Find("t")) == label);

        // Makes a character through the game's own new-character panel.
        void NewCharacter(FejdStartup f, string name)
        {
            f.m_csNewCharacterName.text = name;
            _game.Tick();
            f.m_csNewCharacterDone.onClick.Invoke();
            _game.Tick(20);
        }

        [Fact]
        public void CharacterSelectShowsTheNameAndBrowsesWithTheGameArrows()
        {
            FejdStartup f = Menu();
            Screens.Click(Screens.Deep(f.transform, "LanlaNia_MainMenu/stack/r0"));
            _game.Tick();
            NewCharacter(f, "Astrid");
            Transform view = Screens.Deep(f.m_selectCharacterPanel.transform, "LanlaNia_CharSelect");
            Transform stack = view.Find("stack");
            Screens.Click(Row(stack, "New"));
            _game.Tick();
            NewCharacter(f, "Bjorn");

            Assert.Equal(1f, Screens.Alpha(view.gameObject), 2);
            Assert.Equal(0f, Screens.Alpha(f.m_csStartButton.gameObject));
            Assert.Equal("Bjorn", Screens.Text(stack.Find("name")));
            Assert.Equal(new[] { "Start", "Back", "New" }.OrderBy(x => x), Rows(stack).OrderBy(x => x));
            // The right arrow is dimmed at the last character, as the game's is, and does nothing.
            Screens.Click(stack.Find("right"));
            Screens.Click(stack.Find("left"));
            _game.Tick(20);
            Assert.Equal("Astrid", Screens.Text(stack.Find("name")));
            Screens.Click(stack.Find("left"));
            _game.Tick(20);
            Assert.Equal("Astrid", Screens.Text(stack.Find("name")));

            Screens.Click(Row(stack, "Start"));
            _game.Tick();
            Assert.True(f.m_startGamePanel.activeSelf);
            Assert.Equal(0f, Screens.Alpha(view.gameObject));
        }

        [Fact]
        public void NewCharacterPageSetsTheLookAndNameThroughTheGamePanel()
        {
            FejdStartup f = Menu();
            Screens.Click(Screens.Deep(f.transform, "LanlaNia_MainMenu/stack/r0"));
            _game.Tick(20);
            Transform page = Screens.Deep(f.m_newCharacterPanel.transform, "LanlaNia_NewChar");
            Assert.True(Screens.Alpha(page.gameObject) > 0.9f);
            Assert.Equal(0f, Screens.Alpha(f.m_csNewCharacterDone.gameObject));

            // The hair and beard tiles list the looks of the menu's item database.
            Player preview = f.GetPreviewPlayer();
            Screens.Click(Screens.Deep(page, "grid/content/t1"));
            Assert.Equal("Hair2", preview.GetHair());
            Screens.Click(Screens.Deep(page, "beard"));
            _game.Tick(2);
            Screens.Click(Screens.Deep(page, "grid/content/t1"));
            Assert.Equal("Beard2", preview.GetBeard());

            Screens.Click(Screens.Deep(page, "gender/female"));
            _game.Tick();
            Assert.Equal(1, f.GetPreviewPlayer().GetPlayerModel());
            Screens.Deep(page, "card/tone").GetComponent<Slider>().value = 0.25f;
            _game.Tick();
            PlayerCustomizaton pc = f.m_newCharacterPanel.GetComponentInChildren<PlayerCustomizaton>();
            Assert.Equal(Mathf.Lerp(pc.m_hairTone.minValue, pc.m_hairTone.maxValue, 0.25f), pc.m_hairTone.value, 3);

            // A name the game refuses leaves Done dead; a good one makes the character.
            Transform name = Screens.Deep(page, "foot/name");
            Screens.Type(name, "Al");
            _game.Tick();
            Screens.Click(Screens.Deep(page, "foot/done"));
            _game.Tick();
            Assert.True(f.m_newCharacterPanel.activeSelf);
            Screens.Type(name, "Sigrid");
            _game.Tick();
            Assert.Equal("Sigrid", f.m_csNewCharacterName.text);
            Screens.Click(Screens.Deep(page, "foot/done"));
            _game.Tick(20);
            Assert.False(f.m_newCharacterPanel.activeSelf);
            Assert.Equal("Sigrid", f.m_csName.text);
        }

        // From a fresh main menu to the start panel with one character.
        FejdStartup StartPanel()
        {
            FejdStartup f = Menu();
            Screens.Click(Screens.Deep(f.transform, "LanlaNia_MainMenu/stack/r0"));
            _game.Tick();
            NewCharacter(f, "Astrid");
            f.m_csStartButton.onClick.Invoke();
            _game.Tick(20);
            return f;
        }

        void NewWorld(FejdStartup f, string name)
        {
            Screens.Deep(f.m_worldListPanel.transform, "New world").GetComponent<Button>().onClick.Invoke();
            f.m_newWorldName.text = name;
            _game.Tick();
            f.m_newWorldDone.onClick.Invoke();
            _game.Tick(20);
        }

        static ServerListGui Servers(FejdStartup f) => f.m_serverListPanel.GetComponentInChildren<ServerListGui>(true);

        [Fact]
        public void StartGameViewListsWorldsAndServersAndPressesTheGameControls()
        {
            FejdStartup f = StartPanel();
            NewWorld(f, "Midgard");
            NewWorld(f, "Asgard");
            Transform view = Screens.Deep(f.m_startGamePanel.transform, "LanlaNia_StartGame");
            Transform list = Screens.Deep(view, "world/list/content");
            Assert.Equal(new[] { "Midgard", "Asgard" }, Enumerable.Range(0, 2).Select(i => Screens.Text(list.Find("w" + i + "/n"))));
            Assert.Equal(0f, Screens.Alpha(f.m_worldListPanel));

            // A row selects the game's world, the switches set the game's toggles.
            Screens.Click(list.Find("w0"));
            _game.Tick(20);
            Assert.True(f.m_worldStart.interactable);
            Assert.True(list.Find("w0/bar").GetComponent<Image>().enabled);
            Screens.Click(Screens.Deep(view, "world/t0"));
            Assert.True(f.m_openServerToggle.isOn);
            Screens.Click(Screens.Deep(view, "world/t0"));
            Assert.False(f.m_openServerToggle.isOn);

            // Removing a world asks in the mod's own window; yes removes it in the game.
            Screens.Click(Screens.Deep(view, "world/a1"));
            _game.Tick(3);
            Assert.True(f.m_removeWorldDialog.activeSelf);
            Assert.Equal(0f, Screens.Alpha(f.m_removeWorldDialog));
            Transform ask = GameObject.Find("LanlaNia_Popups").transform;
            Screens.Click(Screens.Deep(ask, "ask/ok"));
            _game.Tick(20);
            Assert.False(f.m_removeWorldDialog.activeSelf);
            Assert.Equal(new[] { "Asgard" }, Enumerable.Range(0, 2).Where(i => list.Find("w" + i).gameObject.activeSelf)
                .Select(i => Screens.Text(list.Find("w" + i + "/n"))));

            // The join page: the game's servers as rows, sorted by a column head, filtered from the
            // box, chosen by a click.
            Screens.Click(Screens.Deep(view, "tabJoin"));
            _game.Tick();
            Assert.True(f.m_serverListPanel.activeSelf);
            ServerListGui sg = Servers(f);
            foreach (string address in new[] { "beta.example:2456", "alpha.example:2456", "gamma.example:2456" })
            {
                sg.m_addServerButton.onClick.Invoke();
                sg.m_addServerTextInput.text = address;
                _game.Tick();
                sg.m_addServerConfirmButton.onClick.Invoke();
                _game.Tick();
            }
            _game.Tick(20);
            Transform rows = Screens.Deep(view, "join/jlist/content");
            string[] Names() => Enumerable.Range(0, 8).Select(i => rows.Find("s" + i)).Where(r => r.gameObject.activeSelf)
                .Select(r => Screens.Text(r.Find("n"))).ToArray();
            Assert.Equal(new[] { "beta.example:2456", "alpha.example:2456", "gamma.example:2456" }, Names());
            Screens.Click(Screens.Deep(view, "join/head0"));
            _game.Tick(2);
            Assert.Equal(new[] { "alpha.example:2456", "beta.example:2456", "gamma.example:2456" }, Names());
            Screens.Type(Screens.Deep(view, "join/filter"), "gam");
            _game.Tick(20);
            Assert.Equal("gam", sg.m_filterInputField.text);
            Assert.Equal(new[] { "gamma.example:2456" }, Names());
            Screens.Click(rows.Find("s0"));
            _game.Tick(2);
            Assert.Equal("gamma.example:2456", f.GetServerToJoin().ToString());
            Assert.True(sg.m_joinGameButton.interactable);
        }

        [Fact]
        public void WorldSetupDialogsForwardToTheGamePanels()
        {
            FejdStartup f = StartPanel();
            Transform view = Screens.Deep(f.m_startGamePanel.transform, "LanlaNia_StartGame");
            Transform dialogs = f.transform.Find("LanlaNia_MenuDialogs");

            // New world: the name goes to the game's field, the die rolls the game's seed, Done
            // waits for a name the game takes.
            Screens.Click(Screens.Deep(view, "world/a0"));
            _game.Tick(20);
            Transform nw = dialogs.Find("newWorld");
            Assert.True(nw.gameObject.activeSelf);
            Assert.Equal(0.12f, Screens.Alpha(view.gameObject), 2);
            string seed = f.m_newWorldSeed.text;
            Screens.Click(Screens.Deep(nw, "dice"));
            Assert.NotEqual(seed, f.m_newWorldSeed.text);
            Assert.Equal(f.m_newWorldSeed.text, Screens.Deep(nw, "seed").GetComponent<TMP_InputField>().text);
            Screens.Type(Screens.Deep(nw, "name"), "Vana");
            _game.Tick();
            Screens.Click(Screens.Deep(nw, "done"));
            _game.Tick();
            Assert.True(f.m_createWorldPanel.activeSelf);
            Assert.Equal("$menu_needname", Screens.Deep(nw, "tip").GetComponent<TMP_Text>().text);
            Screens.Type(Screens.Deep(nw, "name"), "Vanaheim");
            _game.Tick();
            Screens.Click(Screens.Deep(nw, "done"));
            _game.Tick(20);
            Assert.False(f.m_createWorldPanel.activeSelf);
            Assert.Equal("Vanaheim", Screens.Text(Screens.Deep(view, "world/list/content/w0/n")));

            // Server options: a preset cell presses the game's preset, Done closes the game's panel.
            Screens.Click(Screens.Deep(view, "world/a3"));
            _game.Tick(20);
            Transform mods = dialogs.Find("modifiers");
            Assert.True(mods.gameObject.activeSelf);
            Screens.Click(Screens.Deep(mods, "p_Hard"));
            Assert.Equal(WorldPresets.Hard, HarmonyLib.Traverse.Create(f.m_serverOptions).Field("m_preset").GetValue<WorldPresets>());
            Screens.Click(Screens.Deep(mods, "done"));
            _game.Tick(20);
            Assert.False(f.m_serverOptions.gameObject.activeSelf);
            Assert.False(mods.gameObject.activeSelf);

            // Manage saves opens over the game's menu and closes it with its own close button.
            Screens.Click(Screens.Deep(view, "world/a2"));
            _game.Tick(20);
            Transform saves = dialogs.Find("saves");
            Assert.True(saves.gameObject.activeSelf);
            Screens.Click(Screens.Deep(saves, "close"));
            _game.Tick(20);
            Assert.False(f.m_manageSavesMenu.gameObject.activeSelf);

            // Add server: the address goes to the game's field and Add confirms it there.
            Screens.Click(Screens.Deep(view, "tabJoin"));
            _game.Tick(20);
            Screens.Click(Screens.Deep(view, "join/add"));
            _game.Tick(20);
            Transform add = dialogs.Find("addServer");
            Assert.True(add.gameObject.activeSelf);
            Screens.Type(Screens.Deep(add, "addr"), "home.example:2456");
            _game.Tick(3);
            Screens.Click(Screens.Deep(add, "add"));
            _game.Tick(20);
            Assert.False(Servers(f).m_addServerPanel.activeSelf);
            Assert.Equal("home.example:2456", Screens.Text(Screens.Deep(view, "join/jlist/content/s0/n")));
        }

        [Fact]
        public void PauseMenuColumnActsThroughTheGameMenuAndLogsOut()
        {
            Player player = _game.EnterWorld();
            _game.Press(KeyCode.Escape);
            _game.Tick(30);
            global::Menu menu = global::Menu.instance;
            Assert.True(menu.m_root.gameObject.activeSelf);
            Transform view = menu.transform.Find("LanlaNia_Menu/pause");
            Assert.True(view.gameObject.activeSelf);
            Assert.Equal(Vector3.zero, menu.m_menuDialog.localScale);
            Transform col = view.Find("col");
            Assert.Equal(Loc.MenuContinue, Screens.Text(col.Find("continue")));

            // Save goes through the game's manual save, whose time shows under the column.
            Screens.Click(col.Find("save"));
            _game.Tick(5);
            Assert.True(menu.lastSaveText.gameObject.activeSelf);
            Assert.Equal(menu.lastSaveText.text, col.Find("saved").GetComponent<TMP_Text>().text);

            // The players page lists the session's players from the game's list.
            Screens.Click(col.Find("players"));
            _game.Tick(30);
            Transform players = view.Find("players");
            Assert.True(Screens.Alpha(players.gameObject) > 0.9f);
            Assert.Contains(players.GetComponentsInChildren<TMP_Text>(), t => t.text == player.GetPlayerName());
            Screens.Click(players.Find("back"));
            _game.Tick(30);
            Assert.False(HarmonyLib.Traverse.Create(menu).Field("m_currentPlayersInstance").GetValue<GameObject>());
            Assert.True(menu.m_root.gameObject.activeSelf);

            // A mod's question or notice answered with Esc takes that Esc for itself, before and
            // after the world is left and entered again.
            Screens.Click(col.Find("continue"));
            _game.Tick(20);
            AnswerWithEscape();
            _game.Press(KeyCode.Escape);
            _game.Tick(30);

            // Log out asks first; no goes back, yes leaves the world for the main menu.
            Screens.Click(col.Find("logout"));
            _game.Tick(20);
            Transform ask = view.Find("ask");
            Assert.True(ask.gameObject.activeSelf);
            Assert.True(menu.m_logoutDialog.gameObject.activeSelf);
            Screens.Click(ask.Find("no"));
            _game.Tick(20);
            Assert.False(menu.m_logoutDialog.gameObject.activeSelf);
            Screens.Click(col.Find("logout"));
            _game.Tick(20);
            Screens.Click(ask.Find("yes"));
            _game.Tick(5);
            Assert.False(Player.m_localPlayer);
            Assert.True(FejdStartup.instance);

            // Entering again brings the same character back as it was saved.
            Player again = _game.EnterWorld();
            Assert.Equal(player.GetPlayerName(), again.GetPlayerName());
            Assert.Equal(player.GetInventory().NrOfItems(), again.GetInventory().NrOfItems());
            AnswerWithEscape();

            // The inventory grid, rebuilt for the loaded character while closed, still answers the pointer.
            _game.Press(KeyCode.Tab);
            _game.Tick(2);
            InventoryElement cell = InventoryGui.instance.m_playerGrid.GetComponentsInChildren<InventoryElement>().First(e => e.Position.x == 0 && e.Position.y == 0);
            cell.GetComponent<UIInputHandler>().OnPointerEnter(new PointerEventData(EventSystem.current));
            Assert.Same(cell, LanlaNia.Inv.GridSkin.HoverCell?.El);
            cell.GetComponent<UIInputHandler>().OnPointerExit(new PointerEventData(EventSystem.current));
            _game.Press(KeyCode.Tab);
            _game.Tick(3);
        }

        void AnswerWithEscape()
        {
            TalmeVik.API.ConfirmDialog ask = TalmeVik.API.Dialogs.Confirm("Leave the raft?", "", null);
            _game.Tick(3);
            Assert.True(ask.IsOpen);
            _game.Press(KeyCode.Escape);
            _game.Tick(3);
            Assert.False(ask.IsOpen);
            Assert.False(global::Menu.IsVisible());
            LanlaNia.Hud.NoticeModal.Show("Rules of the road", "Be kind.");
            _game.Tick(120);
            Assert.True(LanlaNia.Hud.NoticeModal.Open);
            _game.Press(KeyCode.Escape);
            _game.Tick(3);
            Assert.False(LanlaNia.Hud.NoticeModal.Open);
            Assert.False(global::Menu.IsVisible());
        }

        // Opens the settings from the pause menu's column, as the player does.
        Valheim.SettingsGui.Settings PauseSettings()
        {
            _game.EnterWorld();
            if (!global::Menu.IsVisible()) _game.Press(KeyCode.Escape);
            _game.Tick(30);
            Screens.Click(global::Menu.instance.transform.Find("LanlaNia_Menu/pause/col/settings"));
            _game.Tick(3);
            return global::Menu.instance.GetComponentInChildren<Valheim.SettingsGui.Settings>();
        }

        // Drags the GUI scale slider with the mouse held, then lets go.
        void DragScale(Valheim.SettingsGui.Settings s, float percent)
        {
            s.GetComponentsInChildren<Button>(true).First(b => b.name == "Accessibility").onClick.Invoke();
            _game.Tick();
            Slider slider = Screens.Deep(s.transform, "GuiScale").GetComponent<Slider>();
            Input.Press(KeyCode.Mouse0);
            _game.Tick();
            slider.value = percent;
            _game.Tick();
            Assert.Equal(1f, GuiScaler.m_largeGuiScale);
            Input.Release(KeyCode.Mouse0);
            _game.Tick(2);
        }

        [Fact]
        public void SettingsAreSkinnedAndLeavingWithChangesAsksToSaveOrDiscard()
        {
            Valheim.SettingsGui.Settings s = PauseSettings();
            Assert.NotNull(s.GetComponent<LanlaNia.Hud.SettingsSkin>());
            Assert.True(s.gameObject.activeInHierarchy);
            try
            {
                // The scale waits for the mouse to be let go, then applies.
                DragScale(s, 120f);
                Assert.Equal(1.2f, GuiScaler.m_largeGuiScale, 3);

                // Back with a change asks; keep editing stays, discard leaves and puts the scale back.
                _game.Press(KeyCode.Escape);
                _game.Tick(30);
                Transform ask = GameObject.Find("LanlaNia_unsaved").transform;
                Assert.True(ask.gameObject.activeSelf);
                Assert.True(s);
                Screens.Click(Screens.Deep(ask, "box/e2"));
                _game.Tick(30);
                Assert.False(ask.gameObject.activeSelf);
                Assert.True(s);
                _game.Press(KeyCode.Escape);
                _game.Tick(30);
                Screens.Click(Screens.Deep(ask, "box/e1"));
                _game.Tick(2);
                Assert.False(s);
                Assert.Equal(1f, GuiScaler.m_largeGuiScale);

                // Save keeps the change through the game's Ok; with nothing changed Back just leaves.
                s = PauseSettings();
                DragScale(s, 110f);
                _game.Press(KeyCode.Escape);
                _game.Tick(30);
                Screens.Click(Screens.Deep(GameObject.Find("LanlaNia_unsaved").transform, "box/e0"));
                _game.Tick(2);
                Assert.False(s);
                Assert.Equal(1.1f, GuiScaler.m_largeGuiScale, 3);
                s = PauseSettings();
                _game.Press(KeyCode.Escape);
                _game.Tick(2);
                Assert.False(s);
            }
            finally
            {
                GuiScaler.SetScale(1f);
                if (global::Menu.instance.m_root.gameObject.activeSelf) global::Menu.instance.OnClose();
                _game.Tick(5);
            }
        }

        [Fact]
        public void MainMenuPanelsAreReskinnedCreditsChangelogEulaAndSettings()
        {
            FejdStartup f = Menu();
            Transform view = Screens.Deep(f.transform, "LanlaNia_MainMenu");

            // The licence window got the mod's panel and buttons when the menu opened it.
            Assert.NotEqual("woodpanel", f.m_eulaWindow.m_window.GetComponent<Image>().sprite.name);
            Assert.Equal(Selectable.Transition.SpriteSwap, f.m_eulaWindow.m_window.GetComponentInChildren<Button>(true).transition);

            // Credits: headings gold and spaced, the rest parchment with its orange turned gold.
            TMP_Text text = f.m_creditsPanel.transform.Find("Text").GetComponent<TMP_Text>();
            text.text = "Made by <color=orange>many</color>";
            Screens.Click(Row(view.Find("stack"), "Credits"));
            _game.Tick(2);
            Assert.True(f.m_creditsPanel.activeSelf);
            TMP_Text title = f.m_creditsPanel.transform.Find("Title").GetComponent<TMP_Text>();
            Assert.Equal(Palette.Gold, title.color);
            Assert.Equal(6f, title.characterSpacing);
            Assert.Equal(Palette.Parchment, text.color);
            Assert.Equal("Made by <color=#D9B76D>many</color>", text.text);
            Assert.Equal(Selectable.Transition.SpriteSwap, f.m_creditsPanel.GetComponentInChildren<Button>().transition);
            _game.Press(KeyCode.Escape);
            _game.Tick(20);
            Assert.False(f.m_creditsPanel.activeSelf);

            // The change log opens from its footer link in the mod's glass panel, with a close row.
            Screens.Click(Screens.Deep(view, "links/l0"));
            _game.Tick(5);
            Assert.True(f.m_changeLog.activeSelf);
            Transform close = f.m_changeLog.transform.Find("LanlaNia_close");
            Assert.NotNull(f.m_changeLog.transform.Find("LanlaNia_panel"));
            Screens.Click(close);
            _game.Tick(20);
            Assert.False(f.m_changeLog.activeSelf);

            // The game's settings from the main menu wear the mod's skin.
            Screens.Click(Row(view.Find("stack"), "Settings"));
            _game.Tick(3);
            Valheim.SettingsGui.Settings settings = f.GetComponentInChildren<Valheim.SettingsGui.Settings>();
            Assert.NotNull(settings.GetComponent<LanlaNia.Hud.SettingsSkin>());
            _game.Press(KeyCode.Escape);
            _game.Tick(20);
            Assert.False(settings);
            Assert.Equal(1f, Screens.Alpha(view.gameObject), 2);
        }

        [Fact]
        public void BarberScreenPicksLooksAndAppliesThroughTheGamePanel()
        {
            Player player = _game.EnterWorld();
            PlayerCustomizaton pc = PlayerCustomizaton.m_barberInstance;
            string hair = player.GetHair();
            Vector3 home = player.transform.position;
            ItemDrop.ItemData axe = player.GetInventory().GetItem("$item_axe_stone");
            player.EquipItem(axe);
            bool crouched = player.IsCrouching();
            // The player walks up to the world's barber station and uses it: the game's panel shows,
            // and the mod's card takes its place.
            player.transform.position = ((Barber)Object.FindObjectsByType(typeof(Barber), FindObjectsSortMode.None).Single()).transform.position + new Vector3(2f, 0f, 0f);
            _game.Tick();
            _game.Press(KeyCode.E);
            _game.Tick(30);
            Transform view = pc.transform.Find("LanlaNia_Barber");
            try
            {
                Assert.True(pc.m_rootPanel.activeSelf);
                Assert.True(Screens.Alpha(view.gameObject) > 0.9f);
                Assert.Equal(0f, Screens.Alpha(pc.m_rootPanel));
                // While it is open, a click doesn't swing the axe and Ctrl doesn't crouch.
                _game.Press(KeyCode.Mouse0);
                _game.Press(KeyCode.LeftControl);
                Assert.False(player.InAttack());
                Assert.Equal(crouched, player.IsCrouching());
                Transform grid = Screens.Deep(view, "grid/content");
                Assert.True(grid.Find("t1").gameObject.activeSelf);
                Screens.Click(grid.Find("t1"));
                Assert.Equal("Hair2", player.GetHair());
                Screens.Deep(view, "card/level").GetComponent<Slider>().value = 0.5f;
                Assert.Equal(Mathf.Lerp(pc.m_hairLevel.minValue, pc.m_hairLevel.maxValue, 0.5f), pc.m_hairLevel.value, 3);

                Screens.Click(Screens.Deep(view, "card/apply"));
                _game.Tick(2);
                Assert.False(pc.m_rootPanel.activeSelf);
                Assert.Equal(0f, Screens.Alpha(view.gameObject));
            }
            finally
            {
                pc.m_rootPanel.SetActive(false);
                player.UnequipItem(axe);
                player.SetHair(hair);
                player.transform.position = home;
            }
        }

        [Fact]
        public void PauseMenuMirrorsTheButtonsOtherModsPutOnIt()
        {
            _game.EnterWorld();
            global::Menu menu = global::Menu.instance;
            Button Extra(string label, bool on)
            {
                Button b = Object.Instantiate(menu.m_saveButton, menu.m_menuDialog);
                b.name = label;
                b.GetComponentInChildren<TMP_Text>(true).text = label;
                b.interactable = on;
                return b;
            }
            Button runes = Extra("Rune log", true), dead = Extra("Broken", false);
            int clicked = 0;
            runes.onClick.AddListener(() => clicked++);
            try
            {
                _game.Press(KeyCode.Escape);
                _game.Tick(30);
                Transform col = menu.transform.Find("LanlaNia_Menu/pause/col");
                Assert.Equal("Rune log", Screens.Text(col.Find("ext0")));
                Assert.False(col.Find("ext1").gameObject.activeSelf);
                Screens.Click(col.Find("ext0"));
                Assert.Equal(1, clicked);
            }
            finally
            {
                Object.Destroy(runes.gameObject);
                Object.Destroy(dead.gameObject);
                if (menu.m_root.gameObject.activeSelf) menu.OnClose();
                _game.Tick(5);
            }
        }
    }
}
