/*
 * Builds and drives two sailing HUD widgets: a control disc near the helm showing rudder, speed
 * notches and anchor, and a wind ring showing sail drive and wind intensity. It also provides
 * static snapping and rulers for equal gaps between dragged rectangles. The constructor creates
 * every element hidden; each frame Tick decides whether the views show (a controlled ship or an
 * editor demo), resets cached readouts when that changes, and then touches only elements whose
 * cached value differs. ApplyCtrl and ApplyWind fade the game's own ship HUD through CanvasGroups
 * while the matching custom view is enabled. Place puts the disc at the projected helm point and
 * records it for HelmAt.
 */
using System.Collections.Generic;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using LanlaNia.Components;
using LanlaNia.Core;
using LanlaNia.Theme;
using LanlaNia.Mods;

namespace LanlaNia.Hud
{
    // The ship pair. Control: a dark disc in the gold ring with the wheel turn, anchor, sail
    // notches and Back marker. Wind: zone ring, percentage readout, gust readout and bow notch.

    public sealed class ShipView
    {
        public RectTransform Ctrl => _ctrl;
        public RectTransform Wind => _wind;
        public bool CtrlShown => _ctrlShown;
        public bool WindShown => _windShown;

        /// <summary>
        /// Reports the last helm screen point found by Place. Returns false when there is no view,
        /// the projection failed or the layout is user-placed; px is then default if there is no
        /// view.
        /// </summary>
        public static bool HelmAt(out Vector2 px)
        {
            var s = HudRoot.Ship;
            px = s?._helmPx ?? default; return s != null && s._helmOk;
        }

        /// <summary>
        /// Size is the control box; the disc and rudder arc inside it use two thirds of it, i.e.
        /// 64.
        /// </summary>
        const float Size = 96, SS = 2;
        /// <summary>
        /// Diameter of the wind view and of every ring drawn in it.
        /// </summary>
        public const float Ring = 84;
        const float Track = 5;
        readonly global::Hud _hud;
        readonly RectTransform _ctrl, _wind, _windRing, _pulseRt, _pctRt, _notchRt;
        readonly Image _arc, _helm, _back, _anchor, _pulse, _flashImg;
        readonly TextMeshProUGUI _pct, _sub, _gust;
        readonly CanvasGroup _group;
        readonly Image[] _chev = new Image[3];
        /// <summary>
        /// A value of -1 means nothing is drawn yet, so the next comparison always refreshes the
        /// element.
        /// </summary>
        int _gustShown = -1, _zone = -1, _pctShown = -1;
        bool _anchored, _ctrlOn = true, _windOn = true;
        /// <summary>
        /// _top -1 makes the first SetTop apply, _fs -1 means no smoothed drive yet, and _pulseT 1
        /// means the pulse is idle.
        /// </summary>
        float _top = -1, _fs, _pop, _sail, _pulseT = 1, _flash;
        Color _pulseColor;
        /// <summary>
        /// Holds the speed setting as an int; -1 forces a redraw, and Demo writes 2 to keep its own
        /// notches.
        /// </summary>
        int _speed = -1;
        string _lang;
        CanvasGroup _vanilla, _vanillaWind;
        bool _shown, _ctrlShown, _windShown;
        Canvas _canvas;
        Vector2 _helmPx; bool _helmOk;

