/*
 * Draws a horizontal compass strip in the HUD: sliding tick marks, four cardinal letters and up to
 * twelve map pins, each placed by its bearing from the player relative to the camera's facing.
 * Place runs each frame from layout code, fitting the strip between the hot area and the minimap
 * and easing it to its spot, while Tick redraws the strip. Every fifteen frames Tick calls
 * CollectPins, which filters, sorts and de-duplicates the minimap's pins into fixed slots and
 * caches their sprites, labels and fades. Between collections Tick only slides those slots, and it
 * skips the redraw when no mate is shown and the facing has barely changed.
 */
namespace LanlaNia.Hud;

using Core;
using Mods;
using Theme;
using Map;
using UnityEngine;
using UnityEngine.UI;
using System.Collections.Generic;
using AccessTools = HarmonyLib.AccessTools;
using TMPro;
using Net;
using Components;
using static LanlaNia.Plugin;
using Color = UnityEngine.Color;

public sealed class CompassView {
    public const float H = 44f;
    public const float W = 460f;

    /// <summary>
    /// The strip shows 180 degrees, ninety either side of the facing.
    /// </summary>
    private const float Span = 180f;
    /// <summary>
    /// Pins nearer than NearHide are fully hidden and reach full strength NearFade further out: at
    /// a distance of 4, (4 - 2) / 4 gives half alpha.
    /// </summary>
    private const float NearHide = 2f;
    private const float NearFade = 4f;
    /// <summary>
    /// (460 - 24) / 180 is about 2.42 pixels per degree, so a heading 90 degrees off lands at 218,
    /// the edge of the 436-wide view.
    /// </summary>
    private const float PxPerDeg = (W - 24) / Span;
    /// <summary>
    /// Twenty-four ticks at 15 degrees each go once round the full circle.
    /// </summary>
    private const int Ticks = 24;
    private const int MaxPins = 12;
    private const float PinSize = 16f;
    private const float MateSize = 22f;
    /// <summary>
    /// Colour for a mate's glow, icon tint and label.
    /// </summary>
    private static readonly Color Mate = (Color)Palette.Hex(0x8DF3E4);
    /// <summary>
    /// Comparer state: ByDist is a shared static instance and reads the player's position from
    /// here, so it must be set before each sort.
    /// </summary>
    private static Vector3 _sortPos;
    /// <summary>The visible strand's own y within the stack, so neighbours can sit under it.</summary>
    public static float Top = 28f;
    /// <summary>
    /// Scale applied to the strip, from .6 to 1 as room allows.
    /// </summary>
    public static float Fit = 1f;
    /// <summary>
    /// Extra downward drop when the strip has to sit below the hot area.
    /// </summary>
    public static float Offset;
    /// <summary>
    /// The eased horizontal position of the strip in root-local units.
    /// </summary>
    public static float X;
    /// <summary>The visible strand's bottom edge in root coordinates.</summary>
    public static float Bottom => Top + Offset + H * Fit;
    private static float PinRange => CompassRange.Value;
    /// <summary>
    /// Holds each mate's glide position across a re-pick, keyed by pin reference; emptied again
    /// after use.
    /// </summary>
    private static readonly Dictionary<Minimap.PinData, Vector3> Glide = new(8);
    private static readonly List<Minimap.PinData> Temp = new(64);
    /// <summary>
    /// Headings of the pins kept so far in a collection, parallel to the front of Temp.
    /// </summary>
    private static readonly float[] Heads = new float[MaxPins];
    private static readonly ByDist DistOrder = new();
    private sealed class ByDist : IComparer<Minimap.PinData> {
        public int Compare(Minimap.PinData a, Minimap.PinData b) => Utils.DistanceXZ(a.m_pos, _sortPos).CompareTo(Utils.DistanceXZ(b.m_pos, _sortPos));
    }
    /// <summary>
    /// Reads Minimap's private pin list directly on each collection.
    /// </summary>
    private static readonly AccessTools.FieldRef<Minimap, List<Minimap.PinData>> Pins = AccessTools.FieldRefAccess<Minimap, List<Minimap.PinData>>("m_pins");

