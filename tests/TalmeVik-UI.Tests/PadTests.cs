// The gamepad: the stand-in pad's buttons are the engine's joystick keys (JoystickButton0 A, 1 B,
// 2 X, 3 Y, 4 LB, 5 RB, 10 LT, 11 RT, 12..15 D-pad up/down/left/right, 8/9 stick presses). A pad
// press makes the pad the device in use; every test ends with a key press so the others see the
// keyboard again.
using System;
using System.Linq;
using LanlaNia.Components;
using LanlaNia.Core;
using LanlaNia.Inv;
using TMPro;
using UnityEngine;
using Xunit;

namespace TalmeVikUI.Tests
{
    /// <summary>
    /// Being IDisposable, the class's Dispose runs after each test and does the shared checks and
    /// cleanup.
    /// </summary>
    [Collection("game")]
    public class PadTests : IDisposable
    {
        const KeyCode A = KeyCode.JoystickButton0, B = KeyCode.JoystickButton1, X = KeyCode.JoystickButton2, Y = KeyCode.JoystickButton3,
            LB = KeyCode.JoystickButton4, RB = KeyCode.JoystickButton5, LS = KeyCode.JoystickButton8, LT = KeyCode.JoystickButton10,
            Up = KeyCode.JoystickButton12, Down = KeyCode.JoystickButton13, Left = KeyCode.JoystickButton14, Right = KeyCode.JoystickButton15;

        readonly GameFixture _g;
        readonly Player _p;
        /// <summary>
        /// These mark the error text length and the log position when the test starts, so Dispose
        /// checks only what was written during the test.
        /// </summary>
        readonly int _errors, _log;
        static InventoryGui Gui => InventoryGui.instance;
        Inventory Inv => _p.GetInventory();

        /// <summary>
        /// Two frames run after entering the world before the marks are taken.
        /// </summary>
        public PadTests(GameFixture g) { _g = g; _p = g.EnterWorld(); g.Tick(2); _errors = g.Errors.ToString().Length; _log = g.LogMark; }

        public void Dispose()
        {
            if (InventoryGui.IsVisible()) Gui.Hide();
            // A keyboard press makes the keyboard the device in use again. The world is then
            // re-entered and ticked, and the later asserts fail the test if the pad stayed active
            // or if new exceptions, error lines or navigation failures were logged.
            _g.Press(KeyCode.RightShift);
            _g.EnterWorld();
            _g.Tick(20);
            Assert.False(ZInput.IsGamepadActive());
            Assert.DoesNotContain("Exception", _g.Errors.ToString().Substring(_errors));
            Assert.DoesNotContain(_g.LogSince(_log), l => l.StartsWith("Error") || l.Contains("gamepad navigation failed"));
        }

        /// <summary>
        /// ToList copies the matches first, so the inventory is not changed while its item list is
        /// being enumerated.
        /// </summary>
        void RemoveCoal() { foreach (var it in Inv.GetAllItems().Where(i => i.m_shared.m_name == "$item_coal").ToList()) Inv.RemoveItem(it); }
        void Press(KeyCode k, params KeyCode[] held) => _g.Press(k, held);
        /// <summary>
        /// Gives the focused grid and cell as text, for example "PlayerGrid 4,1". It returns null
        /// when the focus is on something that is not a cell, such as a button.
        /// </summary>
        static string Focus() => PadNav.Focus != null ? PadNav.FocusGrid.name + " " + PadNav.Focus.X + "," + PadNav.Focus.Y : null;

