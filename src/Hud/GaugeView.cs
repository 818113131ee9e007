/*
 * Draws one mod gauge under HudRoot.Root and registers it as a HudElement so the HUD editor can
 * move, skin and configure it. Tick runs each frame and rebuilds the whole element when the host,
 * the Dirty flag or the gauge's Revision changes. It rebuilds only the body when the shape or a
 * size option changes, then updates visibility, backdrop, busy state, fill, colour and readout.
 * Most fields cache the last drawn value so unchanged frames skip UI writes, and Build and Body
 * reset those caches to force a redraw. Drop unregisters the element and destroys its objects.
 */
using System;
using System.Collections.Generic;
using BepInEx.Configuration;
using TalmeVik.API;
using LanlaNia.Components;
using LanlaNia.Core;
using LanlaNia.Theme;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using Palette = LanlaNia.Core.Palette;
using Ui = LanlaNia.Components.Ui;

namespace LanlaNia.Hud
{
    /// <summary>One mod gauge on the HUD: layout, placement and drawing. The HUD editor owns
    /// its box (the element handle's) like any mod element — no second Place here.</summary>
    public sealed class GaugeView
    {
        /// <summary>
        /// The mod's gauge description, read every tick; only its Element handle is written here,
        /// by Build and Drop.
        /// </summary>
        public readonly HudGauge G;

        /// <summary>
        /// After a value change the element stays flagged busy this long, in unscaled seconds.
        /// </summary>
        private const float BusySeconds = 2.5f;
        /// <summary>
        /// Angular speed of the low-value pulse in radians per second, so one pulse lasts about
        /// 2π/6 ≈ 1.05 s.
        /// </summary>
        private const float PulseSpeed = 6f;

        private static readonly Color Gold = Palette.Hex(0xF0C860, 1f);
        /// <summary>
        /// Half-ring sprites keyed by the full sprite they were cut from, shared by all gauges.
        /// </summary>
        private static readonly Dictionary<Sprite, Sprite> Halves = new Dictionary<Sprite, Sprite>(4);

        private RectTransform _root;
        private RectTransform _parent;
        private RectTransform _body;
        private HudElement _el;
        private Prefs.Elem _elem;
        private float _len;
        private float _thick;
        private float _dia;
        private Meter _meter;
        private Image _fill;
        private TextMeshProUGUI _text;
        private Image _icon;
        private HudOption _read;
        private HudOption _pulse;
        private HudOption _optLen;
        private HudOption _optThick;
        private HudOption _optDia;
        private string _txt;
        private float _busyUntil;
        private readonly BackdropSync _back = new BackdropSync();
        /// <summary>
        /// Last drawn state; the starting sentinels differ from ordinary values so the first
        /// comparison after a reset draws.
        /// </summary>
        private int _rev = -1;
        private int _shape = -1;
        private HudOption[] _stops = new HudOption[0];
        private Color[] _stopColors = new Color[0];
        private float _f = -1f;
        private Color _c = Color.clear;
        private int _a = int.MinValue;
        private int _b = int.MinValue;
        private int _mode = -1;
        private bool _shown = true;
        /// <summary>
        /// NaN at first, so the first value read is not treated as a change and does not flag the
        /// gauge busy.
        /// </summary>
        private float _lastValue = float.NaN;

        public GaugeView(HudGauge g) { G = g; }
        public bool Dirty { get; set; }

        /// <summary>
        /// Order must follow GaugeShape, since ShapeOf casts the array index straight to the enum
        /// and IdOf indexes by it.
        /// </summary>
        private static readonly string[] ShapeIds = { "bar", "column", "ring", "arc", "square" };

        public static GaugeShape ShapeOf(string id)
        {
            int i = Array.IndexOf(ShapeIds, id);
            // Unknown ids fall back to Bar.
            return i < 0 ? GaugeShape.Bar : (GaugeShape)i;
        }

        public static string IdOf(GaugeShape s) => ShapeIds[(int)s];

