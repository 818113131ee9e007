using System;
using System.Text;
using HarmonyLib;
using UnityEngine;
using Valheim.SettingsGui;

namespace LanlaNia.Core
{
    // Controller state for the whole game. Valheim's ZInput already detects the
    // device, so we read that instead of fighting it.
    public static class Pad
    {
        // --- device ----------------------------------------------------------

        static int    _frame = -1;
        static bool   _on;

        public static bool On
        {
            get
            {
                if (_frame != Time.frameCount)
                {
                    _frame = Time.frameCount;
                    // Cached per frame so the many callers in one frame share a single query. With
                    // no ZInput instance yet, the pad always reads as off.
                    _on    = ZInput.instance != null && ZInput.IsGamepadActive();
                }
                return _on;
            }
        }

        // --- label cache -----------------------------------------------------

        // Per action, the label plus which physical face it is. The face drives
        // the per-button tint; the label drives the text. Both go through here
        // because the lookup runs a string match per button and we want it once,
        // only when the device or the bindings actually change.
        enum Face { None, South, East, West, North }

        static int _psFrame = -1;
        static Glyph _glyph;
        static int _verKey  = -1;
        static readonly System.Collections.Generic.Dictionary<string, string> Labels = new System.Collections.Generic.Dictionary<string, string>(32);
        static readonly System.Collections.Generic.Dictionary<string, Face>   Faces  = new System.Collections.Generic.Dictionary<string, Face>(32);

        static bool _glyphs  = true;
        static bool _arrows  = true;
        static bool _navWas  = true;

        // Turns the EventSystem's navigation events off while a panel needs the
        // pad, and clears its selection so nothing it last selected reads the
        // presses. It is kept as a mask rather than a bool because every panel
        // that opens claims a bit, and only the LAST one to close gives the
        // navigation back.
        static int _navMask;
        /// <summary>
        /// The bit is one panel's claim. off=true sets it and off=false clears it. Clearing a bit
        /// that was never set leaves the mask as it was.
        /// </summary>
        public static void NavOff(int bit, bool off)
        {
            var es = UnityEngine.EventSystems.EventSystem.current;
            if (es == null) return;
            var next = off ? _navMask | bit : _navMask & ~bit;
            if (next != 0)
            {
                // The original flag is saved only on the first claim (mask going from 0 to
                // non-zero). A second panel must not save the already-forced false.
                if (_navMask == 0) _navWas = es.sendNavigationEvents;
                if (es.sendNavigationEvents) es.sendNavigationEvents = false;
                // Cleared on every call while any bit is held, so a selection made between calls
                // is dropped again.
                if (es.currentSelectedGameObject != null) es.SetSelectedGameObject(null);
            }
            else if (_navMask != 0) es.sendNavigationEvents = _navWas;
            // When the EventSystem is missing, the mask is not updated either. A claim made then
            // is lost, and so is a release.
            _navMask = next;
        }

        static bool _hooked;

        // --- labels ----------------------------------------------------------
        //
        // Work out what the bindings say for this device and print that, with
        // the fallback only for the action that is unbound or does not exist.
        // The names are New Input System control paths, e.g.
        //   <DualSenseGamepadHID>/buttonSouth   SOUTH

        public enum Btn
        {
            A, B, X, Y,          // South East West North
            LB, RB, LT, RT,
            LS, RS, View, Menu,  // Back, Start
        }

        // The game's action names, one per Btn, in the same order.
        static readonly string[] Names = new[]
        {
            "JoyButtonA", "JoyButtonB", "JoyButtonX", "JoyButtonY",
            "JoyLBumper", "JoyRBumper", "JoyLTrigger", "JoyRTrigger",
            "JoyLStick", "JoyRStick", "JoyBack", "JoyStart",
        };

        static readonly string[] Xbox    = { "A", "B", "X", "Y", "LB", "RB", "LT", "RT", "LS", "RS", "View", "Menu" };
        static readonly string[] Ps      = { "✕", "○", "□", "△", "L1", "R1", "L2", "R2", "L3", "R3", "Create", "Options" };
        static readonly string[] PsPlain = { "Cross", "Circle", "Square", "Triangle", "L1", "R1", "L2", "R2", "L3", "R3", "Create", "Options" };

