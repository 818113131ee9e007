// The HUD editor as the player reaches it (pause menu, own settings, "Edit HUD"), its layout
// profiles menu, and the mod settings window (its hotkey and the pause-menu entry).
using System.IO;
using System.Linq;
using BepInEx.Bootstrap;
using LanlaNia;
using LanlaNia.Core;
using LanlaNia.Hud;
using TMPro;
using UnityEngine;
using Xunit;

namespace TalmeVikUI.Tests
{
    /// <summary>
    /// Drives the HUD editor and the mod settings window through real input in a running game,
    /// using a shared GameFixture that ticks frames and presses keys. Tests in the "game"
    /// collection share one fixture instance and xUnit runs them one at a time, so each test must
    /// leave the editor closed and restore every setting it changes. Most tests call OpenEditor
    /// first and CloseEditor in a finally block. They locate UI parts by their object path under
    /// the editor's host and check the resulting Prefs and Plugin values. Positions are read as
    /// fractions of the screen size, and drags are made with Ctrl held so snapping does not shift
    /// the results.
    /// </summary>
    [Collection("game")]
    public class EditorTests
    {
        /// <summary>
        /// xUnit builds a new instance for every test, so EnterWorld runs at the start of each one.
        /// </summary>
        readonly GameFixture _game;
        public EditorTests(GameFixture game) { _game = game; _game.EnterWorld(); }

        /// <summary>
        /// GameObject.Find only returns active objects, so this throws whenever the editor root is
        /// absent or inactive. It is therefore only read while the editor is open.
        /// </summary>
        Transform Host => GameObject.Find("LanlaNia_HudEditor").transform.Find("host");

        // Esc, the pause menu's entry for this mod's settings, then the overview's "Edit HUD".
        void OpenEditor()
        {
            _game.Press(KeyCode.Escape);
            // Twenty frames give the pause menu time to show before its visibility is asserted.
            _game.Tick(20);
            Assert.True(Menu.IsVisible());
            Pointer.Click(Pointer.Find(Menu.instance.transform, "col/own"));
            _game.Tick(20);
            // Checked before the click, so a missing button fails as an assertion instead of a
            // null reference inside Pointer.Click.
            Assert.NotNull(Pointer.Find(InventoryGui.instance.transform, "hudedit/btn"));
            Pointer.Click(Pointer.Find(InventoryGui.instance.transform, "hudedit/btn"));
            _game.Tick(20);
            Assert.True(HudEditor.Open);
        }

        void CloseEditor()
        {
            // Each Escape closes one layer and then waits three frames. The loop stops as soon as
            // the editor reports closed, and the cap of four stops a stuck editor from spinning
            // forever. Afterwards the pause menu must be hidden as well.
            for (int i = 0; i < 4 && HudEditor.Open; i++) { _game.Press(KeyCode.Escape); _game.Tick(3); }
            Assert.False(HudEditor.Open);
            Assert.False(Menu.IsVisible());
        }

        [Fact]
        public void EditorDragsAnElementWithUndoRedoPreviewAndEscape()
        {
            OpenEditor();
            try
            {
                Prefs.Elem map = Prefs.Minimap;
                // The starting position is kept so the exact undo results can be compared against
                // it.
                float x0 = map.PosX.Value, y0 = map.PosY.Value;
                // A snapshot of the config file, used to prove that the drag alone writes the
                // change to disk.
                string file0 = File.ReadAllText(_game.ConfigFile("talmeVik.valheim.ui.cfg"));
                Rect f = HudEditor.Targets[0].Frame();
                Vector2 c = HudEditor.Targets[0].Center();
                Input.Press(KeyCode.LeftControl); // a free move, without snapping
                // The drag moves the centre by (-150, -100) pixels. For example, on a 1920-wide
                // screen a centre at x 1700 is stored as (1700-150)/1920 ≈ 0.8073.
                Pointer.Drag(Host.Find("frame0").gameObject, f.center, f.center + new Vector2(-150f, -100f));
                Input.Release(KeyCode.LeftControl);
                _game.Tick(2);
                // Compared to four decimal places, since the stored value is a float fraction of
                // the screen.
                Assert.Equal((c.x - 150f) / Screen.width, map.PosX.Value, 4);
                Assert.Equal((c.y - 100f) / Screen.height, map.PosY.Value, 4);
                Assert.NotEqual(file0, File.ReadAllText(_game.ConfigFile("talmeVik.valheim.ui.cfg")));

                // Undo is compared with no tolerance, so it must restore the exact original
                // values, not values recomputed from pixels.
                _game.Press(KeyCode.Z, KeyCode.LeftControl);
                Assert.Equal(x0, map.PosX.Value);
                Assert.Equal(y0, map.PosY.Value);
                _game.Press(KeyCode.Y, KeyCode.LeftControl);
                Assert.Equal((c.x - 150f) / Screen.width, map.PosX.Value, 4);
                // The final undo puts the minimap back where it started, which is why this test
                // needs no restore in its finally block.
                _game.Press(KeyCode.Z, KeyCode.LeftControl);
                Assert.Equal(x0, map.PosX.Value);

                // The preview lasts only while the key is held. Frames hide on press and come back
                // on release, each after two frames.
                Input.Press(Plugin.HudPreviewKey.Value.MainKey);
                _game.Tick(2);
                Assert.False(Host.Find("frame0").gameObject.activeSelf);
                Input.Release(Plugin.HudPreviewKey.Value.MainKey);
                _game.Tick(2);
                Assert.True(Host.Find("frame0").gameObject.activeSelf);
            }
            finally { CloseEditor(); }
        }