        private static string NameOf(GaugeShape s)
        {
            switch (s)
            {
                case GaugeShape.Column: return Loc.GaugeColumn;
                case GaugeShape.Ring: return Loc.GaugeRing;
                case GaugeShape.Arc: return Loc.GaugeArc;
                case GaugeShape.Square: return Loc.GaugeSquare;
            }
            return Loc.GaugeBar;
        }

        public void Tick()
        {
            RectTransform host = HudRoot.Root;
            if (!host)
            {
                if (_el != null) Drop();
                return;
            }

            // Full rebuild: first tick, a destroyed root, a new HUD root, Dirty set by
            // GaugeViews.Update, or a changed gauge Revision.
            if (!_root || _parent != host || Dirty || _rev != G.Revision) Build(host);
            if (!_root) return;

            // The shape follows the skin chosen in the HUD editor; without a registered element it
            // is the gauge's own shape.
            GaugeShape shape = _el == null ? G.Shape : ShapeOf(_el.Skin);
            float len = _optLen != null ? _optLen.Number : G.Length;
            float th = _optThick != null ? _optThick.Number : G.Thickness;
            float di = _optDia != null ? _optDia.Number : G.Diameter;
            // Shape or size changes rebuild only the body, keeping the registered element and its
            // options.
            if ((int)shape != _shape || len != _len || th != _thick || di != _dia) Body(shape, len, th, di);

            bool vis = G.Visible;
            if (vis != _shown)
            {
                _shown = vis;
                _body.gameObject.SetActive(vis);
            }
            // A hidden gauge skips all further drawing, so its caches keep the last drawn state.
            if (!vis) return;

            // The prefs entry may not exist yet; the lookup is retried only when frameCount & 15
            // is zero, once every 16 frames.
            if (_elem == null && (Time.frameCount & 15) == 0) _elem = Prefs.ByKey(ExtKey());
            if (_elem != null) _back.Tick(_elem, _body);

            float v = G.Value;
            float now = Time.unscaledTime;
            if (v != _lastValue)
            {
                // Every value change after the first read extends the busy window: a change at
                // 10.0 s keeps the element busy until 12.5 s.
                if (!float.IsNaN(_lastValue)) _busyUntil = now + BusySeconds;
                _lastValue = v;
            }
            if (_el != null)
            {
                // Busy while the mod says so or within the window; the element is written only
                // when the flag flips.
                bool busy = G.Busy || now < _busyUntil;
                if (_el.Busy != busy) _el.Busy = busy;
            }

            float f = G.Fraction;
            if (f != _f)
            {
                _f = f;
                // Bar, column and square fill through the Meter, ring and arc through the filled
                // Image.
                if (_meter != null) _meter.Set(f);
                else if (_fill) _fill.fillAmount = f;
            }

            Paint(f, now);
            Readout(v);
        }

        private void Paint(float f, float now)
        {
            HudStyle sty = _el == null ? null : _el.Style;
            // Glow priority: the style's accent, then the gauge's fill colour, then gold.
            Color glow = sty != null && sty.HasAccent ? sty.Accent : G.HasFill ? G.Fill : Gold;
            // Small-stack reusers may hand the stops a scratch array for this frame; never
            // retain it — keep one buffer, refilled per call.
            for (int i = 0; i < _stops.Length; i++) _stopColors[i] = _stops[i].Color;
            Color c = G.ColorAt(_f, glow, _stopColors);
            // At or below the warning fraction the alpha pulses unless a pulse toggle exists and
            // is off; 0.5 + 0.5·cos runs from 0 to 1, so alpha is scaled between 0.55 and 1.
            if (G.Warn >= 0f && _f <= G.Warn)
            {
                if (_pulse == null || _pulse.Bool)
                    c.a *= 0.55f + 0.45f * (0.5f + 0.5f * Mathf.Cos(now * PulseSpeed));
            }
            // An unchanged colour skips the UI write; while pulsing, c changes most frames.
            if (c == _c) return;
            _c = c;
            if (_meter != null)
            {
                // The Meter's second colour is the same hue at 78% brightness with alpha kept.
                Color dim = new Color(c.r * 0.78f, c.g * 0.78f, c.b * 0.78f, c.a);
                _meter.SetColors(c, dim);
            }
            else if (_fill) _fill.color = c;
        }