        // Each device's own face colours. Keyed to the physical button the face
        // label came from, so a remapped A still reads green on an Xbox pad.
        static readonly Color XA = Palette.Hex(0x7FC26A), XB = Palette.Hex(0xE0786A),
                              XX = Palette.Hex(0x6FA8E0), XY = Palette.Hex(0xE6C77C);
        static readonly Color PCross   = Palette.Hex(0x8FB3E8);  // Blue
        static readonly Color PCircle  = Palette.Hex(0xE0786A);  // Red
        static readonly Color PSquare  = Palette.Hex(0xD99AC8);  // Pink
        static readonly Color PTri     = Palette.Hex(0x7FC2A8);  // Green

        public static string Name(Btn b) => Names[(int)b];

        // These read the button with the probe flag raised and put the flag
        // back afterwards.
        static bool DownRaw(string name)
        {
            // The previous value is restored rather than forced to false, so these calls can nest
            // inside code that already raised the probe.
            bool was = LanlaNia.Inv.CraftView.Probe;
            LanlaNia.Inv.CraftView.Probe = true;
            bool d = ZInput.GetButtonDown(name);
            LanlaNia.Inv.CraftView.Probe = was;
            return d;
        }

        public static bool Down(Btn b) => DownRaw(Names[(int)b]);
        public static bool Held(Btn b)
        {
            bool was = LanlaNia.Inv.CraftView.Probe;
            LanlaNia.Inv.CraftView.Probe = true;
            bool x = ZInput.GetButton(Names[(int)b]);
            LanlaNia.Inv.CraftView.Probe = was;
            return x;
        }

        // Swallow a press so the one underneath never also sees it. Call it the
        // instant a press is handled, before anything else can run.
        public static void Eat(Btn b) => ZInput.ResetButtonStatus(Names[(int)b]);

        // D-pad and left stick, as one direction.
        public static Vector2Int Dir()
        {
            // The checks run in the order left, right, up, down, and the first hit wins. Pressing
            // left and up together gives left only.
            if (DownRaw("JoyDPadLeft")  || DownRaw("JoyLStickLeft"))  return Vector2Int.left;
            if (DownRaw("JoyDPadRight") || DownRaw("JoyLStickRight")) return Vector2Int.right;
            if (DownRaw("JoyDPadUp")    || DownRaw("JoyLStickUp"))    return Vector2Int.up;
            if (DownRaw("JoyDPadDown")  || DownRaw("JoyLStickDown"))  return Vector2Int.down;
            return Vector2Int.zero;
        }

        public enum Glyph { Xbox, PlayStation, Switch }

        // Valheim's own verdict on what the layout is, checked once a frame.
        public static Glyph Glyphs
        {
            get
            {
                if (_psFrame == Time.frameCount) return _glyph;
                _psFrame = Time.frameCount;
                // CurrentGlyph respects the player's explicit GamepadLayout
                // pick. ConnectedGamepadTypeGlyphs is only the fallback.
                var g = ZInput.CurrentGlyph;
                // Any value other than the three known layouts (for example an automatic setting)
                // defers to the connected pad's type.
                if (g != GamepadGlyphs.Xbox && g != GamepadGlyphs.PS && g != GamepadGlyphs.Switch)
                    g = ZInput.ConnectedGamepadTypeGlyphs();
                // Anything that is not PS or Switch is treated as Xbox, which is also the default.
                _glyph = g == GamepadGlyphs.PS ? Glyph.PlayStation :
                         g == GamepadGlyphs.Switch ? Glyph.Switch :
                         Glyph.Xbox;
                return _glyph;
            }
        }

        public static bool PlayStation => Glyphs == Glyph.PlayStation;

        public static int Version { get { Sync(); return _version; } }
        static int _version;
        static int _rebinds;