        [Fact]
        public void PadWalksTheBagPicksAnItemThatFollowsTheFocusAndDropsIt()
        {
            InventoryTests.Own(Inv, "Coal", 10, 4, 1);
            try
            {
                Press(Y);
                Assert.True(InventoryGui.IsVisible() && ZInput.IsGamepadActive() && PadNav.Active);
                Assert.Equal("PlayerGrid 0,0", Focus());
                Press(Left);                                   // a wall: the focus stays
                Assert.Equal("PlayerGrid 0,0", Focus());
                // Four presses right and one down go from 0,0 to 4,0 and then to 4,1, the cell the
                // later checks treat as holding the coal.
                for (int i = 0; i < 4; i++) Press(Right);
                Press(Down);
                Assert.Equal("PlayerGrid 4,1", Focus());
                // The game's own grid navigation is skipped: its selection follows ours, one step a press.
                Assert.Equal(new Vector2i(4, 1), HarmonyLib.Traverse.Create(Gui.m_playerGrid).Field<Vector2i>("m_selected").Value);

                Press(A);
                var drag = HarmonyLib.Traverse.Create(Gui).Field<GameObject>("m_dragGo").Value;
                // Unity's bool conversion is true only while the drag object exists and has not
                // been destroyed.
                Assert.True(drag);
                Press(Right);
                var c = new Vector3[4];
                PadNav.FocusRt.GetWorldCorners(c);
                // The dragged item sits 8 units above the focused cell's top-right corner (corner
                // index 2), with z at 0.
                Assert.Equal(new Vector3(c[2].x, c[2].y + 8f, 0f), drag.transform.position);
                Press(A);
                Assert.Equal("$item_coal", Inv.GetItemAt(5, 1)?.m_shared.m_name);
                Assert.Null(Inv.GetItemAt(4, 1));
                // After the drop, the drag object is destroyed, so its Unity bool is false.
                Assert.False(drag);

                // LS locks the focused cell and unlocks it again.
                Press(LS);
                Assert.True(Slots.LockedIn(Inv, 5, 1));
                Press(LS);
                Assert.False(Slots.LockedIn(Inv, 5, 1));

                Press(B);
                _g.Tick(3);
                Assert.False(InventoryGui.IsVisible() || PadNav.Active);
            }
            finally { RemoveCoal(); }
        }

        [Fact]
        public void PadSplitsAStackWithTheDirectionsAndConfirmsWithA()
        {
            InventoryTests.Own(Inv, "Coal", 20, 4, 1);
            try
            {
                Press(Y);
                for (int i = 0; i < 4; i++) Press(Right);
                Press(Down);
                Press(A, LT);                                  // LT+A: the split dialog, not the pick
                Assert.True(LanlaNia.Patches.InventoryGuiPatches.Split.Shown);
                // The dialog opens at half the stack: 20 gives 10.
                Assert.Equal(10f, Gui.m_splitDialog.SliderValue);
                Press(Right);                                  // one more
                Press(Up);                                     // a tenth of the stack more
                Press(Left);
                // Traced from 10: Right adds 1 to make 11, Up adds a tenth of 20 to make 13, and
                // Left takes 1 to leave 12.
                Assert.Equal(12f, Gui.m_splitDialog.SliderValue);
                Press(A);
                // Confirming starts a drag of exactly the chosen 12.
                Assert.Equal(12, HarmonyLib.Traverse.Create(Gui).Field<int>("m_dragAmount").Value);
                Assert.False(Gui.m_splitDialog.IsActive);
            }
            finally { Gui.Hide(); RemoveCoal(); }
        }