        static Sprite _tri;
        /// <summary>
        /// Draws a triangle sprite once and caches it in a static field. Each pixel is shaded from
        /// its signed distance to the three edges.
        /// </summary>
        static Sprite Tri()
        {
            if (_tri) return _tri;
            int W = 52, H = 44;
            // This local Ring shadows the constant and is the inset of the vertices from the
            // texture edges; Aa is the rim width in pixels.
            float Ring = 6, Aa = 4f;
            var vx = new[] { Ring, W - Ring, W * 0.5f };
            // Texture rows start at the bottom, so the apex on row 6 is at the bottom and the
            // sprite points down.
            var vy = new[] { H - Ring, H - Ring, Ring };
            float cx = (vx[0] + vx[1] + vx[2]) / 3f, cy = (vy[0] + vy[1] + vy[2]) / 3f;
            var nx = new float[3]; var ny = new float[3]; var ox = new float[3]; var oy = new float[3];
            for (int i = 0; i < 3; i++)
            {
                int j = (i + 1) % 3;
                float dx = vx[j] - vx[i], dy = vy[j] - vy[i]; float L = Mathf.Sqrt(dx * dx + dy * dy);
                // (a, b) is a unit normal of edge i to j.
                float a = dy / L, b = -dx / L;
                // Flips the normal when it points toward the centroid, so every normal faces
                // outward.
                if (a * ((vx[i] + vx[j]) * 0.5f - cx) + b * ((vy[i] + vy[j]) * 0.5f - cy) < 0) { a = -a; b = -b; }
                nx[i] = a; ny[i] = b; ox[i] = vx[i]; oy[i] = vy[i];
            }
            Color dim = new Color(1f, 0.953f, 0.839f, 1), rim = new Color(0.04f, 0.035f, 0.027f, 1);
            var px = new Color[W * H];
            for (int y = 0; y < H; y++) for (int x = 0; x < W; x++)
            {
                float d = float.MinValue;
                // The largest of the three edge distances is the signed distance to the triangle:
                // negative inside, positive outside.
                for (int i = 0; i < 3; i++) { float e = (x + .5f - ox[i]) * nx[i] + (y + .5f - oy[i]) * ny[i]; if (e > d) d = e; }
                // Alpha is 1 more than half a pixel inside and fades to 0 over one pixel at the
                // edge.
                float shape = Mathf.Clamp01(0.5f - d);
                // Pixels deeper than Aa take the pale fill and pixels near the edge take the dark
                // rim. For example, d = -2 gives a rim colour and d = -6 a fill colour.
                float stroke = Mathf.Clamp01(0.5f - (d + Aa));
                var c = Color.Lerp(rim, dim, stroke); c.a = shape;
                px[y * W + x] = c;
            }
            var t = new Texture2D(W, H, TextureFormat.RGBA32, false); t.filterMode = FilterMode.Bilinear; t.wrapMode = TextureWrapMode.Clamp;
            // Uploads the pixels without mipmaps and drops the CPU copy, so the texture can't be
            // read back.
            t.SetPixels(px); t.Apply(false, true);
            _tri = Sprite.Create(t, new Rect(0, 0, W, H), new Vector2(0.5f, 0.5f), 100);
            return _tri;
        }
        public bool Shown => _shown;

        /// <summary>
        /// Lowers the wind view to sit below the given top. NotchRoom leaves space for the bow
        /// notch above the ring; an unchanged value is skipped.
        /// </summary>
        public void SetTop(float top)
        {
            if (top == _top) return;
            _top = top;
            _wind.anchoredPosition = new Vector2(_wind.anchoredPosition.x, -top - NotchRoom);
        }