        [Fact]
        public void ResizeByACornerStopsAtHalfTheScaleAndUndoes()
        {
            OpenEditor();
            try
            {
                Prefs.Elem map = Prefs.Minimap;
                float s0 = map.Size.Value;
                // Selecting the element through the list makes its resize handles active.
                Pick(0);
                Rect f = HudEditor.Targets[0].Frame();
                GameObject corner = Host.Find("handle0_2").gameObject; // top right
                Assert.True(corner.activeSelf);
                // The top-right corner is dragged 400 pixels past the opposite corner. The size
                // would fall below zero but stops at 0.5.
                Pointer.Drag(corner, new Vector2(f.xMax, f.yMax), new Vector2(f.xMin - 400f, f.yMin - 400f));
                _game.Tick(2);
                Assert.Equal(0.5f, map.Size.Value, 3);
                _game.Press(KeyCode.Z, KeyCode.LeftControl);
                // One undo undoes the whole resize drag, not each step of it.
                Assert.Equal(s0, map.Size.Value);
            }
            finally { CloseEditor(); }
        }

        // Picks an element through the editor's objects list, which also focuses it.
        void Pick(int target)
        {
            // Ten frames let the objects list build its rows before they are searched.
            Pointer.Click(Host.Find("bar/objb").gameObject);
            _game.Tick(10);
            // GetComponentsInChildren skips inactive objects by default, so only rows that are
            // showing are collected.
            var rows = Host.Find("objects").GetComponentsInChildren<Transform>().Where(t => t.name == "r").ToList();
            // The row is matched by its label text against the target's Name. First throws if no
            // row has that name.
            Pointer.Click(rows.First(r => r.Find("t").GetComponent<TextMeshProUGUI>().text == HudEditor.Targets[target].Name).gameObject);
            _game.Tick(5);
        }

        /// <summary>
        /// Both confirmation answers, "ok" and "close", sit under the shared popup's ask panel.
        /// </summary>
        static GameObject PopupButton(string name) =>
            GameObject.Find("LanlaNia_Popups").transform.Find("ask/panel/" + name).gameObject;