    private readonly RectTransform _root;
    private readonly RectTransform _view;
    private readonly RectTransform[] _ticks = new RectTransform[Ticks];
    private readonly CanvasGroup[] _tickG = new CanvasGroup[Ticks];
    private readonly CanvasGroup[] _letterG = new CanvasGroup[4];
    private readonly CanvasGroup[] _pinG = new CanvasGroup[MaxPins];
    private readonly float[] _pinFade = new float[MaxPins];
    private readonly float[] _pinScale = new float[MaxPins];
    /// <summary>
    /// NaN forces the first Tick to draw; after that it holds the last drawn facing.
    /// </summary>
    private float _yaw = float.NaN;
    /// <summary>
    /// NaN so the first Place always lays out.
    /// </summary>
    private float _placeKey = float.NaN;
    private readonly TextMeshProUGUI[] _letters = new TextMeshProUGUI[4];
    private readonly Image[] _pins = new Image[MaxPins];
    private readonly RectTransform[] _pinRts = new RectTransform[MaxPins];
    private readonly Minimap.PinData[] _pinData = new Minimap.PinData[MaxPins];
    private readonly TextMeshProUGUI[] _pinDist = new TextMeshProUGUI[MaxPins];
    private readonly GameObject[] _pinStrike = new GameObject[MaxPins];
    private readonly bool[] _pinChecked = new bool[MaxPins];
    private readonly Image[] _pinGlow = new Image[MaxPins];
    private readonly Player[] _pinLive = new Player[MaxPins];
    private readonly Vector3[] _pinPos = new Vector3[MaxPins];
    private readonly bool[] _pinMate = new bool[MaxPins];
    private int _mates;
    /// <summary>
    /// Label cache per slot: the number, name reference and language stamp the text was last built
    /// from.
    /// </summary>
    private readonly int[] _pinTextKey = new int[MaxPins];
    private readonly string[] _pinTextName = new string[MaxPins];
    private readonly string[] _pinTextLang = new string[MaxPins];
    private string _lang;
    private int _pinFrame;

    /// <summary>
    /// Every pin slot is built here once and hidden; later code only toggles, moves and retints
    /// them.
    /// </summary>
    public CompassView(Transform parent) {
        _root = Ui.TC(parent, "compass", 0, Top, W, H);
        _panel = Ui.Panel(_root, Skin.Sliced(44, Styles.Pill), Styles.Pill);
        _lineRt = Ui.Place(Ui.Node(_root, "line"), .5f, 0, 0, 2, W, 1.5f);
        Ui.Img(Ui.Place(Ui.Node(_lineRt, "l"), 0, .5f, 0, 0, 230, 1.5f), Skin.HGradient(128, Palette.Clear, Palette.Brass75), Color.white);
        Ui.Img(Ui.Place(Ui.Node(_lineRt, "r"), 1, .5f, 0, 0, 230, 1.5f), Skin.HGradient(128, Palette.Brass75, Palette.Clear), Color.white);
        // The gradient line shows only with compass variant 2; Look switches it.
        _lineRt.gameObject.SetActive(false);
        _view = Ui.Center(_root, "view", 0, 0, W - 24, H);
        // Clips anything slid past the view's ends.
        _view.gameObject.AddComponent<RectMask2D>();
        for (int i = 0; i < Ticks; i++) {
            bool major = i % 6 == 0, minor = !major && i % 3 == 0;
            // Every sixth tick falls on a cardinal and gets zero height so the letter stands there
            // alone; every third, at 45 degrees, is taller than the rest.
            float h = major ? 0f : minor ? 9f : 5f;
            var tick = Ui.Place(Ui.Node(_view, "t" + i), .5f, 1, 0, -5, 1, h);
            Ui.Img(tick, null, minor ? Palette.Brass50 : Palette.Brass30);
            _ticks[i] = tick;
            _tickG[i] = Ui.Group(tick);
        }
        var dial = TextStyles.Compass;
        for (int i = 0; i < 4; i++) {
            // Letters sit at 0, 90, 180 and 270 degrees in slot order; the first, north, is gold.
            var letter = Ui.Label(_view, "l" + i, TextStyle.Display(14, i == 0 ? Palette.Gold : Palette.Brass), .5f, 0, 6 + dial.Baseline(1.3f), 40, TextAlignmentOptions.Top);
            _letters[i] = letter;
            _letterG[i] = Ui.Group(letter.rectTransform);
        }
        for (int i = 0; i < MaxPins; i++) {
            var pin = Ui.Place(Ui.Node(_view, "p" + i), .5f, 1, 0, -6, PinSize, 38f);
            var glow = Ui.Img(Ui.Place(Ui.Node(pin, "g"), .5f, 1, 0, 9, 40, 40), Skin.Radial(64, Color.white), new Color(Mate.r, Mate.g, Mate.b, .45f));
            glow.enabled = false;
            _pinGlow[i] = glow;
            var icon = Ui.Icon(pin, "i", null, Color.white, .5f, 1, 0, 0, PinSize);
            icon.preserveAspect = true;
            var legend = TextStyles.Legend;
            var txt = Ui.Label(pin, "d", legend, .5f, 0, 17 + legend.Baseline(1.1f), 120, TextAlignmentOptions.Top);
            txt.fontSize = 10; txt.color = Palette.Linen; txt.overflowMode = TextOverflowModes.Ellipsis;
            // A diagonal bar across the icon, shown for checked pins.
            var strike = Ui.Place(Ui.Node(pin, "x"), .5f, 1, 0, -8, MateSize, 2);
            strike.pivot = new Vector2(.5f, .5f);
            strike.localRotation = Quaternion.Euler(0, 0, 45f);
            Ui.Img(strike, null, Palette.Hex(0xD06A5A));
            strike.gameObject.SetActive(false);
            _pinStrike[i] = strike.gameObject;
            pin.gameObject.SetActive(false);
            _pinG[i] = Ui.Group(pin);
            _pins[i] = icon;
            _pinRts[i] = pin;
            _pinDist[i] = txt;
        }
        // The facing the dial pivots on, a small gold lozenge at the top.
        var mark = Ui.Place(Ui.Node(_root, "mark"), .5f, 1, 0, 1, 7, 7);
        mark.localRotation = Quaternion.Euler(0, 0, 45f);
        Ui.Img(mark, null, Palette.Gold);
    }

