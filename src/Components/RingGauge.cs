using TMPro;
using UnityEngine;
using UnityEngine.UI;
using LanlaNia.Core;
using LanlaNia.Theme;

namespace LanlaNia.Components;


/// <summary>
///   Round readout: a bordered disk with a filled arc track (0 at twelve, clockwise) and the
///   integer centred over it. The fill colour is set by the caller.
/// </summary>
public sealed class RingGauge
{
    public readonly RectTransform Root;
    private readonly Image _disk, _ghost, _fill;
    private readonly TextMeshProUGUI _text;
    /// <summary>
    /// Starts at 0 while the text shows its label default, so the first SetReadout(0, ...) still
    /// sets text because _last differs.
    /// </summary>
    private int _mode;          // 0 plain integer, 1 "a/b", 2 "a%", 3 centre text hidden
    private float _size;        // main font size, kept for the per-mode offset rules
    private readonly int _d;
    private readonly float _thick;

    // A shield overlay: its own arc just inside the track, plus its own readout below the main
    // one. Built on first use, so every gauge that never sees a shield pays nothing.
    private Image _shTrack, _shFill;
    private TextMeshProUGUI _shText;
    private TextStyle _shStyle;
    private bool _shOn;
    private float _mainBase;

    private int _last = int.MinValue, _lastB = int.MinValue;
    /// <summary>
    /// -1 lies outside the clamped range 0 to 1, so the first call always paints.
    /// </summary>
    private float _lastPct = -1f, _lastGhost = -1f, _lastSh = -1, _lastShA = -1;
    private int _shVal = int.MinValue, _shMode = -1;

    public RingGauge(Transform parent, string name, int d, float thickness, TextStyle style)
    {
        Root = Ui.Node(parent, name);
        Root.sizeDelta = new Vector2(d, d);
        _d = d;
        _thick = thickness;

        // The disk carries the border and the face.
        _disk = Ui.Skinned(Root, Theme.Skin.Circle(d, Theme.Styles.Circ), Theme.Styles.Circ.Pad, sliced: false);
        Ui.Register(_disk, Root, Theme.Styles.Circ);
        // The dark track is a full ring; ghost and fill are drawn over it, fill last so it sits on
        // top.
        Ui.Icon(Root, "track", Theme.Skin.Circle(d, new BoxStyle(0, Palette.Clear, Palette.Rgba(0, 0, 0, .5f), thickness)), Color.white, .5f, .5f, 0, 0, d);
        // Trailing arc behind the fill; the gap between the two shows the last change.
        var arc = Theme.Skin.Circle(d, new BoxStyle(0, Palette.Clear, Color.white, thickness));
        // Ghost and fill share one sprite; only their fill amount and colour differ.
        _ghost = Filled(arc, d, "ghost");
        _fill = Filled(arc, d, "fill");
        var tStyle = style;
        // The number sits centred in the disk.
        _text = Ui.Label(Root, "v", style, .5f, 0, (d - tStyle.Size * 1.3f) * .5f + tStyle.Baseline(), d, TextAlignmentOptions.Top);
        _size = style.Size;
        _mainBase = (d - style.Size * 1.3f) * .5f + style.Baseline();
    }

    private Image Filled(Sprite ring, int d, string name)
    {
        var i = Ui.Icon(Root, name, ring, Color.white, .5f, .5f, 0, 0, d);
        i.type = Image.Type.Filled; i.fillMethod = Image.FillMethod.Radial360;
        i.fillOrigin = (int)Image.Origin360.Top; i.fillClockwise = true; i.fillAmount = 0;
        return i;
    }

    public Image Disk => _disk;