        [Fact]
        public void LimitsKeepADraggedElementInTheSafeZoneUntilLifted()
        {
            OpenEditor();
            // Saved before the try block so the finally block can put the minimap back; this test
            // uses no undo.
            Prefs.Elem map = Prefs.Minimap;
            float x0 = map.PosX.Value, y0 = map.PosY.Value;
            try
            {
                Rect f = HudEditor.Targets[0].Frame();
                Vector2 c = HudEditor.Targets[0].Center();
                // The minimap's home at the top-right edge widens the limit there, so it is dragged left.
                float safe = Mathf.Round(32f * HudRoot.Root.lossyScale.x) + 5f;
                Input.Press(KeyCode.LeftControl);
                // A 5000-pixel drag to the left goes far past the screen, so only the limit
                // decides where the element stops.
                Pointer.Drag(Host.Find("frame0").gameObject, f.center, f.center - new Vector2(5000f, 0f));
                Input.Release(KeyCode.LeftControl);
                // The frame's left edge stops at safe, which moves the centre by (safe - xMin).
                // With c.x 1700, xMin 1600 and safe 53, the new centre is 153.
                Assert.Equal((c.x + safe - f.xMin) / Screen.width, map.PosX.Value, 4);

                Pointer.Click(Host.Find("bar/limb").gameObject);
                _game.Tick(10);
                // The first click only opens a confirmation, so limits stay on until "ok" is
                // pressed.
                Assert.False(Plugin.HudNoLimits.Value); // asked first
                Pointer.Click(PopupButton("ok"));
                _game.Tick(10);
                Assert.True(Plugin.HudNoLimits.Value);

                // The frame and centre are read again because the element has moved.
                f = HudEditor.Targets[0].Frame();
                c = HudEditor.Targets[0].Center();
                Input.Press(KeyCode.LeftControl);
                Pointer.Drag(Host.Find("frame0").gameObject, f.center, f.center - new Vector2(5000f, 0f));
                Input.Release(KeyCode.LeftControl);
                // With no limits the left edge reaches 0, so the centre ends at c.x - xMin.
                Assert.Equal((c.x - f.xMin) / Screen.width, map.PosX.Value, 4);

                Pointer.Click(Host.Find("bar/limb").gameObject); // back on without asking
                _game.Tick(2);
                Assert.False(Plugin.HudNoLimits.Value);
            }
            finally
            {
                Plugin.HudNoLimits.Value = false;
                map.PosX.Value = x0; map.PosY.Value = y0;
                CloseEditor();
            }
        }

        /// <summary>
        /// Tab mode swaps the HUD's frames for the inventory window's frame and opens the inventory
        /// so it can be moved.
        /// </summary>
        [Fact]
        public void TabModeOpensTheInventoryToMoveItsWindowAndClosesItAgain()
        {
            OpenEditor();
            Prefs.Elem win = Prefs.Inventory;
            float x0 = win.PosX.Value, y0 = win.PosY.Value;
            try
            {
                Assert.False(InventoryGui.IsVisible());
                Pointer.Click(Host.Find("bar/mode/t1").gameObject);
                _game.Tick(20);
                Assert.True(HudEditor.TabMode);
                Assert.True(InventoryGui.IsVisible());
                // The inventory's target is found by its element reference, not by a fixed index.
                int t = System.Array.FindIndex(HudEditor.Targets, e => e.E == win);
                // Switching mode selects the inventory target on its own, with no Pick needed.
                Assert.Same(HudEditor.Targets[t], HudEditor.Selected);
                Assert.False(Host.Find("frame0").gameObject.activeSelf); // the HUD's frames step aside

                Rect f = HudEditor.Targets[t].Frame();
                Vector2 c = HudEditor.Targets[t].Center();
                Input.Press(KeyCode.LeftControl);
                // The frame object is named after the target's index, so its frame is dragged here
                // instead of frame0.
                Pointer.Drag(Host.Find("frame" + t).gameObject, f.center, f.center + new Vector2(60f, -40f));
                Input.Release(KeyCode.LeftControl);
                Assert.Equal((c.x + 60f) / Screen.width, win.PosX.Value, 4);
                Assert.Equal((c.y - 40f) / Screen.height, win.PosY.Value, 4);

                // Going back to HUD mode must also close the inventory that tab mode opened.
                Pointer.Click(Host.Find("bar/mode/t0").gameObject);
                _game.Tick(20);
                Assert.False(HudEditor.TabMode);
                Assert.False(InventoryGui.IsVisible());
            }
            finally
            {
                win.PosX.Value = x0; win.PosY.Value = y0;
                CloseEditor();
            }
        }