    /// <summary>
    /// Stores the language stamp that Tick compares to decide when the letters need new text.
    /// </summary>
    private void Relocalize() {
        _lang = Loc.Stamp;
        _letters[0].text = Loc.CompassN;
        _letters[1].text = Loc.CompassE;
        _letters[2].text = Loc.CompassS;
        _letters[3].text = Loc.CompassW;
    }

    /// <summary>
    /// Uses the camera's yaw when a camera exists, otherwise the player's own facing.
    /// </summary>
    private static float Yaw(Player player) {
        var cam = GameCamera.instance;
        return cam ? cam.transform.eulerAngles.y : player.transform.eulerAngles.y;
    }

    public void Place(float rootW, float sc, float hotTop, float hotRight, float hotBottom, float mmLeft) {
        Look();
        // A cheap fingerprint of all inputs; layout is recomputed only when it changes, and the
        // easing below runs regardless.
        float key = rootW + sc * 7919f + hotTop * 53f + hotRight * 31f + hotBottom * 131f + mmLeft * 17f;
        if (key != _placeKey) {
            _placeKey = key;
            Top = hotTop / sc;
            float midX = rootW * .5f;
            // Full width while the middle has it; below that, narrow.
            float fit = Mathf.Clamp((mmLeft - midX - 12) / (W * .5f * sc), .6f, 1f);
            float halfW = W * .5f * sc * fit;
            float offY = 0f, offX = 0f;
            // The hot area crowds the strip when its right edge reaches past the strip's left edge
            // less a 12-pixel margin.
            bool beside = hotRight > 0 && midX - hotRight < halfW + 12;
            if (beside) {
                // The rightward shift that would clear the hot area by 12; it is used only if the
                // shifted strip still ends 12 short of the minimap, otherwise the strip drops
                // below the hot area.
                float gap = hotRight + 12 - (midX - halfW);
                if (midX + halfW + gap <= mmLeft - 12) offX = gap;
                else offY = (hotBottom + 10) / sc - Top;
            }
            Offset = offY;
            Fit = fit;
            // Offsets are divided by the scale so the target is in root-local units.
            _tx = offX / sc;
            _ty = -(Top + offY);
            _root.transform.localScale = new Vector3(fit, fit, 1);
            // The first placement snaps straight to the target instead of easing from NaN.
            if (float.IsNaN(_cx)) { _cx = _tx; _cy = _ty; _root.anchoredPosition = new Vector2(_cx, _cy); }
            X = _cx;
        }
        if (_cx == _tx && _cy == _ty) return;
        // Frame-rate independent easing: at 60 fps e is about .21 of the remaining gap per frame,
        // and the last quarter unit snaps.
        float e = 1f - Mathf.Exp(-14f * Time.unscaledDeltaTime);
        _cx = Mathf.Abs(_tx - _cx) < .25f ? _tx : Mathf.Lerp(_cx, _tx, e);
        _cy = Mathf.Abs(_ty - _cy) < .25f ? _ty : Mathf.Lerp(_cy, _ty, e);
        _root.anchoredPosition = new Vector2(_cx, _cy);
        X = _cx;
    }