        [Fact]
        public void PadFollowsGroupSwitchesThroughTheRecipeListTabsBagAndChest()
        {
            using var s = new Spot(_g, 3000);
            s.Spawn<CraftingStation>("piece_workbench", 0, 2);
            var chest = s.Spawn<Container>("piece_chest_wood", 0, -6);
            s.Tick(3);
            chest.GetInventory().AddItem(ZNetScene.instance.GetPrefab("Coal"), 5);
            // The glow setting is saved so the finally block can restore it after the test changes
            // it to 0.5.
            float glow = LanlaNia.Plugin.PadGroupGlow.Value;
            // What the bench teaches is forgotten afterwards, so other tests meet it new.
            var known = HarmonyLib.Traverse.Create(_p).Field<System.Collections.Generic.HashSet<string>>("m_knownRecipes").Value;
            var stations = HarmonyLib.Traverse.Create(_p).Field<System.Collections.Generic.Dictionary<string, int>>("m_knownStations").Value;
            var knownWas = known.ToList();
            var stationsWas = stations.ToList();
            // Unlock entries past this count come from this test; finally removes them and calls
            // Unlocks.Touch.
            int unlocks = Unlocks.All.Count;
            try
            {
                Press(X);                                      // the pad's Use opens the bench on its recipes (group 3)
                s.Tick();
                Assert.True(PadNav.Crafting);
                var recipes = HarmonyLib.Traverse.Create(Gui).Field("m_availableRecipes").GetValue<System.Collections.IList>();
                Assert.True(recipes.Count >= 3);
                // Reads the game's selected recipe index through its private method.
                int Sel() => HarmonyLib.Traverse.Create(Gui).Method("GetSelectedRecipeIndex").GetValue<int>();
                Press(Down);
                int first = Sel();
                Press(Down);
                Assert.Equal(first + 1, Sel());                // one step: the game's own recipe input is skipped
                for (int i = 0; i < recipes.Count; i++) Press(Down);
                // However many extra presses there are, the index stops at the last recipe, Count
                // − 1.
                Assert.Equal(recipes.Count - 1, Sel());        // the end holds, no wrap
                Press(Up);
                Assert.Equal(recipes.Count - 2, Sel());

                Press(LB);                                     // group 2: the tabs panel's own pad scope
                Assert.Equal(2, Gui.ActiveGroup);
                // While the tabs have the pad, neither recipe navigation nor grid navigation owns
                // it.
                Assert.False(PadNav.Crafting || PadNav.Active);
                Assert.True(PadScope.Busy);
                Press(LB);                                     // group 1: the bag
                Assert.Equal("PlayerGrid 0,0", Focus());
                // The active group's outline shows at the configured glow.
                var outline = Gui.m_playerGrid.m_uiGroup.m_enableWhenActiveAndGamepad;
                Assert.True(outline.activeSelf);
                // The outline's CanvasGroup alpha equals the configured glow and follows a change
                // after one tick.
                Assert.Equal(glow, outline.GetComponent<CanvasGroup>().alpha);
                LanlaNia.Plugin.PadGroupGlow.Value = 0.5f;
                s.Tick();
                Assert.Equal(0.5f, outline.GetComponent<CanvasGroup>().alpha);
                Press(B);
                s.Tick(3);

                // Moves the player 5 units back from the spot, toward the chest spawned behind it,
                // so X opens the chest.
                _p.transform.position = s.At + new Vector3(0f, 0f, -5f);
                s.Tick();
                Press(X);
                s.Tick();
                Assert.True(Gui.IsContainerOpen());
                Press(RB, LT);                                 // LT with a bumper runs the chest's tools (take all), no group switch
                Assert.Equal(1, Gui.ActiveGroup);
                // All 5 coal left the chest.
                Assert.Equal(0, chest.GetInventory().CountItems("$item_coal"));
                Press(Right);
                Press(LB);                                     // group 0: the chest, on its cell nearest the focus
                Assert.Equal(0, Gui.ActiveGroup);
                Assert.StartsWith("ContainerGrid ", Focus());
                // Two presses up leave the chest's top row for its buttons: Focus is then null,
                // and FocusRt is a button with a click handler.
                Press(Up); Press(Up);                          // above the chest's cells: its buttons
                Assert.Null(PadNav.Focus);
                Assert.NotNull(PadNav.FocusRt.GetComponent<UIInputHandler>().m_onLeftClick);
                Press(B);
                s.Tick(3);
                Assert.False(InventoryGui.IsVisible() || PadNav.Active);
            }
            finally
            {
                LanlaNia.Plugin.PadGroupGlow.Value = glow;
                known.Clear(); known.UnionWith(knownWas);
                // Copies the saved pairs back into the same dictionary object the player holds, so
                // its reference stays the same.
                stations.Clear(); foreach (var kv in stationsWas) stations[kv.Key] = kv.Value;
                Unlocks.All.RemoveRange(unlocks, Unlocks.All.Count - unlocks);
                Unlocks.Touch();
            }
        }