    /// <summary>
    ///   Paint a shield arc inside the main track, with its own "+value" readout below the main
    ///   number. <paramref name="alpha"/> sets the arc's opacity; <paramref name="value"/> is what
    ///   the number shows. A zero value or fill hides the shield.
    /// </summary>
    public void SetShield(float pct, int value, Color color, float alpha)
    {
        pct = Mathf.Clamp01(pct);
        // Zero or negative value, or no fill, hides the shield; before the first real shield
        // nothing is built, and _shOn stays false so the null parts are not touched.
        if (value <= 0 || pct <= 0f)
        {
            if (_shOn) { _shOn = false; _shTrack.gameObject.SetActive(false); _shFill.gameObject.SetActive(false); _shText.gameObject.SetActive(false); }
            return;
        }
        if (_shFill == null) BuildShield();
        if (!_shOn)
        {
            _shOn = true;
            _shTrack.gameObject.SetActive(true); _shFill.gameObject.SetActive(true); _shText.gameObject.SetActive(true);
            // Clearing the caches on reshow forces fill, colour, text and placement to be written
            // again after being hidden.
            _shMode = -1; _shVal = int.MinValue; _lastSh = -1; _lastShA = -1;
        }
        if (pct != _lastSh) { _lastSh = pct; _shFill.fillAmount = pct; }
        // Colour is only rewritten when alpha changes, so a new colour with the same alpha is not
        // applied.
        if (alpha != _lastShA) { _lastShA = alpha; color.a = alpha; _shFill.color = color; }
        if (value != _shVal) { _shVal = value; _shText.SetText("+{0}", value); }
        // Place the shield number below the main readout; re-placed whenever the readout mode changes.
        if (_shMode != _mode)
        {
            _shMode = _mode;
            // With the main number hidden, the shield number centres in the disk; otherwise it
            // sits below, 0.42 of the font size for the smaller fraction and 0.72 otherwise.
            var mainY = _mode == 3 ? (_d - _shStyle.Size * 1.3f) * .5f + _shStyle.Baseline() : _mainBase + _size * (_mode == 1 ? .42f : .72f);
            _shText.rectTransform.anchoredPosition = new Vector2(0f, -(mainY - _shStyle.Asc * _shStyle.Size));
        }
    }
    private void BuildShield()
    {
        // The shield ring sits inside the main track with a 1.5 px gap each side; d 64 and
        // thickness 6 give 49.
        var inner = Mathf.RoundToInt(_d - (_thick + 1.5f) * 2f);
        // The shield arc is under half the main thickness and never below 3 px.
        var thick = Mathf.Max(3f, Mathf.Round(_thick * .45f));
        _shTrack = Ui.Icon(Root, "shtrack", Theme.Skin.Circle(inner, new BoxStyle(0, Palette.Clear, Palette.Rgba(0, 0, 0, .4f), thick)), Color.white, .5f, .5f, 0, 0, inner);
        var arc = Theme.Skin.Circle(inner, new BoxStyle(0, Palette.Clear, Color.white, thick));
        _shFill = Filled(arc, inner, "shield");
        _shFill.color = Palette.Rgba(0x96, 0xcd, 0xff, 1f);
        _shStyle = TextStyle.Bold(Mathf.Round(_size * .46f), Palette.Rgba(0xaa, 0xd7, 0xff, 1f))
            .Shadow(new Color(0, 0, 0, .9f), 1, 2, 0);
        _shText = Ui.Label(Root, "sv", _shStyle, .5f, 0, 0, _d, TextAlignmentOptions.Top);
        _shText.raycastTarget = false;
    }

    public void Set(float pct)
    {
        pct = Mathf.Clamp01(pct);
        if (pct == _lastPct) return;
        _lastPct = pct;
        _fill.fillAmount = pct;
    }

    /// <summary>
    ///   The trailing arc. <c>pct</c> is where the value was before the change, so the gap this
    ///   leaves against the real fill is the change itself.
    /// </summary>
    public void SetGhost(float pct, Color color)
    {
        pct = Mathf.Clamp01(pct);
        if (pct == _lastGhost) return;
        _lastGhost = pct;
        _ghost.fillAmount = pct;
        _ghost.color = color;
    }

    public void SetColor(Color c) { if (_fill.color != c) _fill.color = c; }

    /// <summary>Plain integer readout.</summary>
    public void SetValue(int v) => SetReadout(0, v, 0);

    /// <summary>
    ///   The centre readout. 0 is the bare integer; 1 an "a/b" fraction shrunk to 62% to fit the
    ///   disk (falls back to 0 when b is negative); 2 "a%"; 3 hides the centre text.
    /// </summary>
    public void SetReadout(int mode, int a, int b)
    {
        // A negative denominator drops the fraction to the plain integer, before the cache test,
        // so both calls compare alike.
        if (mode == 1 && b < 0) mode = 0;
        if (a == _last && b == _lastB && mode == _mode) return;
        if (mode != _mode)
        {
            _mode = mode;
            // Mode 3 writes no text, and switching back rewrites it because only the mode changed.
            _text.gameObject.SetActive(mode != 3);
            _text.fontSize = mode == 1 ? _size * .62f : _size;
        }
        _last = a; _lastB = b;
        if (mode == 1) _text.SetText("{0}/{1}", a, b);
        else if (mode == 2) _text.SetText("{0}%", a);
        else if (mode == 0) _text.SetText("{0}", a);
    }
}