    private void Look() {
        int v = Prefs.Compass.Variant.Value;
        // _look starts at -1 so the first call applies the variant; variant 0 keeps the panel
        // background and variant 3 hides the ticks.
        if (v == _look) return;
        _look = v;
        Ui.HideBg(_panel, v != 0);
        _lineRt.gameObject.SetActive(v == 2);
        for (int i = 0; i < _ticks.Length; i++) _ticks[i].gameObject.SetActive(v != 3);
    }
    private readonly Image _panel;
    private readonly RectTransform _lineRt;
    // Eased in root-local units.
    private float _tx, _ty;
    private float _cx = float.NaN;
    private float _cy;

    private int _look = -1;
    public void Tick(Player player) {
        bool vis = Policy.CanCompass;
        // While hidden, nothing else is updated, including pin collection.
        if (_root.gameObject.activeSelf != vis) _root.gameObject.SetActive(vis);
        if (!vis) {
            return;
        }
        if (_lang != Loc.Stamp) Relocalize();

        float yaw = Yaw(player);
        // Pins only need gathering about as often as Minimap rebuilds its own list;
        // sorting thirty markers every frame for a strip of twelve was the cost.
        if (Time.frameCount - _pinFrame >= 15) { _pinFrame = Time.frameCount; CollectPins(player); }
        // Mates move too; otherwise only a facing change redraws the strip.
        if (_mates == 0 && !float.IsNaN(_yaw) && Mathf.Abs(Mathf.DeltaAngle(yaw, _yaw)) < .05f && _pinFrame != Time.frameCount) return;
        _yaw = yaw;

        if (_look != 3) for (int i = 0; i < Ticks; i++) Slide(_ticks[i], _tickG[i], i * 15f, yaw, 1f);
        for (int i = 0; i < 4; i++) Slide(_letters[i].rectTransform, _letterG[i], i * 90f, yaw, 1f);
        for (int i = 0; i < MaxPins; i++) {
            var d = _pinData[i];
            if (d != null) {
                var at = d.m_pos;
                if (_pinMate[i]) {
                    // A live mate is followed where his player is.
                    var live = _pinLive[i];
                    // Without a live player the shown spot creeps toward the marker at a rate of 3
                    // per second, with the frame time capped at .034, and snaps when more than 500
                    // units away.
                    if (live) at = live.transform.position;
                    else at = (_pinPos[i] - at).sqrMagnitude > 250000 ? at : Vector3.Lerp(_pinPos[i], at, 1 - Mathf.Exp(-3 * Mathf.Min(Time.unscaledDeltaTime, .034f)));
                    _pinPos[i] = at;
                }
                var delta = at - player.transform.position;
                float dist = Mathf.Sqrt(delta.x * delta.x + delta.z * delta.z);
                // Multiplied into the slot's collected fade below, so a pin close underfoot fades
                // out.
                float nearFade = Mathf.Clamp01((dist - NearHide) / NearFade);
                // With growth on, size runs from 1.6 at 15 units to 1 at 150; at 82.5 units it is
                // 1.3.
                float pinSize = CompassPinSize.Value * (CompassPinGrow.Value ? Mathf.Lerp(1.6f, 1f, Mathf.InverseLerp(15f, 150f, dist)) : 1f);
                if (_pinScale[i] != pinSize) { _pinScale[i] = pinSize; _pinRts[i].localScale = new Vector3(pinSize, pinSize, 1); }
                Slide(_pinRts[i], _pinG[i], Mathf.Atan2(delta.x, delta.z) * Mathf.Rad2Deg, yaw, _pinFade[i] * nearFade);
            }
        }
    }

    /// <summary>Reveal grows from 0 at each end to 1 across the middle; alpha with it, so an edge reached is an icon already faded rather than one that just blinked out.</summary>
    private static void Slide(RectTransform rt, CanvasGroup g, float heading, float yaw, float fade) {
        // The signed angle from the facing: negative slides left, positive right.
        float d = Mathf.DeltaAngle(yaw, heading), a = Mathf.Abs(d);
        // Past 90° is off the strip altogether.
        bool alive = a <= 90f;
        if (rt.gameObject.activeSelf != alive) rt.gameObject.SetActive(alive);
        if (!alive) return;
        rt.anchoredPosition = new Vector2(d * PxPerDeg, rt.anchoredPosition.y);
        // Alpha holds at 1 up to 70 degrees and falls to 0 at 90; at 80 degrees a pin with fade 1
        // shows at .5.
        float alpha = (1 - Mathf.InverseLerp(70f, 90f, a)) * fade;
        if (g.alpha != alpha) g.alpha = alpha;
    }