        private void Readout(float value)
        {
            if (!_text) return;
            // Modes follow the readout choice order: 0 none, 1 number, 2 value over max, 3
            // percent; without the option the gauge's Readout is used.
            int mode = _read != null ? _read.Index : (int)G.Readout;
            string text = G.Text;
            if (text != null)
            {
                // Custom text is compared by reference, so a new string with equal content still
                // redraws; clearing _a makes a later return to numbers redraw too.
                if (mode == _mode && ReferenceEquals(text, _txt)) return;
                _mode = mode;
                _txt = text;
                _a = int.MinValue;
                SetText(mode != 0);
                _text.text = text;
                return;
            }
            // Percent uses the fraction cached by Tick: _f 0.424 gives 42 and "42%"; mode 2 with
            // value 37.6 and Max 100 gives "38 / 100".
            int a = mode == 3 ? Mathf.RoundToInt(_f * 100f) : Mathf.RoundToInt(value);
            int b = mode == 2 ? Mathf.RoundToInt(G.Max) : 0;
            // The _txt check forces a numeric redraw after custom text was shown.
            if (mode == _mode && a == _a && b == _b && _txt == null) return;
            _mode = mode;
            _a = a;
            _b = b;
            _txt = null;
            SetText(mode != 0);
            // TextMeshPro formats the numbers into the placeholders itself, so no string is built
            // per change.
            if (mode == 2) _text.SetText("{0} / {1}", a, b);
            else if (mode == 3) _text.SetText("{0}%", a);
            else if (mode == 1) _text.SetText("{0}", a);
        }

        private void SetText(bool on)
        {
            if (_text.gameObject.activeSelf != on) _text.gameObject.SetActive(on);
        }

        /// <summary>
        /// Prefs key of this gauge as an extension element: owner "My Mod" with id "hp" gives
        /// "x.My_Mod.gauge.hp".
        /// </summary>
        private string ExtKey()
        {
            var sb = new System.Text.StringBuilder(32);
            sb.Append("x.");
            Safe(sb, G.Owner);
            sb.Append('.');
            Safe(sb, "gauge." + G.Id);
            return sb.ToString();
        }

        /// <summary>
        /// Appends s with every character other than a letter, digit, '.', '-' or '_' replaced by
        /// '_'.
        /// </summary>
        private static void Safe(System.Text.StringBuilder sb, string s)
        {
            for (int i = 0; i < s.Length; i++)
            {
                char c = s[i];
                sb.Append(char.IsLetterOrDigit(c) || c == '.' || c == '-' || c == '_' ? c : '_');
            }
        }

        // Structure ---------------------------------------------------------

