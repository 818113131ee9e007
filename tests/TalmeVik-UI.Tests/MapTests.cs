// The world map overlay, its pins, dialogs and lists, the live marks, portal links, the ore scout
// and pings, driven in the world through the game's map as the player uses it. Every test enters
// the world through the fixture and leaves the map closed, its pins and filters as it found them.
using System;
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using LanlaNia;
using LanlaNia.Map;
using LanlaNia.Patches;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using Xunit;
using Object = UnityEngine.Object;

namespace TalmeVikUI.Tests
{
    /// <summary>
    /// Shares the "game" collection so map tests never overlap other tests that use the same world
    /// and Minimap.
    /// </summary>
    [Collection("game")]
    public class MapTests : IDisposable
    {
        readonly GameFixture _game;
        /// <summary>
        /// The log position and the length of the error text taken at the start let Dispose look
        /// only at what this test added.
        /// </summary>
        readonly int _log, _errors;
        Player _player;
        Minimap _mm;
        /// <summary>
        /// The pins that existed before the test; Dispose removes every pin not in this list.
        /// </summary>
        readonly List<Minimap.PinData> _before;

        public MapTests(GameFixture game)
        {
            _game = game;
            _player = game.EnterWorld();
            _mm = Minimap.instance;
            _log = game.LogMark;
            // Only the length is kept, so Dispose can cut the error text at this point and require
            // the rest to be empty.
            _errors = game.Errors.ToString().Length;
            _before = Pins().ToList();
        }

        public void Dispose()
        {
            // A test that logged out and re-entered has a new Minimap; cleanup runs only while _mm
            // is still the live instance.
            if (Minimap.instance != _mm) return;
            // Closing before removing pins keeps the large map's fade out of the pin cleanup.
            if (_mm.m_mode == Minimap.MapMode.Large) Close();
            // ToList takes a snapshot of the pins first, because RemovePin changes the list that
            // Except is reading.
            foreach (Minimap.PinData pin in Pins().Except(_before).ToList()) _mm.RemovePin(pin);
            _game.Tick(2);
            Assert.DoesNotContain(_game.LogSince(_log), l => l.StartsWith("Error"));
            // Anything written to the error text after the constructor's mark fails the test, even
            // when its assertions passed.
            Assert.Equal("", _game.Errors.ToString().Substring(_errors));
        }

        /// <summary>
        /// m_pins is read through Harmony's Traverse, so the tests see the Minimap's own live pin
        /// list rather than a copy of it.
        /// </summary>
        List<Minimap.PinData> Pins() => Traverse.Create(_mm).Field("m_pins").GetValue<List<Minimap.PinData>>();

        /// <summary>
        /// The game's per-type visibility array, indexed by (int)PinType; the filter chips switch
        /// these entries.
        /// </summary>
        bool[] Visible() => Traverse.Create(_mm).Field("m_visibleIconTypes").GetValue<bool[]>();

        MapView Open()
        {
            _game.Press(KeyCode.M);
            // 40 frames let the open fade finish before the mode is checked; the mod's MapView is
            // returned for its root and transforms.
            _game.Tick(40);
            Assert.Equal(Minimap.MapMode.Large, _mm.m_mode);
            // MapPatches.View is read only after the map has opened, once the mode is Large.
            return MapPatches.View;
        }

        /// <summary>
        /// M toggles the map, so Close is the same key press as Open followed by the same 40-frame
        /// wait.
        /// </summary>
        void Close()
        {
            _game.Press(KeyCode.M);
            _game.Tick(40);
        }

        // Where a world point shows on the screen over the open map.
        static Vector2 ScreenOf(MapView view, Vector3 world) =>
            RectTransformUtility.WorldToScreenPoint(null, view.MapRect.TransformPoint(view.WorldToLocal(world)));

        /// <summary>
        /// Places the pin relative to the player; the two flags passed are true and false, and the
        /// pins it adds are removed again by Dispose.
        /// </summary>
        Minimap.PinData AddPin(Vector3 offset, Minimap.PinType type, string name) =>
            _mm.AddPin(_player.transform.position + offset, type, name, true, false);