        [Fact]
        public void PadMovesTheHotbarSelectionRoundAndUsesItAndOpensTheRadial()
        {
            // Reads the private static hotbar view through Traverse.
            var hotbar = HarmonyLib.Traverse.Create(typeof(LanlaNia.Hud.HudRoot)).Field("_hotbar").GetValue<LanlaNia.Hud.HotbarView>();
            var berries = Inv.GetItem("$item_raspberries");
            // The berries' grid column is used as their hotbar slot index.
            int had = berries.m_stack, at = berries.m_gridPos.x;
            Press(Right);
            int sel = hotbar.PadSelected;
            Press(Left);
            // Moving left wraps around the 8 slots: (sel + 7) % 8 turns slot 0 into slot 7.
            Assert.Equal((sel + 7) % 8, hotbar.PadSelected);
            Press(Right, LT);                                  // alt keys held: the hotbar leaves the D-pad be
            Assert.Equal((sel + 7) % 8, hotbar.PadSelected);
            // At most 8 presses left reach any slot.
            for (int i = 0; i < 8 && hotbar.PadSelected != at; i++) Press(Left);
            Assert.Equal(at, hotbar.PadSelected);
            Press(Up);
            // Up uses the selected item, so one berry is eaten.
            Assert.Equal(had - 1, berries.m_stack);
            // Clears the eaten food and restores the stack, so the berries and the player's foods
            // are as before.
            _p.GetFoods().Clear();
            berries.m_stack = had;

            var radial = HarmonyLib.Traverse.Create(global::Hud.instance).Field("m_radialMenu").GetValue<Valheim.UI.RadialBase>();
            Press(RB);
            Assert.True(global::Hud.InRadial());
            // The radial's highlighter takes the palette's gold.
            Assert.Equal(Palette.Gold, radial.transform.Find("Highlighter").GetComponent<UnityEngine.UI.Image>().color);
            Press(B);
            Assert.False(global::Hud.InRadial());
        }

        [Fact]
        public void BuildMenuTakesThePadAndAPicksTheFocusedPiece()
        {
            using var s = new Spot(_g, 3200);
            var hammer = Inv.GetItem("$item_hammer");
            _p.EquipItem(hammer);
            s.Tick(2);
            try
            {
                // Mouse1 with the hammer opens the build menu, and the D-pad press then makes the
                // pad the device in use.
                _g.Press(KeyCode.Mouse1);
                Press(Down);
                Assert.True(global::Hud.IsPieceSelectionVisible() && LanlaNia.Hud.BuildMenuView.PadOwns);
                // A Traverse handle on the private list index, read before and after RB.
                var lists = HarmonyLib.Traverse.Create(global::Hud.instance.m_buildUi).Field<int>("m_currentPieceList");
                int list = lists.Value;
                Press(RB);                                     // the game's own build navigation is skipped
                Assert.Equal(list, lists.Value);
                Press(Right);
                // Reads the private focused piece of the private static BuildMenuView instance.
                var focused = HarmonyLib.Traverse.Create(typeof(LanlaNia.Hud.BuildMenuView)).Field("_instance").Field<Piece>("_padPiece").Value;
                Assert.NotNull(focused);
                Press(A);
                Assert.False(global::Hud.IsPieceSelectionVisible());
                // The piece the build selection holds after A must be the same object that was
                // focused.
                _p.GetBuildSelection(out Piece picked, out _, out _, out _, out _);
                Assert.Same(focused, picked);
            }
            finally { _p.UnequipItem(hammer); }
        }

        [Fact]
        public void StationWindowOpensOnAltKeysAndUseAndBClosesIt()
        {
            using var s = new Spot(_g, 3100);
            var smelter = s.Spawn<Smelter>("smelter", 0, 2);
            s.Tick(3);
            // Pressing LT makes the pad active, so the hover text is built from the pad's
            // bindings.
            Press(LT);
            // The station's hint names the pad's buttons from their bindings.
            Assert.Contains("[<color=yellow><b>LT + X</b></color>]", smelter.GetHoverText());
            Press(X, LT);
            Assert.True(SmelterView.IsOpen);
            s.Tick(2);
            Assert.True(PadScope.Busy);                        // the window's pad scope drives it
            Press(B);
            s.Tick(20);
            Assert.False(SmelterView.IsOpen);
        }