        private void Build(RectTransform host)
        {
            // Drop first, so a rebuild leaves no old root or registration behind.
            Drop();
            Dirty = false;
            _rev = G.Revision;
            _parent = host;
            _root = Ui.Node(host, "LanlaNia_Gauge_" + G.Id);
            _root.anchorMin = _root.anchorMax = G.Anchor;
            _root.pivot = new Vector2(0.5f, 0.5f);
            _root.anchoredPosition = G.Offset;
            _body = Ui.Stretch(_root, "body");
            _shape = -1;

            // The mod's handle: registration = layout debut for this gauge (no second Place).
            HudElement el = HudElements.Add(G.Owner, "gauge." + G.Id, G.Title, _root);
            el.Looks = HudLooks.Border | HudLooks.Backdrop | HudLooks.Fill | HudLooks.Font | HudLooks.Accent;
            // The gauge's own shape becomes the first skin when offered, otherwise the first
            // offered shape; ExtOptions saves that first skin as an empty config value.
            GaugeShape first = G.Offers(G.Shape) ? G.Shape : G.Shapes[0];
            el.AddSkin(IdOf(first), () => NameOf(first));
            foreach (GaugeShape s in G.Shapes)
            {
                if (s == first) continue;
                GaugeShape k = s;
                el.AddSkin(IdOf(k), () => NameOf(k));
            }
            // With one shape all three size sliders stay enabled; otherwise length and thickness
            // apply to bar and column only, diameter to ring, arc and square.
            bool single = G.Shapes.Length == 1;
            Func<bool> lineOn = () => IsLine(el);
            Func<bool> roundOn = () => !IsLine(el);
            _read = el.AddChoice("readout", () => Loc.HudSecReadout,
                () => new[] { Loc.HudReadNone, Loc.GaugeReadNumber, Loc.HudReadValue, Loc.HudReadPercent }, (int)G.Readout);
            _read.Tab = HudTab.Options;
            if (G.Warn >= 0f)
            {
                _pulse = el.AddToggle("pulse", () => Loc.GaugePulse, true);
                _pulse.Tab = HudTab.Options;
            }
            else _pulse = null;
            Func<string> sec = () => Loc.GaugeSecShape;
            // Length 40–900 px in steps of 10, thickness 4–48 in steps of 1, diameter 24–240 in
            // steps of 2, each starting from the gauge's own value.
            _optLen = el.AddSlider("length", () => Loc.GaugeLength, 40f, 900f, 10f, G.Length, v => Mathf.RoundToInt(v) + " px");
            _optThick = el.AddSlider("thickness", () => Loc.HudThickness, 4f, 48f, 1f, G.Thickness, v => Mathf.RoundToInt(v) + " px");
            _optDia = el.AddSlider("diameter", () => Loc.GaugeDiameter, 24f, 240f, 2f, G.Diameter, v => Mathf.RoundToInt(v) + " px");
            _optLen.Section = _optThick.Section = _optDia.Section = sec;
            if (!single)
            {
                _optLen.Enabled = () => lineOn();
                _optThick.Enabled = () => lineOn();
                _optDia.Enabled = () => roundOn();
            }
            IReadOnlyList<GaugeStop> stops = G.Stops;
            _stops = new HudOption[stops.Count];
            _stopColors = new Color[stops.Count];
            for (int i = 0; i < stops.Count; i++)
            {
                // Each stop gets a colour option labelled by its threshold in percent: At 0.25
                // shows 25.
                int pct = Mathf.RoundToInt(stops[i].At * 100f);
                _stops[i] = el.AddColor("stop" + i, () => string.Format(Loc.GaugeBelow, pct), stops[i].Color);
            }
            _el = el;
            G.Element = el;
            _elem = Prefs.ByKey(ExtKey());
            // Cache resets make the first Tick after a rebuild set fill, colour and readout anew.
            _c = Color.clear;
            _f = -1f;
            _mode = -1;
        }

        private static bool IsLine(HudElement el)
        {
            GaugeShape s = ShapeOf(el.Skin);
            return s == GaugeShape.Bar || s == GaugeShape.Column;
        }