        [Fact]
        public void MapOverlayCountsAndFiltersPinsAndClosesWithItsFade()
        {
            // One named pin and one unnamed pin of the same type, so chip0 must count both and
            // show "2".
            AddPin(new Vector3(60, 0, 0), Minimap.PinType.Icon0, "Camp");
            AddPin(new Vector3(-60, 0, 40), Minimap.PinType.Icon0, "");
            MapView view = Open();
            Transform root = view.Root;
            Assert.True(root.gameObject.activeSelf);
            // The overlay's CanvasGroup is fully faded in; the precision of 2 allows for float
            // error in the fade.
            Assert.Equal(1f, root.GetComponent<CanvasGroup>().alpha, 2);
            // The game's large biome label has alpha 0 while the mod's overlay is open.
            Assert.Equal(0f, Screens.Alpha(_mm.m_biomeNameLarge.gameObject));
            Transform chip = Screens.Deep(root, "overlay/chip0");
            // The count is the last text under the chip, which holds the number of pins of that
            // type.
            Assert.Equal("2", chip.GetComponentsInChildren<TMP_Text>().Last().text);
            // Finds the one status text containing " · " and requires it to begin with the
            // localised day word and a space.
            Assert.StartsWith(LanlaNia.Core.Loc.Day + " ", root.GetComponentsInChildren<TMP_Text>().Select(t => t.text).First(t => t.Contains(" · ")));

            // A chip hides its pin type through the game's filter and keeps the choice in the config.
            try
            {
                Screens.Click(chip);
                _game.Tick(2);
                Assert.False(Visible()[(int)Minimap.PinType.Icon0]);
                // The hidden type is kept in the config as its index, "0" for Icon0; showing it
                // again empties the value. The finally block clears it whatever the outcome.
                Assert.Equal("0", Plugin.MapFilters.Value);
                Screens.Click(chip);
                _game.Tick(2);
                Assert.True(Visible()[(int)Minimap.PinType.Icon0]);
                Assert.Equal("", Plugin.MapFilters.Value);
            }
            finally { Plugin.MapFilters.Value = ""; }

            // The map key closes it after the fade, not at once.
            _game.Press(KeyCode.M);
            // Right after the key the mode is still Large and the view reports Closing; it becomes
            // Small only once the 30-frame fade has run.
            Assert.Equal(Minimap.MapMode.Large, _mm.m_mode);
            Assert.True(view.Closing);
            _game.Tick(30);
            Assert.Equal(Minimap.MapMode.Small, _mm.m_mode);
        }

        // Two clicks on the map image in the same moment, as a double-click.
        void DoubleClickMap(MapView view, Vector3 world)
        {
            // The mouse is moved first and given a frame, so both clicks land on the spot under
            // the world point.
            Input.MoveMouse(ScreenOf(view, world));
            _game.Tick();
            // Two clicks with no tick between them happen in the same moment, which the map takes
            // as a double-click.
            Screens.Click(_mm.m_mapImageLarge.transform);
            Screens.Click(_mm.m_mapImageLarge.transform);
            _game.Tick(2);
        }

        [Fact]
        public void PadPansTheMapAndAddsAndEditsAPinAtItsCentre()
        {
            // JoystickButton19 stands for the left stick pushed right, as the comment below
            // describes.
            const KeyCode A = KeyCode.JoystickButton0, B = KeyCode.JoystickButton1, StickRight = KeyCode.JoystickButton19;
            MapView view = Open();
            Transform dlg = Screens.Deep(view.Root, "pindlg");
            try
            {
                // The left stick pans the map east; A opens the pin dialog at its centre, A again saves.
                Input.Press(StickRight);
                // 20 frames of held stick pan the map far enough that the new pin lies more than
                // 100 units east of the player.
                _game.Tick(20);
                Input.Release(StickRight);
                // A opens the pin dialog at the map centre with the "new pin" title; a second A
                // saves it with the dialog's defaults.
                _game.Press(A);
                Assert.True(dlg.gameObject.activeSelf);
                Assert.Equal(LanlaNia.Core.Loc.NewPin, dlg.Find("t").GetComponent<TMP_Text>().text);
                _game.Press(A);
                _game.Tick(3);
                Assert.False(dlg.gameObject.activeSelf);
                Minimap.PinData pin = Pins().Except(_before).Single();
                // The pan moved the map centre east, so the saved pin's x is more than 100 beyond
                // the player's.
                Assert.True(pin.m_pos.x > _player.transform.position.x + 100f);

                // A on it again opens it to edit; B leaves it as it was.
                _game.Tick(15);
                // After 15 more frames the centre still rests on the new pin, so A opens it to
                // edit instead of making another.
                _game.Press(A);
                Assert.Equal(LanlaNia.Core.Loc.EditPin, dlg.Find("t").GetComponent<TMP_Text>().text);
                _game.Press(B);
                Assert.False(dlg.gameObject.activeSelf);
            }
            finally { _game.Press(KeyCode.RightShift); }
        }