        public ShipView(RectTransform layer, RectTransform windLayer, global::Hud hud)
        {
            _hud = hud;
            _ctrl = Ui.Center(layer, "ctrl", 0, 0, Size, Size);
            Ui.Icon(_ctrl, "disc", Skin.Circle(128, Disc.Scaled(2)), Color.white, 0.5f, 0.5f, 0, 0, Size * 2 / 3);
            _arc = Ui.Icon(_ctrl, "arc", Skin.Circle(128, new BoxStyle(0, Palette.Clear, Palette.Gold, 6)), Color.white, 0.5f, 0.5f, 0, 0, Size * 2 / 3);
            _arc.type = Image.Type.Filled;
            _arc.fillMethod = Image.FillMethod.Radial360;
            // Origin 2 of a Radial360 fill is the top, so rudder fill grows from twelve o'clock.
            _arc.fillOrigin = 2;
            _arc.fillAmount = 0;
            _helm = Ui.Icon(_ctrl, "helm", Icons.Get("helm"), Palette.Gold, 0.5f, 0.5f, 0, 0, 34);
            _anchor = Ui.Icon(_ctrl, "anchor", Icons.Get("anchor"), Palette.Gold, 0.5f, 0.5f, 0, 0, 30);
            _anchor.gameObject.SetActive(false);
            for (int i = 0; i < 3; i++)
            {
                // Three speed notches stacked upward at 40, 51 and 62; the Back marker below gets
                // the opposite rotation.
                _chev[i] = Ui.Icon(_ctrl, "c" + i, Icons.Get("chevr"), Palette.Gold, 0.5f, 0.5f, 0, 40 + i * 11, 16);
                _chev[i].rectTransform.localRotation = Quaternion.Euler(0, 0, 90);
            }
            _back = Ui.Icon(_ctrl, "back", Icons.Get("chevr"), Palette.Gold, 0.5f, 0.5f, 0, -40, 16);
            _back.rectTransform.localRotation = Quaternion.Euler(0, 0, -90);
            // Stays hidden until Show activates it.
            _ctrl.gameObject.SetActive(false);
            // The wind view lives on its own layer below the minimap.
            _wind = Ui.TR(windLayer, "wind", 100, MinimapView.Bottom + 16, Ring, Ring);
            _group = Ui.Group(_wind);
            Ui.Icon(_wind, "base", Skin.Circle(168, new BoxStyle(0, Palette.Rgba(14, 11, 9, .8f), Palette.Rgba(214, 178, 110, .18f), 3)), Color.white, 0.5f, 0.5f, 0, 0, Ring);
            _pulseRt = Ui.Center(_wind, "pulse", 0, 0, Ring, Ring);
            // The pulse ring starts clear and inactive; Tick tints, scales and hides it.
            _pulse = Ui.Img(_pulseRt, Skin.Circle(168, new BoxStyle(0, Palette.Clear, Color.white, 6)), Palette.Clear);
            _pulseRt.gameObject.SetActive(false);
            _windRing = Ui.Center(_wind, "ring", 0, 0, Ring, Ring);
            // The zone ring; Tick rotates this parent each frame by the wind angle.
            Ui.Icon(_windRing, "arc", Skin.WindZones(168, 10, Dead, Good, Ideal), Color.white, 0.5f, 0.5f, 0, 0, Ring);
            // A white copy of the zone ring used as a flash overlay; its colour stays clear until
            // a zone change.
            _flashImg = Ui.Icon(_windRing, "flash", Skin.WindZones(168, 10, Color.white, Color.white, Color.white), Palette.Clear, 0.5f, 0.5f, 0, 0, Ring);
            var f = TextStyle.SemiBold(21, Ideal, 0);
            // The percentage, thrust label and gust lines stack 11 units apart.
            _pct = Ui.Label(_wind, "pct", f, 0.5f, 0, 412 - 371, 70, TextAlignmentOptions.Top);
            _pctRt = _pct.rectTransform;
            var s = TextStyle.SemiBold(9, Palette.Rgba(169, 156, 134, 0.85f), 1.5f);
            _sub = Ui.Label(_wind, "sub", s, 0.5f, 0, 412 - 360, 70, TextAlignmentOptions.Top); _sub.fontStyle = FontStyles.UpperCase;
            var g = TextStyle.SemiBold(9, Palette.Rgba(169, 156, 134, 0.6f), 1);
            _gust = Ui.Label(_wind, "gust", g, 0.5f, 0, 412 - 349, 70, TextAlignmentOptions.Top); _gust.fontStyle = FontStyles.UpperCase;
            _notchRt = Ui.Center(_wind, "bow", 0, 51, 26, 22);
            Ui.Img(_notchRt, Tri(), Color.white);
            _wind.gameObject.SetActive(false);
        }

        public void ApplyCtrl(bool on) { _ctrlOn = on; Vanilla(); }
        public void ApplyWind(bool on) { _windOn = on; Vanilla(); }