        private void Body(GaugeShape shape, float len, float thick, float dia)
        {
            _shape = (int)shape;
            _len = len;
            _thick = thick;
            _dia = dia;
            // Object.Destroy takes effect at the end of the frame, so the old children linger
            // until then beside the new ones.
            for (int k = _body.childCount - 1; k >= 0; k--) UnityEngine.Object.Destroy(_body.GetChild(k).gameObject);
            // References and caches are cleared so Tick, Paint and Readout redraw into the new
            // children.
            _meter = null;
            _fill = null;
            _text = null;
            _icon = null;
            _c = Color.clear;
            _f = -1f;
            _mode = -1;
            _a = int.MinValue;

            int d = Mathf.RoundToInt(dia);
            int th = Mathf.RoundToInt(thick);
            int ln = Mathf.RoundToInt(len);
            Vector2 box;
            float sp;
            switch (shape)
            {
                case GaugeShape.Column:
                    box = new Vector2(th, ln);
                    _meter = new Meter(_body, "meter", th, ln, Styles.Track, 2f, 3f, Gold, Gold,
                        new Color(1f, 1f, 1f, 0.25f), 4f, true);
                    _meter.SetShape(0, 0f);
                    sp = Mathf.Clamp(th * 0.7f, 12f, 18f);
                    break;
                case GaugeShape.Square:
                    box = new Vector2(d, d);
                    _meter = new Meter(_body, "meter", d, d, Styles.Track, 3f, 4f, Gold, Gold,
                        new Color(1f, 1f, 1f, 0.25f), 4f, true);
                    _meter.SetShape(3, 0f);
                    sp = Mathf.Clamp(d * 0.26f, 10f, 34f);
                    break;
                case GaugeShape.Ring:
                case GaugeShape.Arc:
                    bool arc = shape == GaugeShape.Arc;
                    // Ring stroke is 12% of the diameter, at least 4: d 120 gives t 14 and an arc
                    // box of 120 by round(60 + 7) = 67.
                    float t = Mathf.Max(4f, Mathf.Round(d * 0.12f));
                    box = arc ? new Vector2(d, Mathf.Round(d * 0.5f + t * 0.5f)) : new Vector2(d, d);
                    // A ring sits on a themed disc; an arc stays open.
                    if (!arc)
                    {
                        Ui.Register(Ui.Skinned(Ui.Stretch(_body, "disk"),
                            Skin.Circle(d, Styles.Circ), Styles.Circ.Pad), _body, Styles.Circ);
                    }
                    Sprite burgundy = Skin.Circle(d, new BoxStyle(0f, Palette.Clear,
                        Palette.Rgba(0, 0, 0, 0.55f), t));
                    Sprite gold = Skin.Circle(d, new BoxStyle(0f, Palette.Clear, Color.white, t));
                    // The track is a dark ring; the fill ring is white so Paint's colour tints it
                    // directly.
                    Ring(arc ? Half(burgundy) : burgundy, d, arc, "track", false).color = Color.white;
                    _fill = Ring(arc ? Half(gold) : gold, d, arc, "fill", true);
                    // Caption size: d 120 gives 31.2 for a ring and 26.4 for an arc, both inside
                    // 10–34.
                    sp = Mathf.Clamp(d * (arc ? 0.22f : 0.26f), 10f, 34f);
                    break;
                default: // Bar
                    box = new Vector2(ln, th);
                    _meter = new Meter(_body, "meter", ln, th, Styles.Track, 2f, 3f, Gold, Gold,
                        new Color(1f, 1f, 1f, 0.25f), 4f, false);
                    _meter.SetShape(0, 0f);
                    // Bar caption: th 16 gives 13.6, within 13–22.
                    sp = Mathf.Clamp(th * 0.85f, 13f, 22f);
                    break;
            }
            if (_meter != null)
            {
                Ui.Place(_meter.Root, 0.5f, 0.5f, 0f, 0f, box.x, box.y);
                Ui.Register(_meter.Back, _meter.Root, Styles.Track);
            }
            // The root takes the body's size, which is the box the HUD editor moves.
            _root.sizeDelta = box;

            // The readout caption: centred, below a column.
            TextStyle ts = TextStyle.Bold(Mathf.Round(sp), Palette.Parchment).Shadow(new Color(0, 0, 0, 0.9f), 1f, 3f);
            RectTransform node = Ui.Node(_body, "v");
            _text = Ui.Text(node, ts, TextAlignmentOptions.Center);
            // An arc's caption sits at the bottom centre inside the open half ring; a column's
            // caption is moved below its bottom edge by sp.
            node.anchorMin = node.anchorMax = new Vector2(0.5f, shape == GaugeShape.Arc ? 0f : 0.5f);
            node.pivot = new Vector2(0.5f, shape == GaugeShape.Arc ? 0f : 0.5f);
            node.sizeDelta = new Vector2(Mathf.Max(box.x, 60f), sp * 1.4f);
            node.anchoredPosition = Vector2.zero;
            if (shape == GaugeShape.Column) { node.anchorMin = node.anchorMax = new Vector2(0.5f, 0f); }
            if (shape == GaugeShape.Column) node.anchoredPosition = new Vector2(0f, -sp);

            Sprite art = G.Icon;
            if (art == null) return;
            // Icon size: bar max(16, th + 8), so th 16 gives 24; column max(16, th + 6); other
            // shapes 1.2 times the caption size.
            float i = shape == GaugeShape.Column ? Mathf.Max(16f, th + 6f) : shape == GaugeShape.Bar ? Mathf.Max(16f, th + 8f) : Mathf.Round(sp * 1.2f);
            _icon = Ui.Img(Ui.Node(_body, "icon"), art, Color.white);
            _icon.preserveAspect = true;
            RectTransform ir = _icon.rectTransform;
            ir.sizeDelta = new Vector2(i, i);
            // Bar icon sits left of the bar with a 6 px gap, column icon above it, arc icon above
            // the caption; ring and square put the icon above centre and push the caption down.
            if (shape == GaugeShape.Bar) { ir.anchorMin = ir.anchorMax = new Vector2(0f, 0.5f); ir.anchoredPosition = new Vector2(-i * 0.5f - 6f, 0f); }
            else if (shape == GaugeShape.Column) { ir.anchorMin = ir.anchorMax = new Vector2(0.5f, 1f); ir.anchoredPosition = new Vector2(0f, i * 0.5f + 6f); }
            else if (shape == GaugeShape.Arc) { ir.anchorMin = ir.anchorMax = new Vector2(0.5f, 0f); ir.anchoredPosition = new Vector2(0f, sp * 1.4f + i * 0.5f); }
            else { ir.anchorMin = ir.anchorMax = new Vector2(0.5f, 0.5f); ir.anchoredPosition = new Vector2(0f, sp * 0.7f); node.anchoredPosition = new Vector2(0f, -sp * 0.45f); }
        }