        static void Sync()
        {
            if (!_hooked)
            {
                _hooked = true;
                // A rebind raises OnInputLayoutChanged; counting it lets the
                // version move so every label is rebuilt.
                ZInput.OnInputLayoutChanged += delegate { _rebinds++; };
            }

            // The key packs the layout, trigger swap and glyph family into base-4 digits, then
            // makes room for 12 bits of rebind count. For example, layout 2, swap on, PlayStation
            // (1) gives ((2*4+1)*4+1)*4096 + rebinds = 37*4096 + rebinds. The count wraps at 4096,
            // so exactly 4096 rebinds between two syncs would go unnoticed.
            int key = ((int)ZInput.InputLayout * 4 + (ZInput.SwapTriggers ? 1 : 0)) * 4 + (int)Glyphs;
            key = key * 4096 + (_rebinds & 4095);
            if (key == _verKey) return;
            _verKey = key;
            _version++;
            // Faces is cleared together with Labels. TintOf relies on LabelOf refilling both for
            // the same version.
            Labels.Clear();     // paths changed, so every label and face is stale
            Faces.Clear();
        }

        static int _watchOn = -1, _watchVer = -1;

        // Cheap once a frame, so call it from anywhere. Bumps the keyboard-glyph
        // version the moment the pad toggles OR the controller's version moves
        // (glyph layout change, rebind).
        public static void Watch()
        {
            int on = On ? 1 : 0;
            // While the pad is off, Version is not read. Its changes only count once the pad is
            // back, and the toggle itself bumps KeyVersion.
            int v  = on == 1 ? Version : _watchVer;
            if (on == _watchOn && v == _watchVer) return;
            _watchOn  = on;
            _watchVer = v;
            Plugin.KeyVersion++;
        }

        // --- text -----------------------------------------------------------

        public static string Chord(Btn a, Btn b) => Label(a) + "+" + Label(b);

        /// <summary>
        /// A null from LabelOf (unbound action, or a path FromPath does not know) falls back to the
        /// fixed table for the current family.
        /// </summary>
        public static string Label(Btn b) => LabelOf(Names[(int)b]) ?? Fallback(b);

        static string Fallback(Btn b)
        {
            // The three fallback tables follow Btn order. Switch uses the Xbox names here, unlike
            // FromPath.
            return !PlayStation ? Xbox[(int)b] : (PsGlyphs() ? Ps : PsPlain)[(int)b];
        }

        // The marks are a font glyph, not a sprite, so a font without them
        // would show tofu. Probed once.
        static bool _glyphsChecked;
        static bool PsGlyphs()
        {
            // No result is stored until the font has loaded. Before that, the default of true is
            // returned and the probe is retried on later calls.
            if (!_glyphsChecked && LanlaNia.Theme.Fonts.SemiBold != null)
            {
                _glyphsChecked = true;
                _glyphs = LanlaNia.Theme.Fonts.SemiBold.HasCharacters("✕○□△", out _, true, true);
            }
            return _glyphs;
        }

        // The action's binding as the New Input System spells it, e.g.
        // "<DualSenseGamepadHID>/buttonSouth".
        public static string PathOf(string action)
        {
            var zi = ZInput.instance;
            if (zi == null) return null;
            var d = zi.GetButtonDef(action);
            if (d == null) return null;
            // Reading the path can throw for some definitions, and the menu
            // calls this every frame.
            try { return d.GetActionPath(true); }
            catch (Exception) { return null; }
        }

        public static string LabelOf(string action)
        {
            Sync();
            // Null results are cached too, so an unbound action is not looked up again until the
            // version moves.
            if (Labels.TryGetValue(action, out var hit)) return hit;
            var path = PathOf(action);
            Face f = Face.None;
            var s = string.IsNullOrEmpty(path) ? null : FromPath(path, out f);
            Labels[action] = s;
            Faces[action]  = f;
            return s;
        }