        /// <summary>
        /// Hides the game's ship HUD while the custom control is on, and its wind indicator while
        /// the custom wind view is on. Each CanvasGroup is found or added once and cached. Nothing
        /// changes when the game's root is missing.
        /// </summary>
        void Vanilla()
        {
            var view = _hud.m_shipHudRoot;
            if (!view) return;
            if (_vanilla == null) _vanilla = view.GetComponent<CanvasGroup>() ?? view.AddComponent<CanvasGroup>();
            _vanilla.alpha = _ctrlOn ? 0 : 1;
            _vanilla.blocksRaycasts = !_ctrlOn;
            var wd = _hud.m_shipWindIndicatorRoot;
            if (wd)
            {
                if (_vanillaWind == null) _vanillaWind = wd.GetComponent<CanvasGroup>() ?? wd.gameObject.AddComponent<CanvasGroup>();
                // Lets the game's wind indicator stay visible when only the custom control is on,
                // even though an enclosing group such as the one above has zero alpha.
                _vanillaWind.ignoreParentGroups = _ctrlOn && !_windOn;
                _vanillaWind.alpha = _windOn ? 0 : 1;
            }
            // With both views off, clearing _shown makes the next Tick see a change and reset
            // every cache.
            if (!_ctrlOn && !_windOn && _shown) { _shown = false; _ship = null; }
            Show();
        }

        /// <summary>
        /// Each view shows only if the pair is wanted and that view is enabled. SetActive is called
        /// only when the result changes.
        /// </summary>
        void Show()
        {
            bool cs = _shown && _ctrlOn, ws = _shown && _windOn;
            if (cs != _ctrlShown) { _ctrlShown = cs; _ctrl.gameObject.SetActive(cs); }
            if (ws != _windShown) { _windShown = ws; _wind.gameObject.SetActive(ws); }
        }

        Ship _ship;

        /// <summary>
        /// Runs only while the control disc is visible. A user-placed layout leaves the disc where
        /// it is and makes HelmAt fail.
        /// </summary>
        public void Place()
        {
            if (!_shown || !_ctrlShown) return;
            var e = Prefs.Ship;
            if (e.Placed) { _helmOk = false; return; }
            var maincam = Utils.GetMainCamera();
            var cam = HudPlace.Cam(ref _canvas, _ctrl);
            var parent = (RectTransform)_ctrl.parent;
            Vector2 sp;
            if (_ship && maincam)
            {
                var p = Utils.WorldToScreenPointScaled(maincam, _ship.m_controlGuiPos.position);
                // A negative z means the helm is behind the camera, so the last placement is kept.
                if (p.z < 0) { _helmOk = false; return; }
                // Moves the disc to the projected point and reads its centre back in canvas-camera
                // screen space.
                _ctrl.position = p; sp = HudPlace.Center(_ctrl, cam);
            }
            else sp = new Vector2(Screen.width * 0.5f, Screen.height * 0.360f);
            _helmPx = sp; _helmOk = true;
            // The glue offset is a fraction of screen height; GlueX 0.1 on a 1080 px screen shifts
            // it 108 px.
            if (e.OnHelm) sp += new Vector2(e.GlueX.Value, e.GlueY.Value) * Screen.height;
            if (RectTransformUtility.ScreenPointToWorldPointInRectangle(parent, sp, cam, out var w)) _ctrl.position = w;
        }

        /// <summary>
        /// Shows a fixed preview with two notches, the ring at 210 degrees, 60 percent gust, no
        /// rudder arc and full opacity.
        /// </summary>
        void Demo()
        {
            if (_speed != 2)
            {
                _speed = 2;
                for (int i = 0; i < 3; i++) { _chev[i].gameObject.SetActive(i < 2); _chev[i].color = Palette.Gold; }
                _back.gameObject.SetActive(false);
            }
            _windRing.localRotation = Quaternion.Euler(0, 0, 210);
            if (_gustShown != 60) { _gustShown = 60; _gust.SetText(Loc.ShipWind, 60f); }
            if (_arc.enabled) _arc.enabled = false;
            if (_group.alpha != 1) _group.alpha = 1;
        }