    private static bool Shown(Minimap.PinData pin, PinMode mode) {
        if (pin == null || pin.m_icon == null || pin == MapPins.Riding) return false;
        // Adopt runs before the visibility tests below.
        if (Artisan.On) Artisan.Adopt(pin);
        if (LiveMarks.IsHid(pin) || pin.m_checked && !CompassChecked.Value) return false;
        // Live marks skip the position test; other pins must be marked in Marked mode, or not
        // hidden in other modes.
        if (!LiveMarks.IsPin(pin) && (mode == PinMode.Marked ? !MapPins.IsMarked(pin.m_pos) : MapPins.IsHidden(pin.m_pos))) return false;
        if (!MapPins.Visible(Minimap.instance, pin)) return false;
        switch (pin.m_type) {
            case Minimap.PinType.Shout:
            case Minimap.PinType.Ping:
            case Minimap.PinType.EventArea:
                return false;
            case Minimap.PinType.None:
                if (Artisan.On) {
                    int kind = Artisan.PinKind(pin);
                    // A nonzero kind decides alone, and only kind 2 is shown.
                    if (kind != 0) return kind == 2;
                }
                return pin.m_icon != null;
            default:
                return true;
        }
    }

    /// <summary>
    /// An exact name match wins at once; otherwise the nearest other player within 40 units (1600
    /// squared) of the marker, or null.
    /// </summary>
    private static Player Live(Minimap.PinData pin) {
        var all = Player.GetAllPlayers();
        Player best = null;
        float bestSq = 1600f;
        for (int i = 0; i < all.Count; i++) {
            var p = all[i];
            if (!p || p == Player.m_localPlayer) continue;
            if (p.GetPlayerName() == pin.m_name) return p;
            float sq = (p.transform.position - pin.m_pos).sqrMagnitude;
            if (sq < bestSq) { bestSq = sq; best = p; }
        }
        return best;
    }