        [Fact]
        public void PinDialogAddsAndEditsAPinWithItsIconColourAndCompassFlag()
        {
            MapView view = Open();
            Vector3 spot = _player.transform.position + new Vector3(80f, 0f, 50f);
            // The spot is 80 east and 50 north of the player, clicked twice on the large map
            // image.
            DoubleClickMap(view, spot);
            Transform dlg = Screens.Deep(view.Root, "pindlg");
            Assert.True(dlg.gameObject.activeSelf);
            Assert.Equal(LanlaNia.Core.Loc.NewPin, dlg.Find("t").GetComponent<TMP_Text>().text);

            // The typed name holds markup and a dollar sign; the saved name below shows each '<',
            // '>' and '$' turned into a space.
            Screens.Type(dlg.Find("name"), "Copper <b>$ridge</b>");
            // The icon button ic5 and swatch sw3 give, as asserted below, type Icon3, custom icon
            // 1 and colour 3; cmp sets the compass flag.
            Screens.Click(dlg.Find("ic5"));
            Screens.Click(dlg.Find("sw3"));
            Screens.Click(dlg.Find("cmp"));
            Screens.Click(dlg.Find("save"));
            _game.Tick(3);
            Assert.False(dlg.gameObject.activeSelf);
            Minimap.PinData pin = Pins().Single(p => p.m_name.StartsWith("Copper"));
            // "Copper <b>$ridge</b>" becomes "Copper  b  ridge /b ": each of the five special
            // characters is replaced one for one, so the length stays the same.
            Assert.Equal("Copper  b  ridge /b ", pin.m_name);
            Assert.Equal(Minimap.PinType.Icon3, pin.m_type);
            Assert.True(pin.m_save);
            // The map position is found from a screen point, so the pin may land up to 5 units
            // from the spot.
            Assert.True(Vector3.Distance(spot, pin.m_pos) < 5f);
            Assert.Equal(1, MapPins.CustomOf(pin.m_pos));
            Assert.Equal(3, MapPins.ColorOf(pin.m_pos));
            Assert.True(MapPins.OnCompass(pin.m_pos));
            // The saved entries take the form x:z:custom:flags, as the last test shows, so ":1:"
            // is the custom icon field of this pin.
            Assert.Contains(":1:", _player.m_customData[MapPins.Key]);
            // Drawn by the mod: the game's icon off, the mod's icon in the chosen colour.
            _game.Tick(3);
            // Once a pin has a custom look, the game's own icon element is off and the mod's
            // "sl/i" image takes the chosen colour.
            Assert.False(pin.m_iconElement.enabled);
            Assert.Equal(MapPins.PinColors[3], Screens.Deep(pin.m_uiElement, "sl/i").GetComponent<UnityEngine.UI.Image>().color);

            // A double-click on it edits it; the colour goes back to the kind's.
            DoubleClickMap(view, pin.m_pos);
            Assert.Equal(LanlaNia.Core.Loc.EditPin, dlg.Find("t").GetComponent<TMP_Text>().text);
            Assert.Equal(pin.m_name, dlg.Find("name").GetComponent<TMP_InputField>().text);
            Screens.Click(dlg.Find("sw0"));
            Screens.Click(dlg.Find("save"));
            _game.Tick(3);
            // Saving with swatch sw0 sets the colour back to 0 on the same position.
            Assert.Equal(0, MapPins.ColorOf(pin.m_pos));
            // The edit changed the existing pin rather than adding a second "Copper" pin.
            Assert.Single(Pins(), p => p.m_name.StartsWith("Copper"));

            // Removing the pin drops what the mod kept for it.
            _mm.RemovePin(pin);
            // Both lookups are by position, so after RemovePin the same coordinates show no custom
            // icon and no compass mark.
            Assert.Equal(0, MapPins.CustomOf(pin.m_pos));
            Assert.False(MapPins.OnCompass(pin.m_pos) && MapPins.IsMarked(pin.m_pos));
        }