        public void Tick(Player player, float dt)
        {
            // Shown while steering a ship, or as a demo in the layout editor when no ship
            // is controlled.
            var ship = player.GetControlledShip();
            bool demo = ship == null && (HudEditor.Demo(Prefs.Ship) || HudEditor.Demo(Prefs.Wind));
            bool want = ship != null || demo;
            _ship = ship;
            if (want != _shown)
            {
                // Visibility changed, so every cache is reset and all readouts redraw with no zone
                // pulse left over.
                _shown = want; Show(); _speed = -1; _zone = -1; _pctShown = -1; _gustShown = -1; _fs = -1; _pop = 0; _flash = 0; _flashImg.color = Palette.Clear;
                _pulseT = 1; _pulseRt.gameObject.SetActive(false);
                if (want) Place();
            }
            if (!want) return;
            // In the demo there is no ship to follow, so the disc is re-placed every frame.
            if (demo) Place();
            // A language change rewrites the thrust label and forces the gust text to refresh.
            if (_lang != Loc.Stamp) { _lang = Loc.Stamp; _sub.text = Loc.ShipThrust; _gustShown = -1; }
            if (demo) { Demo(); return; }

            // The anchor icon replaces the helm wheel when Artisan reports the anchor down.
            bool drop = Artisan.On && Artisan.AnchorDown(ship);
            if (drop != _anchored) { _anchored = drop; _anchor.gameObject.SetActive(drop); _helm.gameObject.SetActive(!drop); }
            var speed = ship.GetSpeedSetting();
            if ((int)speed != _speed)
            {
                _speed = (int)speed;
                // Slow, Half and Full light 1, 2 and 3 notches; any other setting, including Back,
                // lights none.
                int notches = speed switch { Ship.Speed.Slow => 1, Ship.Speed.Half => 2, Ship.Speed.Full => 3, _ => 0 };
                var col = speed == Ship.Speed.Full ? Palette.Hex(0xE0B53F, 1) : Palette.Gold;
                for (int i = 0; i < 3; i++) { _chev[i].gameObject.SetActive(i < notches); _chev[i].color = col; }
                _back.gameObject.SetActive(speed == Ship.Speed.Back);
            }
            var r = ship.GetRudder();
            float rv = ship.GetRudderValue();
            // The wheel turns only while the rudder can still move in the input direction, at 200
            // degrees per second. For example, r = 1 and dt = 0.02 turn it -4 degrees.
            if (r > 0 && rv < 1 || r < 0 && rv > -1) { _helmAngle -= r * 200 * dt; _helm.rectTransform.localRotation = Quaternion.Euler(0, 0, _helmAngle); }
            bool show = Mathf.Abs(rv) >= 0.02f;
            if (_arc.enabled != show) _arc.enabled = show;
            // Full rudder fills a quarter circle, on the side of the rudder's sign. For example,
            // rv = -0.5 gives 0.125 counter-clockwise.
            if (show) { _arc.fillClockwise = rv > 0; _arc.fillAmount = Mathf.Abs(rv) * 0.25f; }
            float wa = ship.GetWindAngle();
            _windRing.localRotation = Quaternion.Euler(0, 0, wa + 180);
            var env = EnvMan.instance;
            float wi = env ? env.GetWindIntensity() : 1;
            // Drive is scaled by wind intensity from 25% to 100%; with wi = 0 and drive 0.8, fs =
            // 0.2.
            float fs = Drive(ship, env) * Mathf.Lerp(0.25f, 1, wi);
            bool sail = speed == Ship.Speed.Half || speed == Ship.Speed.Full;
            int g = Mathf.RoundToInt(wi * 100);
            if (g != _gustShown) { _gustShown = g; _gust.SetText(Loc.ShipWind, (float)g); }
            // Eases toward 1 in about a third of a second when Half or Full is set. The wind
            // view's alpha follows from 0.7 to 1.
            _sail = Mathf.MoveTowards(_sail, sail ? 1 : 0, dt * 3);
            var ga = Mathf.Lerp(0.7f, 1, _sail);
            if (_group.alpha != ga) _group.alpha = ga;
            // Exponential smoothing at rate 8 per second, independent of frame rate. The first
            // frame after a reset takes fs directly.
            _fs = _fs < 0 ? fs : Mathf.Lerp(_fs, fs, 1 - Mathf.Exp(-8 * dt));
            // Zones use the raw drive: up to 0.02 is dead, 0.93 and above is ideal, anything
            // between is good.
            int zone = fs <= 0.02f ? 0 : fs >= 0.93f ? 2 : 1;
            var prim = ZoneColor(_fs);
            if (zone != _zone)
            {
                // The first zone after a reset is only recorded, so showing the view never pulses.
                bool first = _zone < 0;
                _zone = zone;
                if (!first)
                {
                    _pulseT = 0f;
                    _pulseColor = zone == 2 ? Ideal : zone == 0 ? Dead : Good;
                    _pulseRt.gameObject.SetActive(true);
                    _pop = 1; _flash = 1;
                }
            }
            int rounded = Mathf.RoundToInt(_fs * 100);
            // The percentage comes from the smoothed value, so the text lags the zone slightly.
            if (rounded != _pctShown) { _pctShown = rounded; _pct.SetText("{0}%", (float)rounded); }
            if (_pct.color != prim) _pct.color = prim;
            if (_flash > 0)
            {
                // The flash fades over 0.5 s; squaring its alpha makes the fade quicker at the
                // start.
                _flash = Mathf.Max(0, _flash - dt / 0.5f);
                var fc = _pulseColor; fc.a = _flash * _flash;
                _flashImg.color = fc;
            }
            if (_pop > 0)
            {
                _pop = Mathf.Max(0, _pop - dt / 0.5f);
                // A brief swell that returns to 1; at _pop = 0.5 the scale is 1 + 1 * 0.35 * 0.5 =
                // 1.175.
                float s = 1 + Mathf.Sin((1 - _pop) * Mathf.PI) * 0.35f * _pop;
                var v = new Vector3(s, s, 1);
                _pctRt.localScale = v; _notchRt.localScale = v;
            }
            if (_pulseT < 1)
            {
                _pulseT = Mathf.Min(1, _pulseT + dt / 0.9f);
                // Ease-out cubic over 0.9 s: the ring grows to 1.7 times and fades, then is
                // deactivated.
                float e = 1 - (1 - _pulseT) * (1 - _pulseT) * (1 - _pulseT);
                float ps = 1 + e * 0.7f;
                _pulseRt.localScale = new Vector3(ps, ps, 1);
                var c = _pulseColor; c.a = (1 - e);
                _pulse.color = c;
                if (_pulseT >= 1) _pulseRt.gameObject.SetActive(false);
            }
        }
        /// <summary>
        /// Accumulated wheel angle in degrees, never wrapped.
        /// </summary>
        float _helmAngle;