        [Fact]
        public void NoticeTakesAOnItsButtonAndBAsBackWhileTheKeysStayFromTheGame()
        {
            // Runs twice: first closing with A, then with B.
            foreach (var back in new[] { false, true })
            {
                LanlaNia.Hud.NoticeModal.Show("Pad", "body");
                _g.Tick(120);
                Press(Down);
                Assert.True(LanlaNia.Hud.NoticeModal.Open);
                // A keyboard E is held for one tick while the notice is open.
                Input.Press(KeyCode.E);
                _g.Tick();
                Assert.False(ZInput.GetButtonDown("Use"));      // the game reads no keys under the notice
                Input.Release(KeyCode.E);
                Press(Down);
                Press(back ? B : A);
                _g.Tick(30);
                Assert.False(LanlaNia.Hud.NoticeModal.Open);
            }
        }

        [Fact]
        public void KeyHintsShowThePadsButtonsWhileThePadIsInUse()
        {
            // Searches inactive objects too, then keeps only the KeyHints objects that are active
            // in the hierarchy, and gathers their texts.
            TMP_Text[] Caps() => LanlaNia.Hud.HudRoot.Root.GetComponentsInChildren<Transform>(true)
                .Where(t => t.name == "KeyHints" && t.gameObject.activeInHierarchy).SelectMany(t => t.GetComponentsInChildren<TMP_Text>()).ToArray();
            Press(Down);
            _g.Tick(2);
            Assert.Contains(Caps(), t => t.text == "RB");
            Assert.Contains(Caps(), t => t.text == "LB");
            Assert.Equal("A", Pad.Label(Pad.Btn.A));
            _g.Press(KeyCode.RightShift);
            _g.Tick(2);
            Assert.DoesNotContain(Caps(), t => t.text == "RB");
            // With the keyboard back, the hints show action names such as "Attack" instead of
            // button labels.
            Assert.Contains(Caps(), t => t.text == "Attack");
        }

        [Fact]
        public void TitleMenuStepsAsideForTheGamesOwnWhileThePadIsInUse()
        {
            // Logs out to the title screen and accepts the EULA window if it is showing, so the
            // menus can be checked.
            Game.instance.Logout();
            _g.Tick(2);
            FejdStartup f = FejdStartup.instance;
            if (f.m_eulaWindow.m_window.activeSelf) f.m_eulaWindow.m_window.GetComponentInChildren<UnityEngine.UI.Button>().onClick.Invoke();
            _g.Tick(20);
            Transform view = Screens.Deep(f.transform.parent, "LanlaNia_MainMenu");
            Assert.Equal(1f, Screens.Alpha(view.gameObject));
            Press(Down);
            _g.Tick(20);
            // While the pad is in use, the plugin's menu is hidden at alpha 0 and the game's menu
            // list shows; a keyboard press reverses both.
            Assert.Equal(0f, Screens.Alpha(view.gameObject));
            Assert.Equal(1f, Screens.Alpha(f.m_menuList));
            _g.Press(KeyCode.RightShift);
            _g.Tick(20);
            Assert.Equal(1f, Screens.Alpha(view.gameObject));
            Assert.Equal(0f, Screens.Alpha(f.m_menuList));
        }

        [Fact]
        public void AwayHideCountsThePadAsInput()
        {
            var e = Prefs.Vitals;
            // The away-hide settings are saved here and restored in finally.
            bool was = e.AfkHide.Value;
            float secs = e.AfkSecs.Value;
            e.AfkHide.Value = true;
            e.AfkSecs.Value = 5f;
            try
            {
                // Runs 360 ticks with no input, which the test expects to pass the 5-second away
                // time and hide the vitals.
                _g.Tick(6 * 60);
                Assert.Equal(0f, LanlaNia.Hud.HudRoot.RigVitals.Alpha);
                // A D-pad press counts as input and brings the vitals back to full alpha.
                Press(Left);
                _g.Tick(30);
                Assert.Equal(1f, LanlaNia.Hud.HudRoot.RigVitals.Alpha);
            }
            finally { e.AfkHide.Value = was; e.AfkSecs.Value = secs; }
        }
    }
}