        [Fact]
        public void InspectorRestylesTheElementArrowsNudgeItAndResetRestoresIt()
        {
            OpenEditor();
            Prefs.Elem map = Prefs.Minimap;
            // The shape is saved because the inspector changes it and reset does not bring back
            // the value held before the test.
            var shape = Plugin.MinimapShape.Value;
            float x0 = map.PosX.Value, y0 = map.PosY.Value;
            try
            {
                Pick(0);
                Transform insp = Host.Find("inspector");
                Assert.True(insp.gameObject.activeSelf);
                // && binds tighter than ||, so this takes the first "c1", or a "t1" whose parent
                // is "s". The click is expected to set the shape to Square.
                Pointer.Click(insp.Find("scroll/content").GetComponentsInChildren<Transform>().First(t => t.name == "c1" || t.name == "t1" && t.parent.name == "s").gameObject);
                _game.Tick(2);
                Assert.Equal(Plugin.MinimapLook.Square, Plugin.MinimapShape.Value);

                Vector2 c = HudEditor.Targets[0].Center();
                // An arrow key moves the element 1 pixel, and with Shift 10 pixels. From centre c
                // this gives (c.x - 1, c.y - 10).
                _game.Press(KeyCode.LeftArrow);
                _game.Press(KeyCode.DownArrow, KeyCode.LeftShift);
                Assert.Equal((c.x - 1f) / Screen.width, map.PosX.Value, 4);
                Assert.Equal((c.y - 10f) / Screen.height, map.PosY.Value, 4);

                // Reset sets the shape back to Round and writes -1 to PosX. That is why the
                // finally block restores the real position.
                Pointer.Click(insp.Find("head/reset").gameObject);
                _game.Tick(2);
                Assert.Equal(Plugin.MinimapLook.Round, Plugin.MinimapShape.Value);
                Assert.Equal(-1f, map.PosX.Value);
            }
            finally
            {
                Plugin.MinimapShape.Value = shape;
                map.PosX.Value = x0; map.PosY.Value = y0;
                CloseEditor();
            }
        }

        [Fact]
        public void InspectorShowsTheValueOfAModSliderGivenNoFormat()
        {
            // A new object with only a RectTransform is registered as an element of another mod,
            // so the inspector shows that mod's own slider.
            var rect = new GameObject("mod gauge", typeof(RectTransform)).GetComponent<RectTransform>();
            var e = TalmeVik.API.HudElements.Add("other.mod", "gauge", "Mod gauge", rect);
            // The last argument is null, so no format is given. The inspector's value label "v"
            // must still read 0.5.
            e.AddSlider("width", () => "Width", 0f, 2f, 0.1f, 0.5f, null);
            OpenEditor();
            try
            {
                Pick(System.Array.FindIndex(HudEditor.Targets, t => t.Name.Contains("Mod gauge")));
                Assert.Contains(Host.Find("inspector").GetComponentsInChildren<TextMeshProUGUI>(), t => t.name == "v" && t.text == "0.5");
            }
            finally { CloseEditor(); TalmeVik.API.HudElements.Remove(e); Object.Destroy(rect.gameObject); }
        }

        [Fact]
        public void ProfileImportAsksBeforeLiftingLimitsAndRefusesWhatIsNoCode()
        {
            OpenEditor();
            // The baseline count shows whether a refused import saved anything.
            int saved = Profiles.Saved().Count;
            try
            {
                Pointer.Click(Host.Find("bar/prof").gameObject);
                _game.Tick(10);
                Transform pop = Host.Find("profiles");
                // Export runs while limits are lifted, so the code carries that. Limits are then
                // turned off again, which makes the import ask first.
                Plugin.HudNoLimits.Value = true;
                Pointer.Click(pop.Find("export").gameObject);
                Plugin.HudNoLimits.Value = false;
                Assert.NotEmpty(GUIUtility.systemCopyBuffer);

                Pointer.Click(pop.Find("import").gameObject);
                _game.Tick(10);
                // Declining the question leaves limits off, saves no profile and shows the
                // HudProfLimitsNo hint.
                Pointer.Click(PopupButton("close")); // declined
                _game.Tick(10);
                Assert.False(Plugin.HudNoLimits.Value);
                Assert.Equal(saved, Profiles.Saved().Count);
                Assert.Equal(Loc.HudProfLimitsNo, Host.Find("hintbox/t").GetComponent<TextMeshProUGUI>().text);

                // Text that is not a layout code is refused straight away, with no question, so
                // two frames are enough.
                GUIUtility.systemCopyBuffer = "not a layout";
                Pointer.Click(pop.Find("import").gameObject);
                _game.Tick(2);
                Assert.Equal(saved, Profiles.Saved().Count);
                Assert.Equal(Loc.HudProfNoCode, Host.Find("hintbox/t").GetComponent<TextMeshProUGUI>().text);
            }
            finally
            {
                Plugin.HudNoLimits.Value = false;
                CloseEditor();
            }
        }