        // The sail drive from the wind direction against the stern; zero without an environment.
        public static float Drive(Ship ship, EnvMan env) =>
            !env ? 0 : Skin.SailDrive(Vector3.Dot(env.GetWindDir(), -ship.transform.forward));

        /// <summary>
        /// Colour for a smoothed drive: dead up to 0.05, blending to good by 0.7, good until 0.86,
        /// then blending to ideal by 0.94. For example, 0.375 is halfway between dead and good.
        /// </summary>
        static Color ZoneColor(float f)
        {
            if (f <= 0.05f) return Dead;
            if (f < 0.7f) return Color.Lerp(Dead, Good, (f - 0.05f) / 0.65f);
            if (f < 0.86f) return Good;
            return Color.Lerp(Good, Ideal, Mathf.Clamp01((f - 0.86f) / 0.08f));
        }

        static readonly BoxStyle Disc = new BoxStyle(0, Palette.Rgba(14, 11, 9, .66f), Palette.Rgba(214, 178, 110, .28f), 1.5f);
        static readonly Color Dead = Palette.Hex(0xE2675C), Good = Palette.Hex(0xB89A5E), Ideal = Palette.Hex(0xF4D58A);
        /// <summary>
        /// Vertical space kept above the wind ring for the bow notch; SetTop applies it.
        /// </summary>
        public const float NotchRoom = 20;
    }