        [Fact]
        public void CloseByPinsFoldIntoAClusterWhoseListFliesToOrRemovesAPin()
        {
            // The three pins lie within about 3 units of each other, close enough to fold into one
            // cluster.
            Vector3 at = _player.transform.position + new Vector3(120f, 0f, -90f);
            Minimap.PinData near = _mm.AddPin(at, Minimap.PinType.Icon1, "Hall", true, false);
            _mm.AddPin(at + new Vector3(2f, 0f, 1f), Minimap.PinType.Icon2, "Forge", true, false);
            _mm.AddPin(at + new Vector3(-1f, 0f, 3f), Minimap.PinType.Icon0, "Hearth", true, false);
            MapView view = Open();
            // 60 frames give the clustering time to run after the map opens before the count is
            // read.
            _game.Tick(60);
            Assert.Equal(1, MapPins.ClusterCount);
            Assert.Equal(3, MapPins.ClusterAt(0).Pins.Count);

            // A click on the pile lists its pins nearest first.
            Input.MoveMouse(ScreenOf(view, at));
            _game.Tick();
            Screens.Click(_mm.m_mapImageLarge.transform);
            _game.Tick(2);
            Transform list = Screens.Deep(view.Root, "pinlist");
            Assert.True(list.gameObject.activeSelf);
            Transform rows = Screens.Deep(list, "rows/content");
            string[] names = Enumerable.Range(0, 3).Select(i => rows.Find("r" + i).GetComponentInChildren<TMP_Text>().text).ToArray();
            // Both sides are sorted before comparing, so this checks which three rows are listed,
            // not their order.
            Assert.Equal(new[] { "Hall", "Forge", "Hearth" }.OrderBy(n => n), names.OrderBy(n => n));

            // Right-click forgets one; left-click flies the map to another and closes the list.
            Screens.Click(rows.Find("r2"), PointerEventData.InputButton.Right);
            _game.Tick(2);
            // The right-click removed one of the three pins, so two of these names remain.
            Assert.Equal(2, Pins().Count(p => p.m_name == "Hall" || p.m_name == "Forge" || p.m_name == "Hearth"));
            Screens.Click(rows.Find("r0"));
            _game.Tick(60);
            Assert.False(list.gameObject.activeSelf);
            // m_mapOffset is measured from the player, so flying to the cluster leaves it near at
            // minus the player's position, about (120, 0, -90).
            Vector3 offset = Traverse.Create(_mm).Field("m_mapOffset").GetValue<Vector3>();
            Assert.True(Vector3.Distance(offset, at - _player.transform.position) < 5f);
        }