        // The control name is the part after the device: "<Gamepad>/buttonSouth"
        // is SOUTH on every device family, which is what makes one face table
        // hold for Xbox, PlayStation and Switch at once.
        static string FromPath(string path, out Face face)
        {
            face = Face.None;
            int dev = path.IndexOf('/');
            // Only the first '/' is cut. Nested controls like "dpad/up" keep their inner slash,
            // which the cases below match on.
            string c = dev >= 0 ? path.Substring(dev + 1) : path;
            var g = Glyphs;
            bool ps = g == Glyph.PlayStation, sw = g == Glyph.Switch;
            bool psGlyphs = ps && PsGlyphs();

            switch (c)
            {
                case "buttonSouth":
                    // Only the four face buttons set a Face. Shoulders, sticks and the d-pad stay
                    // None and so get the neutral key colour.
                    face = Face.South; return ps ? (psGlyphs ? "✕" : "Cross")
                             : (sw ? "A" : "A");
                case "buttonEast":
                    face = Face.East;  return ps ? (psGlyphs ? "○" : "Circle")
                             : (sw ? "B" : "B");
                case "buttonWest":
                    face = Face.West;  return ps ? (psGlyphs ? "□" : "Square")
                             : (sw ? "X" : "X");
                case "buttonNorth":
                    face = Face.North; return ps ? (psGlyphs ? "△" : "Triangle")
                             : (sw ? "Y" : "Y");
                case "leftShoulder":  return ps ? "L1" : (sw ? "L" : "LB");
                case "rightShoulder": return ps ? "R1" : (sw ? "R" : "RB");
                case "leftTrigger":   return ps ? "L2" : (sw ? "ZL" : "LT");
                case "rightTrigger":  return ps ? "R2" : (sw ? "ZR" : "RT");
                case "leftStickPress":  return ps ? "L3" : (sw ? "LS" : "LS");
                case "rightStickPress": return ps ? "R3" : (sw ? "RS" : "RS");
                case "select": return ps ? "Create" : (sw ? "-" : "View");
                case "start":  return ps ? "Options" : (sw ? "+" : "Menu");
                case "touchpadButton": return "Touchpad";
                case "dpad/up":    return ArrowUp;
                case "dpad/down":  return ArrowDown;
                case "dpad/left":  return Arrows() ? "←" : "Left";
                case "dpad/right": return Arrows() ? "→" : "Right";
                case "dpad": return "D-pad";
                case "leftStick/up":
                case "leftStick/down":
                case "leftStick/left":
                case "leftStick/right":
                // All four stick directions collapse to the stick's own name, since a hint shows
                // the stick, not the direction.
                case "leftStick": return ps ? "L" : "LS";
                case "rightStick/up":
                case "rightStick/down":
                case "rightStick/left":
                case "rightStick/right":
                case "rightStick": return ps ? "R" : "RS";
            }
            // An unknown control name returns null, so the caller can fall back or print "?".
            return null;
        }

        // --- <sprite> ---------------------------------------------------------
        //
        // Hint texts carry <sprite name="..."> tags for gamepad buttons.
        // Translate those tags to text labels at display time.
        static readonly StringBuilder HintSb = new StringBuilder(64);
        static int _hintVer = -1;

        // --- arrows ----------------------------------------------------------
        //
        // The arrows are a font glyph, so they need the same font probe as ✕○□△.
        // "D-pad" and the plain words are the fallback for a font without them.

        static bool _arrowsChecked;
        static bool Arrows()
        {
            // Same lazy probe as PsGlyphs: until the font exists, this returns true and the arrows
            // are assumed.
            if (!_arrowsChecked && LanlaNia.Theme.Fonts.SemiBold != null)
            {
                _arrowsChecked = true;
                _arrows = LanlaNia.Theme.Fonts.SemiBold.HasCharacters("↑↓←→", out _, true, true);
            }
            return _arrows;
        }

        public static string UpDown    => Arrows() ? "↑↓" : "D-pad";
        public static string LeftRight => Arrows() ? "←→" : "D-pad";
        public static string ArrowUp   => Arrows() ? "↑" : "Up";
        public static string ArrowDown => Arrows() ? "↓" : "Down";

        public static float RightY() => ZInput.GetJoyRightStickY();

        // --- per-button tint -------------------------------------------------

        // Translated hints and their faces, per text, cleared whenever the
        // version moves.
        static readonly System.Collections.Generic.Dictionary<string, string>    Hints     = new System.Collections.Generic.Dictionary<string, string>(32);
        static readonly System.Collections.Generic.Dictionary<string, Face>      HintFaces = new System.Collections.Generic.Dictionary<string, Face>(32);