    // Snapping and rulers for equal gaps while an item is dragged.

    public static class Spacing
    {
        /// <summary>
        /// Gaps closer than this are treated as equal.
        /// </summary>
        const float Same = 1.01f;
        /// <summary>
        /// Shared buffer of distinct gaps, cleared and refilled by each Snap call.
        /// </summary>
        static readonly List<float> Gaps = new(64);
        /// <summary>
        /// h chooses the horizontal axis: Lo, Hi and Len measure along it, and CLo and CHi across
        /// it.
        /// </summary>
        static float Lo(Rect q, bool h) => h ? q.xMin : q.yMin;
        static float Hi(Rect q, bool h) => h ? q.xMax : q.yMax;
        static float Len(Rect q, bool h) => h ? q.width : q.height;
        static float CLo(Rect q, bool h) => h ? q.yMin : q.xMin;
        static float CHi(Rect q, bool h) => h ? q.yMax : q.xMax;

        /// <summary>
        /// Two boxes count as neighbours only when their cross-axis spans overlap by more than
        /// zero; touching edges don't count.
        /// </summary>
        static bool Overlaps(Rect a, Rect b, bool h) => Mathf.Min(CHi(a, h), CHi(b, h)) - Mathf.Max(CLo(a, h), CLo(b, h)) > 0;

        // The smallest move within the threshold that puts the dragged box at a gap already
        // used between two other boxes, or centres it in a free gap it fits in; NaN if none.
        public static float Snap(Rect r, List<Rect> others, float threshold, bool h)
        {
            // a starts just above the threshold, so a move exactly equal to the threshold still
            // qualifies.
            float a = threshold + 0.001f, signed = float.NaN;
            Gaps.Clear();
            for (int i = 0; i < others.Count; i++) for (int j = 0; j < others.Count; j++)
                {
                    if (i == j || !Overlaps(others[i], others[j], h)) continue;
                    // Gap from box i's end to box j's start; it is negative when j doesn't follow
                    // i, so the check of at least 1 drops it.
                    float g = Lo(others[j], h) - Hi(others[i], h);
                    if (g >= 1 && !Has(g)) Gaps.Add(g);
                }
            for (int m = 0; m < others.Count; m++)
            {
                var o = others[m];
                if (!Overlaps(r, o, h)) continue;
                for (int k = 0; k < Gaps.Count; k++)
                {
                    float g = Gaps[k];
                    // If r lies after o, r moves to start g past o. For example, o ending at 100,
                    // g = 20 and r starting at 130 give -10.
                    if (Lo(r, h) > Hi(o, h) - 1) Try(Hi(o, h) + g - Lo(r, h), ref a, ref signed);
                    // If r lies before o, r's end moves to g before o's start.
                    if (Hi(r, h) < Lo(o, h) + 1) Try(Lo(o, h) - g - Len(r, h) - Lo(r, h), ref a, ref signed);
                }
                for (int i = 0; i < others.Count; i++)
                {
                    var p = others[i];
                    if (m == i || !Overlaps(r, p, h) || Hi(o, h) > Lo(p, h)) continue;
                    float g = Lo(p, h) - Hi(o, h);
                    // If r fits in the gap from o to p, r is centred in it. For example, o ending
                    // at 100, p starting at 200 and r 40 wide at 110 give +20.
                    if (g >= Len(r, h)) Try(Hi(o, h) + (g - Len(r, h)) * 0.5f - Lo(r, h), ref a, ref signed);
                }
            }
            return signed;
        }

        static bool Has(float g)
        {
            for (int i = 0; i < Gaps.Count; i++) if (Mathf.Abs(Gaps[i] - g) < Same) return true;
            return false;
        }