        [Fact]
        public void LiveMarksFollowShipsAndPortalsHideOnClickAndLinkPortalPairs()
        {
            ZNetScene scene = ZNetScene.instance;
            Vector3 at = _player.transform.position;
            // A Karve ship and two wooden portals are spawned from the scene's prefabs; the
            // portals are 170 apart.
            GameObject ship = Object.Instantiate(scene.GetPrefab("Karve"), at + new Vector3(40f, 0f, 10f), Quaternion.identity);
            GameObject home = Object.Instantiate(scene.GetPrefab("portal_wood"), at + new Vector3(-50f, 0f, 20f), Quaternion.identity);
            GameObject away = Object.Instantiate(scene.GetPrefab("portal_wood"), at + new Vector3(-50f, 0f, -150f), Quaternion.identity);
            // Both portals get the same tag, "hearth", which is what pairs them and names their
            // pins.
            foreach (GameObject portal in new[] { home, away }) portal.GetComponent<ZNetView>().GetZDO().Set(ZDOVars.s_tag, "hearth");
            try
            {
                // 200 frames let the live marks scan the scene and add the ship pin and both
                // portal pins.
                _game.Tick(200);
                Minimap.PinData shipPin = Pins().Single(p => p.m_type == LiveMarks.PinShip);
                Assert.Equal(Localization.instance.Localize("$ship_karve"), shipPin.m_name);
                Assert.Equal(2, Pins().Count(p => p.m_type == LiveMarks.PinPortal && p.m_name == "hearth"));
                ship.transform.position += new Vector3(20f, 0f, 0f);
                _game.Tick(40);
                // After the ship moves 20 units, its pin's position equals the ship's exactly, not
                // approximately.
                Assert.Equal(ship.transform.position, shipPin.m_pos);

                // Pointing at a portal draws the line to its pair.
                MapView view = Open();
                Input.MoveMouse(ScreenOf(view, home.transform.position));
                _game.Tick(20);
                Transform line = Screens.Deep(view.Root, "portallinks/l0");
                // The unary bool on a Transform is Unity's null check: the line l0 must exist and
                // be active.
                Assert.True(line && line.gameObject.activeSelf);

                // A click on the ship's pin hides it for this character; the hidden chip's list
                // brings it back.
                Input.MoveMouse(ScreenOf(view, shipPin.m_pos));
                _game.Tick(2);
                Screens.Click(_mm.m_mapImageLarge.transform);
                _game.Tick(2);
                Assert.DoesNotContain(Pins(), p => p.m_type == LiveMarks.PinShip);
                // The hide list is kept on the character under HideKey, and a hidden ship is
                // stored with a leading "s".
                Assert.StartsWith("s", _player.m_customData[LiveMarks.HideKey]);
                // A right-click on chip11 opens the list of hidden marks, whose first row is the
                // ship.
                Screens.Click(Screens.Deep(view.Root, "overlay/chip11"), PointerEventData.InputButton.Right);
                _game.Tick(2);
                Transform rows = Screens.Deep(view.Root, "pinlist/rows/content");
                Assert.Equal(Localization.instance.Localize("$ship_karve"), rows.Find("r0").GetComponentInChildren<TMP_Text>().text);
                Screens.Click(rows.Find("r0"), PointerEventData.InputButton.Right);
                // Un-hiding the ship empties the hide list, so the key is removed and the scan
                // brings the pin back.
                _game.Tick(200);
                Assert.False(_player.m_customData.ContainsKey(LiveMarks.HideKey));
                Assert.Single(Pins(), p => p.m_type == LiveMarks.PinShip);
            }
            finally
            {
                // Destroying through ZNetScene and ticking 200 frames lets the scan drop every
                // live pin, which the check after the finally block requires.
                foreach (GameObject go in new[] { ship, home, away }) scene.Destroy(go);
                _player.m_customData.Remove(LiveMarks.HideKey);
                _game.Tick(200);
            }
            Assert.DoesNotContain(Pins(), p => LiveMarks.IsPin(p));
        }

        [Fact]
        public void OreScoutPinsAVeinInRangePingsItAndForgetsItOnAClick()
        {
            // A character that has found nothing yet enters the world with the ore scout on: the
            // world's copper vein and crypt entrance near the start are found from where it stands.
            _player.m_customData.Remove("TalmeVik.Ores");
            // Both ore keys are removed and the player logs out so the next world entry starts
            // with no finds.
            _player.m_customData.Remove("TalmeVik.Ores.World");
            Game.instance.Logout();
            _game.Tick(3);
            // The ore scout is turned on before re-entering, so the search runs on the new entry.
            Plugin.OreDetect.Value = true;
            _player = _game.EnterWorld();
            // Entering again makes a new Minimap; _mm is refreshed so the pin reads and Dispose
            // use it.
            _mm = Minimap.instance;
            // The test world holds exactly one Location, the crypt, so Single finds it or fails.
            Transform crypt = ((Location)Object.FindObjectsByType(typeof(Location), FindObjectsSortMode.None).Single()).transform;
            try
            {
                _game.Tick(120);
                Minimap.PinData entrance = Pins().Single(p => p.m_type == MapPins.Dungeon);
                Assert.Equal(crypt.transform.position, entrance.m_pos);
                string ore = LanlaNia.Core.Loc.Item("$item_copperore");
                Minimap.PinData pin = Pins().Single(p => p.m_type == MapPins.Ore);
                // The ore pin's name is the localised item name followed by " 100%".
                Assert.Equal(ore + " 100%", pin.m_name);
                // The stored ore entry holds "|0|" while the vein is known; after it is forgotten
                // the same field holds "|1|".
                Assert.Contains("|" + ore + "|0|", _player.m_customData["TalmeVik.Ores"]);

                // Each find is pinged with its name on the marker; the entrance, found last, holds it.
                Chat.WorldTextInstance ping = Chat.instance.WorldTexts.Single(w => w.m_type == Talker.Type.Ping);
                // Only the horizontal distance is compared, to three decimal places, since the
                // ping may sit at another height.
                Assert.Equal(0f, Utils.DistanceXZ(entrance.m_pos, ping.m_position), 3);
                // The ping marker's text starts with the entrance's name in bold.
                Assert.Contains(ping.m_gui.GetComponent<LanlaNia.Hud.PingMarker>().GetComponentsInChildren<TMP_Text>(), t => t.text.StartsWith("<b>" + entrance.m_name + "</b>"));

                // A click on its map pin forgets the vein for good.
                MapView view = Open();
                Input.MoveMouse(ScreenOf(view, pin.m_pos));
                _game.Tick(2);
                Screens.Click(_mm.m_mapImageLarge.transform);
                // 120 frames let the scout save the change and drop the ore pin.
                _game.Tick(120);
                Assert.DoesNotContain(Pins(), p => p.m_type == MapPins.Ore);
                Assert.Contains("|" + ore + "|1|", _player.m_customData["TalmeVik.Ores"]);
            }
            finally
            {
                // The finally block turns the scout off and removes both keys, so later world
                // entries find nothing.
                Plugin.OreDetect.Value = false;
                _player.m_customData.Remove("TalmeVik.Ores");
                _player.m_customData.Remove("TalmeVik.Ores.World");
            }
        }