        /// <summary>A ring (or, for an arc, a half ring anchored at the bottom) on the body;
        /// when filled it sweeps clockwise.</summary>
        private Image Ring(Sprite sprite, int d, bool arc, string name, bool filled)
        {
            Image img = Ui.Img(Ui.Node(_body, name), sprite, Color.white);
            RectTransform r = img.rectTransform;
            r.anchorMin = r.anchorMax = new Vector2(0.5f, arc ? 0f : 0.5f);
            r.pivot = new Vector2(0.5f, arc ? 0f : 0.5f);
            // An arc image is half height and anchored at its bottom edge, so it covers the box's
            // lower part.
            r.sizeDelta = arc ? new Vector2(d, d * 0.5f) : new Vector2(d, d);
            r.anchoredPosition = Vector2.zero;
            if (!filled) return img;
            img.type = Image.Type.Filled;
            img.fillMethod = arc ? Image.FillMethod.Radial180 : Image.FillMethod.Radial360;
            img.fillOrigin = arc ? 0 : 2; // Radial180 from the bottom, Radial360 from the top.
            img.fillClockwise = true;
            img.fillAmount = 0f;
            return img;
        }

        /// <summary>The top half of a full-size sprite (a new sprite sharing the texture).</summary>
        private static Sprite Half(Sprite full)
        {
            // A cached half whose sprite was destroyed tests false in Unity and is created again.
            if (Halves.TryGetValue(full, out Sprite h) && h) return h;
            Rect r = full.textureRect;
            // Takes the upper half of the texture rect, since rect y grows upward; the
            // bottom-centre pivot matches the arc layout.
            h = Sprite.Create(full.texture, new Rect(r.x, r.y + r.height * 0.5f, r.width, r.height * 0.5f),
                new Vector2(0.5f, 0f), full.pixelsPerUnit, 0, SpriteMeshType.FullRect);
            Halves[full] = h;
            return h;
        }

        public void Drop()
        {
            if (_el != null)
            {
                HudElements.Remove(_el);
                // The gauge's handle is cleared only if it still points at this element.
                if (ReferenceEquals(G.Element, _el)) G.Element = null;
                _el = null;
            }
            if (_root) UnityEngine.Object.Destroy(_root.gameObject);
            _root = null;
            _elem = null;
            _meter = null;
            _fill = null;
            _text = null;
            _icon = null;
            // A fresh body starts active, so the visibility cache returns to true.
            _shown = true;
        }
    }
}