        /// <summary>
        /// Keeps the candidate with the smallest magnitude, along with its sign.
        /// </summary>
        static void Try(float d, ref float best, ref float delta)
        {
            float m = Mathf.Abs(d);
            if (m < best) { best = m; delta = d; }
        }

        // The nearest gaps before and after the dragged box on both axes. A gap turns hot
        // when both sides match or its width is already used between two other boxes.
        public static void Marks(Rect r, List<Rect> others, List<Mark> marks)
        {
            marks.Clear();
            Axis(r, others, marks, true);
            Axis(r, others, marks, false);
        }

        /// <summary>
        /// Finds the nearest overlapping neighbour on each side of r. On equal gaps the lower index
        /// wins.
        /// </summary>
        static void Axis(Rect r, List<Rect> others, List<Mark> marks, bool h)
        {
            int before = -1, after = -1;
            float bg = float.MaxValue, ag = float.MaxValue;
            for (int i = 0; i < others.Count; i++)
            {
                var o = others[i];
                if (!Overlaps(r, o, h)) continue;
                float g = Lo(r, h) - Hi(o, h);
                if (g >= 0 && g < bg) { bg = g; before = i; }
                g = Lo(o, h) - Hi(r, h);
                if (g >= 0 && g < ag) { ag = g; after = i; }
            }
            // The gaps count as equal on both sides when they differ by less than Same.
            bool both = before >= 0 && after >= 0 && Mathf.Abs(bg - ag) < Same;
            if (before >= 0) Add(r, others[before], bg, h, true, both || Equal(bg, others, h), others, marks);
            if (after >= 0) Add(r, others[after], ag, h, false, both || Equal(ag, others, h), others, marks);
        }

        static bool Equal(float g, List<Rect> others, bool h)
        {
            for (int i = 0; i < others.Count; i++) for (int j = 0; j < others.Count; j++)
                {
                    if (i == j || !Overlaps(others[i], others[j], h)) continue;
                    float o = Lo(others[j], h) - Hi(others[i], h);
                    if (o >= 1 && Mathf.Abs(o - g) < Same) return true;
                }
            return false;
        }

        // A hot gap also marks up to three other gaps of the same width in the layout.
        static void Add(Rect r, Rect o, float g, bool h, bool before, bool hot, List<Rect> others, List<Mark> marks)
        {
            // Gaps under one unit get no ruler.
            if (g < 1) return;
            Put(r, o, g, h, before, hot, marks);
            if (!hot) return;
            // Scans other boxes' pairs for gaps within Same of g, stopping after three matches.
            for (int n = 0, b = 0; b < others.Count && n < 3; b++) for (int i = 0; i < others.Count && n < 3; i++)
                {
                    if (b == i || !Overlaps(others[b], others[i], h)) continue;
                    float o2 = Lo(others[i], h) - Hi(others[b], h);
                    if (o2 >= 1 && Mathf.Abs(o2 - g) < Same) { Put(others[b], others[i], o2, h, false, true, marks); n++; }
                }
        }

        /// <summary>
        /// Draws a ruler from the earlier box's end to the later box's start, at the middle of
        /// their cross-axis overlap. For example, spans 0–50 and 20–80 give 35.
        /// </summary>
        static void Put(Rect a, Rect b, float g, bool h, bool before, bool hot, List<Mark> marks)
        {
            Rect f = before ? b : a, l = before ? a : b;
            float lo = Mathf.Max(CLo(f, h), CLo(l, h)), hi = Mathf.Min(CHi(f, h), CHi(l, h));
            float m = (lo + hi) * 0.5f, p = Hi(f, h), q = Lo(l, h);
            // Drops rulers shorter than one unit.
            if (q - p < 1) return;
            marks.Add(new Mark
            {
                A = h ? new Vector2(p, m) : new Vector2(m, p),
                B = h ? new Vector2(q, m) : new Vector2(m, q),
                Value = g,
                Hot = hot,
            });
        }
    }
}