    private void CollectPins(Player player) {
        var map = Minimap.instance;
        var pos = player.transform.position;
        Temp.Clear();
        var mode = CompassPins.Value;
        float yaw = Yaw(player);
        if (map && mode != PinMode.None) {
            var src = Pins(map);
            for (int s = 0; s < src.Count; s++) {
                var p = src[s].m_pos;
                // The ±120 degree cut is wider than the ±90 strip, so pins just past the edge are
                // already slotted as the player turns between collections.
                if (Utils.DistanceXZ(p, pos) > PinRange || Mathf.Abs(Mathf.DeltaAngle(yaw, Mathf.Atan2(p.x - pos.x, p.z - pos.z) * Mathf.Rad2Deg)) > 120f)
                    continue;
                if (Shown(src[s], mode)) Temp.Add(src[s]);
            }
        }
        // Nearest first; markers cluster, and the nearest gets the slot.
        _sortPos = pos;
        Temp.Sort(DistOrder);
        int n = 0;
        for (int i = 0; i < Temp.Count && n < MaxPins; i++) {
            float head = Mathf.Atan2(Temp[i].m_pos.x - pos.x, Temp[i].m_pos.z - pos.z) * Mathf.Rad2Deg;
            // Two of a kind within a couple of degrees is one pin wearing the nearer name.
            bool dup = false;
            for (int j = 0; j < n; j++)
                if (Temp[j].m_type == Temp[i].m_type && Temp[i].m_type != Minimap.PinType.Player && Mathf.Abs(Mathf.DeltaAngle(Heads[j], head)) < 2.5f) { dup = true; break; }
            // Kept pins are compacted to the front of Temp in place, so slot order stays nearest
            // first.
            if (!dup) { Heads[n] = head; Temp[n++] = Temp[i]; }
        }
        if (Temp.Count > n) Temp.RemoveRange(n, Temp.Count - n);
        // Keep each mate's glide across the re-pick, so it does not snap back to his marker.
        Glide.Clear();
        // Slots can change order on a re-pick, so glide positions are saved by pin reference, not
        // by slot.
        for (int i = 0; i < MaxPins; i++) if (_pinMate[i] && _pinData[i] != null) Glide[_pinData[i]] = _pinPos[i];
        for (int i = 0; i < MaxPins; i++) {
            var d = i < Temp.Count ? Temp[i] : null;
            bool mate = d != null && d.m_type == Minimap.PinType.Player;
            if (mate) _pinPos[i] = Glide.TryGetValue(d, out var was) ? was : d.m_pos;
            _pinData[i] = d;
            _pinLive[i] = mate ? Live(d) : null;
            // Icon size, label offset and colour change only when a slot switches between mate and
            // ordinary pin.
            if (_pinMate[i] != mate) {
                _pinMate[i] = mate;
                _pinGlow[i].enabled = mate;
                float sd = mate ? MateSize : PinSize;
                _pins[i].rectTransform.sizeDelta = new Vector2(sd, sd);
                _pinDist[i].rectTransform.anchoredPosition = new Vector2(0, -(sd + 1 + TextStyles.Legend.Baseline(1.1f) - TextStyles.Legend.Asc * TextStyles.Legend.Size));
                _pinDist[i].color = mate ? Mate : Palette.Linen;
            }
            if (d == null) {
                if (_pinRts[i].gameObject.activeSelf) _pinRts[i].gameObject.SetActive(false);
                continue;
            }
            // The compass points at a mate himself where he can be found, not at his marker.
            var target = _pinMate[i] ? _pinLive[i] ? _pinLive[i].transform.position : _pinPos[i] : d.m_pos;
            float dist = Utils.DistanceXZ(target, pos);
            // Only Icon3 pins look up a custom kind; others pass 0.
            int custom = d.m_type == Minimap.PinType.Icon3 ? MapPins.CustomOf(d.m_pos) : 0;
            string id = MapPins.IconFor(d.m_type, custom);
            // A pin with its own icon id uses that sprite; an ordinary marker keeps its stock sprite.
            var sprite = id != null ? Icons.Get(id) : d.m_icon;
            if (_pins[i].sprite != sprite) _pins[i].sprite = sprite;
            var tint = d.m_type == Minimap.PinType.Player && id != null ? Mate : MapPins.Tint(d, id);
            if (_pins[i].color != tint) _pins[i].color = tint;
            // Under a thousand the distance rounds to fives; past that, to hundreds.
            int dd = dist >= 1000 ? Mathf.RoundToInt(dist / 100) * 100 : Mathf.RoundToInt(dist / 5) * 5;
            bool named = CompassNames.Value && d.m_name.Length > 0;
            // The rounded distance and whether a name is shown share one key; 45 with a name gives
            // 91.
            int key = dd * 2 + (named ? 1 : 0);
            var nm = named ? d.m_name : null;
            string lang = Loc.Stamp;
            // Names and language are compared by reference, so a different string instance with
            // the same text only causes a rebuild, never stale text.
            if (key != _pinTextKey[i] || !ReferenceEquals(nm, _pinTextName[i]) || !ReferenceEquals(lang, _pinTextLang[i])) {
                _pinTextKey[i] = key; _pinTextName[i] = nm; _pinTextLang[i] = lang;
                string t = Loc.Dist(dd);
                if (named) t = Localization.instance.Localize(d.m_name) + " · " + t;
                if (_pinDist[i].text != t) _pinDist[i].text = t;
            }
            bool ps = d.m_checked;
            // The strike bar and the strikethrough style are toggled only on change; other font
            // style bits are preserved.
            if (_pinChecked[i] != ps) {
                _pinChecked[i] = ps;
                _pinStrike[i].SetActive(ps);
                var st = _pinDist[i].fontStyle;
                _pinDist[i].fontStyle = ps ? st | FontStyles.Strikethrough : st & ~FontStyles.Strikethrough;
            }
            // A mate's icon holds at full strength.
            _pinFade[i] = _pinMate[i] ? 1f : Mathf.Lerp(1f, .4f, Mathf.InverseLerp(PinRange * .25f, PinRange, dist)) * (ps ? .6f : 1f);
        }
        Glide.Clear();
        _mates = 0;
        // A nonzero count keeps Tick redrawing every frame, since mates move without the facing
        // changing.
        for (int i = 0; i < MaxPins; i++) if (_pinData[i] != null && _pinMate[i]) _mates++;
        _pinFrame = Time.frameCount;
    }
}