        [Fact]
        public void ProfilesApplyAPresetRevertItAndSaveThenDeleteALayout()
        {
            OpenEditor();
            string active = Prefs.ActiveProfile.Value;
            // A snapshot of the settings. Comparisons sort it by key so the order of entries plays
            // no part.
            var before = Profiles.Capture();
            try
            {
                Pointer.Click(Host.Find("bar/prof").gameObject);
                _game.Tick(10);
                Transform pop = Host.Find("profiles");
                Assert.True(pop.gameObject.activeSelf);
                Transform list = pop.Find("list");
                // The rows follow the built-in head: the second preset is "saga".
                var rows = list.GetComponentsInChildren<Transform>().Where(t => t.name == "r").ToList();
                Pointer.Click(rows[1].gameObject);
                _game.Tick(2);
                // Applying a preset stores the preset's title as the active profile and changes
                // the captured settings.
                Assert.Equal(Profiles.Title("saga"), Prefs.ActiveProfile.Value);
                Assert.NotEqual(before.OrderBy(k => k.Key), Profiles.Capture().OrderBy(k => k.Key));

                // Revert brings back exactly the settings that were held before the preset.
                Pointer.Click(pop.Find("revert").gameObject);
                _game.Tick(2);
                Assert.Equal(before.OrderBy(k => k.Key), Profiles.Capture().OrderBy(k => k.Key));

                // Setting the field's text directly stands in for typing the name.
                pop.Find("name").GetComponentInChildren<TMP_InputField>().text = "Test layout";
                Pointer.Click(pop.Find("save").gameObject);
                _game.Tick(2);
                // Single fails if the save made no file or more than one file with this name.
                string path = Directory.GetFiles(Profiles.Dir).Single(p => Path.GetFileNameWithoutExtension(p) == "Test layout");
                Transform row = list.GetComponentsInChildren<Transform>().Where(t => t.name == "r")
                    .First(r => r.Find("t").GetComponent<TextMeshProUGUI>().text == "Test layout");
                Pointer.Click(row.Find("x").gameObject);
                _game.Tick(1);
                Assert.True(File.Exists(path)); // the first click only arms the delete
                // The row is looked up again instead of reusing the old reference, so the second
                // click lands on the row as the list now stands.
                row = list.GetComponentsInChildren<Transform>().Where(t => t.name == "r")
                    .First(r => r.Find("t").GetComponent<TextMeshProUGUI>().text == "Test layout");
                Pointer.Click(row.Find("x").gameObject);
                _game.Tick(1);
                Assert.False(File.Exists(path));
            }
            finally
            {
                // Restores the settings snapshot and the active profile name, whatever the test
                // left behind.
                Profiles.Apply(before, false);
                Prefs.ActiveProfile.Value = active;
                CloseEditor();
            }
        }

        [Fact]
        public void ImportingALayoutUnderAFullLengthSavedNameKeepsTheSavedOne()
        {
            OpenEditor();
            // A name of 40 'L' characters fills the whole name length.
            string active = Prefs.ActiveProfile.Value, name = new string('L', 40);
            try
            {
                Pointer.Click(Host.Find("bar/prof").gameObject);
                _game.Tick(10);
                Transform pop = Host.Find("profiles");
                pop.Find("name").GetComponentInChildren<TMP_InputField>().text = name;
                Pointer.Click(pop.Find("save").gameObject);
                _game.Tick(2);
                Pointer.Click(pop.Find("export").gameObject);
                int saved = Profiles.Saved().Count;
                Pointer.Click(pop.Find("import").gameObject);
                _game.Tick(2);
                // Importing the layout just exported adds a new entry. It does not overwrite the
                // saved profile that has the full-length name.
                Assert.Equal(saved + 1, Profiles.Saved().Count);
            }
            finally
            {
                // Deletes every saved name starting with "LLLL", which covers both the saved
                // profile and the imported one.
                foreach (string n in Profiles.Saved().Where(n => n.StartsWith("LLLL"))) Profiles.Delete(n);
                Prefs.ActiveProfile.Value = active;
                CloseEditor();
            }
        }

