/*
 * Detects the Artisan Mastery plugin at startup and sorts its map pins by icon name, remembering
 * the answer for each sprite. Pins of its navigation mark that have no type are given the vehicle
 * pin type. For a ship, it reports the anchor as down when the ship has the anchor child object
 * and the state value in its ZDO is nonzero. The last ship's lookups are kept so that repeated
 * calls for the same ship skip the transform search.
 */
using System.Collections.Generic;
using BepInEx.Bootstrap;
using LanlaNia.Map;
using UnityEngine;

namespace LanlaNia.Mods
{
    // Artisan Mastery support: its navigation mark is retyped as a vehicle pin,
    // its other marked pins are told apart by their icon, and the anchor state of
    // its ships is read from the ship's ZDO.
    public static class Artisan
    {
        public const string Guid = "Dreanegade.Artisan_Mastery";
        public const int PinMark = 1, PinFind = 2;

        private const string AnchorPath = "Upgrades/Anchor/AnchorToggle";

        public static bool On;

        private static readonly Dictionary<Sprite, int> Kinds = new Dictionary<Sprite, int>(8);
        private static Ship _ship;
        private static Transform _anchor;
        private static ZNetView _nview;

        public static void Probe()
        {
            // Probe must run before On is read, because On stays false until then.
            On = Chainloader.PluginInfos.ContainsKey(Guid);
            if (On) Plugin.Log.LogInfo("Artisan Mastery detected: its navigation mark joins the Vehicles pins, shipwrecks show on the compass, the galleon anchor shows on the ship HUD.");
        }

        public static int PinKind(Minimap.PinData pin)
        {
            Sprite icon = pin.m_icon;
            if (icon == null) return 0;
            // Each sprite is classified only once; 0 means the icon is not one of the plugin's
            // marked pins.
            if (Kinds.TryGetValue(icon, out int kind)) return kind;
            string name = icon.name;
            // "X_DO" containing "Navigation" gives PinMark, any other "_DO" name gives PinFind,
            // and a name without that suffix gives 0.
            kind = name.EndsWith("_DO", System.StringComparison.Ordinal)
                ? name.IndexOf("Navigation", System.StringComparison.Ordinal) >= 0 ? PinMark : PinFind
                : 0;
            Kinds[icon] = kind;
            return kind;
        }

        public static void Adopt(Minimap.PinData pin)
        {
            // Only untyped pins are retyped, so a pin that already has a type keeps it.
            if (pin.m_type == Minimap.PinType.None && PinKind(pin) == PinMark)
                pin.m_type = MapPins.Vehicle;
        }

        public static bool AnchorDown(Ship ship)
        {
            // Passing a different ship, or null, replaces the cached child and view; a null ship
            // caches nulls, so the method returns false.
            if (!ReferenceEquals(ship, _ship))
            {
                _ship = ship;
                _anchor = ship ? ship.transform.Find(AnchorPath) : null;
                _nview = ship ? ship.GetComponent<ZNetView>() : null;
            }
            if (!_anchor || !_nview || !_nview.IsValid()) return false;
            // A ship without the AnchorToggle child never reaches this read and counts as not
            // anchored.
            return _nview.GetZDO().GetInt(ZDOVars.s_state) != 0;
        }
    }
}