        [Fact]
        public void PingsLiveForThePingTimeAndSinkWhileTheyShow()
        {
            // The ping time is set to 10 here; the finally block sets it back to 5.
            Plugin.PingTime.Value = 10f;
            Vector3 at = _player.transform.position + new Vector3(5f, 1f, 5f);
            try
            {
                // Talker ID 77 tags this ping so it can be told apart from others in WorldTexts.
                Chat.instance.OnNewChatMessage(null, 77L, at, Talker.Type.Ping, UserInfo.GetLocalUser(), "");
                _game.Tick();
                Chat.WorldTextInstance ping = Chat.instance.WorldTexts.Single(w => w.m_talkerID == 77L);
                Assert.NotNull(ping.m_gui.GetComponent<LanlaNia.Hud.PingMarker>());
                // The mod's PingMarker draws the ping, so the game's own text mesh is disabled.
                Assert.False(ping.m_textMeshField.enabled);
                _game.Tick(60 * 8);
                Assert.Contains(ping, Chat.instance.WorldTexts);
                // The test counts 480 ticks as 8 seconds: the ping has sunk 8 × 0.15 = 1.2 below
                // its starting height by then.
                Assert.Equal(at.y - 8f * 0.15f, ping.m_position.y, 1);
                _game.Tick(60 * 3);
                // After 180 more ticks, 11 seconds in all, the ping is past its 10 seconds and has
                // left WorldTexts.
                Assert.DoesNotContain(ping, Chat.instance.WorldTexts);
            }
            finally { Plugin.PingTime.Value = 5f; }
        }

        [Fact]
        public void CustomPinLooksComeBackWithTheCharacterAndBadEntriesAreSkipped()
        {
            // Icon 2 with colour 5 and the compass mark (flags 21), a broken entry, an icon out of
            // range whose flags still count (hidden from the compass, flags 2).
            _player.m_customData[MapPins.Key] = "100:-200:2:21;oops;7:8;300:400:9:2";
            // Logging out and entering again makes the pin set load from the string placed above.
            Game.instance.Logout();
            _game.Tick(3);
            Player again = _game.EnterWorld();
            try
            {
                Assert.Equal(2, MapPins.CustomOf(new Vector3(100f, 0f, -200f)));
                // A point 0.3 and 0.2 units off still finds the entry at (100, -200), so the
                // lookup has some tolerance.
                Assert.Equal(5, MapPins.ColorOf(new Vector3(100.3f, 0f, -199.8f)));
                Assert.True(MapPins.IsMarked(new Vector3(100f, 0f, -200f)));
                Assert.Equal(0, MapPins.CustomOf(new Vector3(300f, 0f, 400f)));
                // The entry with icon 9 gives custom icon 0, yet its flags 2 still mark it hidden
                // from the compass.
                Assert.True(MapPins.IsHidden(new Vector3(300f, 0f, 400f)));
                // The next change writes the set back without the broken entries.
                MapPins.SetColor(again, new Vector3(100f, 0f, -200f), 0);
                // Colour 0 turns flags 21 into 1, so the colour held 20 of them and the compass
                // mark 1; "oops" and "7:8" are dropped, and icon 9 is written as 0.
                Assert.Equal("100:-200:2:1;300:400:0:2", again.m_customData[MapPins.Key]);
            }
            finally
            {
                again.m_customData.Remove(MapPins.Key);
                // The key is removed first, so loading again leaves the in-memory set empty for
                // later tests.
                MapPins.Load(again);
            }
        }
    }
}