        [Fact]
        public void ModSettingsOpenOnTheirKeyAndEditAnotherSetting()
        {
            // The window is made by its prewarm, six seconds into the world.
            for (int i = 0; i < 600 && ModsView.Instance == null; i++) _game.Tick();
            // Thirty more frames after the instance appears, before the key is pressed.
            _game.Tick(30);
            _game.Press(Plugin.ModsKey.Value.MainKey);
            _game.Tick(10);
            Assert.True(ModsView.Open);
            ModsView mods = ModsView.Instance;
            // The window opens on this mod's own entry and lists as many plugins as BepInEx's
            // Chainloader has loaded.
            Assert.Equal("talmeVik.valheim.ui", mods.Selected);
            Assert.Equal(Chainloader.PluginInfos.Count, mods.PluginCount);
            mods.Finish();
            _game.Tick(2);

            bool was = Plugin.ChatCursor.Value;
            try
            {
                // Rows are found by a name starting with "r" and a label "l" reading ChatCursor. A
                // Transform used as a bool is false when Find returns null.
                Transform row = mods.Panel.GetComponentsInChildren<Transform>()
                    .First(t => t.name.StartsWith("r") && t.Find("l") && t.Find("l").GetComponent<TextMeshProUGUI>().text == "ChatCursor");
                Pointer.Click(row.Find("sw").gameObject);
                _game.Tick(2);
                Assert.Equal(!was, Plugin.ChatCursor.Value);
                // Reset is expected to leave ChatCursor true, whatever value the switch had set.
                Pointer.Click(row.Find("rs").gameObject);
                _game.Tick(2);
                Assert.True(Plugin.ChatCursor.Value);
            }
            finally { Plugin.ChatCursor.Value = was; }

            // The window was opened by its key, so Escape closes it without showing the pause
            // menu.
            _game.Press(KeyCode.Escape);
            _game.Tick(20);
            Assert.False(ModsView.Open);
            Assert.False(Menu.IsVisible());

            _game.Press(KeyCode.Escape);
            _game.Tick(20);
            // Opened from the pause menu's entry, Escape returns to that menu, and a second Escape
            // closes the menu.
            Pointer.Click(Pointer.Find(Menu.instance.transform, "col/mods"));
            _game.Tick(10);
            Assert.True(ModsView.Open);
            _game.Press(KeyCode.Escape);
            _game.Tick(20);
            Assert.False(ModsView.Open);
            Assert.True(Menu.IsVisible()); // back on the pause menu it was opened from
            _game.Press(KeyCode.Escape);
            _game.Tick(20);
            Assert.False(Menu.IsVisible());
        }

        [Fact]
        public void ModSettingsSearchNarrowsTheRowsAndCaptureTakesANewKey()
        {
            for (int i = 0; i < 600 && ModsView.Instance == null; i++) _game.Tick();
            _game.Tick(30);
            _game.Press(Plugin.ModsKey.Value.MainKey);
            _game.Tick(10);
            ModsView mods = ModsView.Instance;
            var key = Plugin.ModsKey.Value;
            try
            {
                // The lowercase search still finds the "ChatCursor" row, so matching ignores case.
                // An empty search brings back every row.
                mods.Search("chatcursor");
                Assert.Equal(1, mods.RowCount);
                mods.Search("");
                Assert.True(mods.RowCount > 100);

                Transform row = mods.Panel.GetComponentsInChildren<Transform>()
                    .First(t => t.name.StartsWith("r") && t.Find("l") && t.Find("l").GetComponent<TextMeshProUGUI>().text == "ModSettingsKey");
                Pointer.Click(row.Find("key").gameObject);
                Assert.True(ModsView.Capturing);
                // While a key is being captured, Escape cancels the capture. It leaves the window
                // open and keeps the F8 binding.
                _game.Press(KeyCode.Escape); // ends the capture only
                _game.Tick(2);
                Assert.False(ModsView.Capturing);
                Assert.True(ModsView.Open);
                Assert.Equal(KeyCode.F8, Plugin.ModsKey.Value.MainKey);

                Pointer.Click(row.Find("key").gameObject);
                // The captured binding takes F9 as its main key and LeftShift as its only
                // modifier, and the label reads "Shift+F9".
                _game.Press(KeyCode.F9, KeyCode.LeftShift);
                Assert.Equal(KeyCode.F9, Plugin.ModsKey.Value.MainKey);
                Assert.Equal(new[] { KeyCode.LeftShift }, Plugin.ModsKey.Value.Modifiers);
                Assert.Equal("Shift+F9", row.Find("key/t").GetComponent<TextMeshProUGUI>().text);
                _game.Tick(2);
                // The new binding now toggles the window, so pressing it closes the window.
                _game.Press(KeyCode.F9, KeyCode.LeftShift); // the new key closes the window
                _game.Tick(20);
                Assert.False(ModsView.Open);
            }
            finally
            {
                // Restores the original key and hides the window if an assertion failed before it
                // closed.
                Plugin.ModsKey.Value = key;
                if (ModsView.Open) ModsView.Hide();
                _game.Tick(20);
            }
        }
    }
}
