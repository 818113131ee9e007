// Artisan Mastery: its navigation mark joins the vehicle pins, its shipwreck finds show on the
// compass, and the anchor it fits on ships shows on the ship HUD.
using System.Collections.Generic;
using System.Linq;
using ArtisanMastery;
using HarmonyLib;
using LanlaNia.Hud;
using LanlaNia.Map;
using UnityEngine;
using Xunit;

namespace TalmeVikUI.Tests
{
    [Collection("game")]
    public class ArtisanTests
    {
        readonly GameFixture _game;
        readonly Player _player;
        /// <summary>
        /// Each test enters the world and places its objects relative to the player.
        /// </summary>
        public ArtisanTests(GameFixture game) { _game = game; _player = game.EnterWorld(); }

        /// <summary>
        /// Reads the minimap's private pin list through Traverse. It is the live list, so pins
        /// added or removed later show up in it.
        /// </summary>
        List<Minimap.PinData> Pins() => Traverse.Create(Minimap.instance).Field("m_pins").GetValue<List<Minimap.PinData>>();

        /// <summary>
        /// A bare object carrying only the one component, placed at the given point.
        /// </summary>
        static T Place<T>(string name, Vector3 at) where T : Component
        {
            var go = new GameObject(name);
            go.transform.position = at;
            return go.AddComponent<T>();
        }

        [Fact]
        public void NavigationMarkBecomesAVehiclePin()
        {
            var mark = Place<NavigationMark>("navigation_mark", _player.transform.position + new Vector3(40f, 0f, 40f));
            try
            {
                _game.Tick(2);
                // Single requires exactly one pin with the navigation icon, so a duplicated pin
                // fails the test.
                Minimap.PinData pin = Pins().Single(p => p.m_icon == ArtisanMasteryPlugin.NavigationIcon);
                Assert.Equal(MapPins.Vehicle, pin.m_type);
            }
            finally
            {
                // The mark is destroyed and two ticks let its pin go before the next test.
                Object.Destroy(mark.gameObject);
                _game.Tick(2);
            }
        }

        [Fact]
        public void ShipwreckFindShowsOnTheCompass()
        {
            // The wreck goes 20 units straight ahead of the player, where the compass can show it.
            Vector3 at = _player.transform.position + _player.transform.forward * 20f;
            var wreck = Place<Shipwreck>("shipwreck", at);
            try
            {
                _game.Tick(20);
                Minimap.PinData pin = Pins().Single(p => p.m_icon == ArtisanMasteryPlugin.WreckIcon);
                // The wreck pin has type None, yet the compass's private _pinData array must still
                // contain that same pin object.
                Assert.Equal(Minimap.PinType.None, pin.m_type);
                var shown = Traverse.Create(Traverse.Create(typeof(HudRoot)).Field("_compass").GetValue()).Field("_pinData").GetValue<Minimap.PinData[]>();
                Assert.Contains(pin, shown);
            }
            finally
            {
                Object.Destroy(wreck.gameObject);
                // Any pins still carrying the wreck icon are removed by hand, so later Single
                // lookups start from none.
                foreach (var p in Pins().Where(p => p.m_icon == ArtisanMasteryPlugin.WreckIcon).ToList()) Minimap.instance.RemovePin(p);
                _game.Tick(20);
            }
        }

        [Fact]
        public void AnchorDownShowsOnTheShipHud()
        {
            // A Karve is spawned 1.5 units beside the player, and its control position is set to
            // its own transform.
            GameObject ship = Object.Instantiate(ZNetScene.instance.GetPrefab("Karve"), _player.transform.position + new Vector3(1.5f, 0f, 0f), Quaternion.identity);
            ship.GetComponent<Ship>().m_controlGuiPos = ship.transform;
            // The ship HUD's private _anchor mark is read before control starts, and it is
            // expected hidden while the anchor is up.
            var anchor = Traverse.Create(HudRoot.Ship).Field("_anchor").GetValue<Component>();
            try
            {
                _player.StartShipControl(ship.GetComponent<Ship>());
                _game.Tick(2);
                Assert.False(anchor.gameObject.activeSelf);
                // Interacting with the AnchorToggle under Upgrades/Anchor lowers the anchor, which
                // should show the mark.
                ship.transform.Find("Upgrades/Anchor/AnchorToggle").GetComponent<AnchorToggle>().Interact(_player, false, false);
                _game.Tick(2);
                Assert.True(anchor.gameObject.activeSelf);
            }
            finally
            {
                // Ship control is stopped before the ship is destroyed.
                _player.StopShipControl();
                Object.Destroy(ship);
                _game.Tick();
            }
        }
    }
}