        public static Color Tint(Btn b) => TintOf(Names[(int)b]);
        public static Color TintOf(string action)
        {
            // Called only for its side effect. Without it, Faces could be empty after a version
            // change and every tint would be neutral.
            LabelOf(action);    // populates Faces for this version
            Faces.TryGetValue(action, out var f);
            return FaceTint(f);
        }

        static Color FaceTint(Face face)
        {
            // Switch stays monochrome.
            if (Glyphs == Glyph.Switch)
                return LanlaNia.Theme.TextStyles.Key.Color;
            bool ps = Glyphs == Glyph.PlayStation;
            switch (face)
            {
                case Face.South: return ps ? PCross  : XA;
                case Face.East:  return ps ? PCircle : XB;
                case Face.West:  return ps ? PSquare : XX;
                case Face.North: return ps ? PTri    : XY;
                default:         return LanlaNia.Theme.TextStyles.Key.Color;
            }
        }

        public static string FromHint(string text, out Color tint)
        {
            // The version folds in the device and the bindings, so one map is
            // right for the state.
            tint = LanlaNia.Theme.TextStyles.Key.Color;
            // Null or empty input is returned as is, and the tint stays the neutral key colour.
            if (string.IsNullOrEmpty(text)) return text;
            int ver = Version;
            if (ver != _hintVer)
            {
                _hintVer = ver;
                Hints.Clear();
                HintFaces.Clear();
            }
            // On a hit, the tint is worked out again from the cached face, since the family
            // decides the colour.
            if (Hints.TryGetValue(text, out var hit)) { tint = FaceTint(HintFaces[text]); return hit; }

            SpriteMap();
            var sb = HintSb;
            Face one = Face.None;
            int  sprites = 0;
            sb.Length = 0;

            for (int i = 0; i < text.Length;)
            {
                int tag = text.IndexOf("<sprite", i, StringComparison.Ordinal);
                if (tag < 0) { sb.Append(text, i, text.Length - i); break; }
                sb.Append(text, i, tag - i);

                var end = text.IndexOf('>', tag);
                // An unterminated tag ends the output at the text before it and is not cached any
                // differently.
                if (end < 0) break;              // unterminated: drop the rest

                string label = null;
                int nm = text.IndexOf("name=\"", tag, StringComparison.Ordinal);
                // The name attribute must sit inside this tag. nm < end keeps it from taking a
                // name from a later tag.
                if (nm >= 0 && nm < end)
                {
                    nm += 6;
                    int q = text.IndexOf('"', nm);
                    if (q > nm && q < end && _sprites.TryGetValue(text.Substring(nm, q - nm), out var ctrl))
                    {
                        Face f;
                        // Tint follows the physical button, the label follows
                        // the device.
                        label = FromPath("<Gamepad>/" + ctrl.Replace('_', '/'), out f);
                        if (f != Face.None) { one = f; ++sprites; }
                    }
                }
                // A tag that cannot be resolved prints "?" so the gap stays visible.
                sb.Append(label ?? "?");

                i = end + 1;
            }

            var r = sb.ToString().Trim();

            // One tint per run, so a row with two different presses in it cannot
            // be tinted at all, and one with none must not borrow SOUTH's.
            if (sprites != 1) one = Face.None;
            Hints[text] = r;
            HintFaces[text] = one;
            tint = FaceTint(one);
            return r;
        }

        // sprite name -> control name, inverted from ZInput's gamepad sprite
        // map once.
        static System.Collections.Generic.Dictionary<string, string> _sprites;

        static void SpriteMap()
        {
            if (_sprites != null) return;

            _sprites = new System.Collections.Generic.Dictionary<string, string>(96);
            var f = HarmonyLib.AccessTools.Field(typeof(ZInput), "s_gamepadSpriteMap");
            // The private field is read by reflection. If it is missing or has another type,
            // _sprites stays empty (not null), so there is no retry and every tag prints "?".
            if (!(f?.GetValue(null) is System.Collections.Generic.Dictionary<string, System.Collections.Generic.Dictionary<string, string>> all))
                return;

            foreach (var sheet in all)
                foreach (var kv in sheet.Value)
                    _sprites[kv.Value] = sheet.Key;
        }
    }
}
