using System.Collections.Generic;
using LanlaNia.Theme;
using UnityEngine;
using UnityEngine.UI;
using Shadow = LanlaNia.Theme.Shadow;

namespace LanlaNia.Components
{
    public sealed class KeyUnit : MonoBehaviour { public bool Below; }

    /// <summary>
    /// A percentage bar: the track <see cref="Back"/> for a skin, the <see cref="Root"/> for a
    /// clip box. Horizontal bars fill west→east, vertical bars fill bottom-up.
    /// </summary>
    public sealed class Meter
    {
        /// <summary>Clip box: size it and place it; the fill is its child.</summary>
        public readonly RectTransform Root;

        readonly RectTransform _fill;
        readonly RoundedFill _graphic;
        readonly List<RectTransform> _tickPool = new List<RectTransform>(8);
        readonly RectTransform _ticks;
        static readonly Color TickColor = new Color(0f, 0f, 0f, 0.4f);
        readonly float _pad;
        readonly bool _vertical;
        static readonly Color LockShade = new Color(.05f, .035f, .025f, .34f);
        static readonly Color LockLine = new Color(.85f, .72f, .43f, .22f);
        float _innerW, _innerH, _last = -1f;

        /// <summary>A second fill that trails <see cref="_fill"/>, placed under the main fill;
        /// null until SetGhost is called with a positive value.</summary>
        RectTransform _ghost;
        float _lastGhost = -1f, _fillRadius;
        int _shape = -1;              // the shape kind; -1 until SetShape is called
        int _shapeT = -1;

        /// <summary>90° steps applied to the fill and the track's shadows.</summary>
        int _turn;
        readonly BoxStyle _track;
        readonly Image _bg;
        RoundedFill _ghostFill;
        int _tickCount = -1;
        RectTransform _lock;        // the shade over the part of the track that is out of reach
        RectTransform _lockHatch;   // its lower edge — the line where it starts
        float _lastLock = -1f;

        /// <summary>
        /// A meter with a sliced track, a gradient fill and a glow under the fill.
        /// </summary>
        /// <param name="top">Bar colour at the ortho-up end.</param>
        /// <param name="bottom">Bar colour at the opposite end.</param>
        /// <param name="fillRadius">The fill's own corner radius.</param>
        public Meter(Transform parent, string name, int w, int h, BoxStyle track,
            float padding, float fillRadius, Color top, Color bottom, Color glow, float glowW,
            bool vertical)
        {
            _vertical = vertical;

            _pad = padding;
            _fillRadius = fillRadius;
            _track = track;
            Root = Ui.Node(parent, name);
            Root.sizeDelta = new Vector2(w, h);
            _bg = Ui.Skinned(Root, vertical ? Skin.SlicedV(w, track) : Skin.Sliced(h, track), track.Pad);
            _innerW = w - padding * 2f;
            _innerH = h - padding * 2f;
            _fill = Ui.BL(Root, "fill", padding, padding, _innerW, _innerH);
            _graphic = Ui.Fill(_fill, fillRadius, top, bottom);
            _graphic.SetGlow(glow, glowW);

            // Drawn over the fill (sibling order).
            _ticks = Ui.BL(Root, "ticks", padding, padding, _innerW, _innerH);
        }

        /// <summary>The rendered fill's corner radius.</summary>
        public float FillRadius { get { return _fillRadius; } }

        /// <summary>The bar's track <see cref="Image"/>.</summary>
        public Image Back { get { return _bg; } }

        /// <summary>Recolour both gradient stops of the main fill.</summary>
        public void SetColors(Color top, Color bottom)
        {
            _graphic.SetColors(top, bottom);
        }

        /// <summary>
        /// Re-cuts the track's sprite for the given shape at the bar's smaller dimension and
        /// moves the fill's corner radius to match; <paramref name="turn"/> (degrees, in 90°
        /// steps) turns the fill and the track's shadows. Does nothing when shape, size and
        /// turn are unchanged.
        /// </summary>
        public void SetShape(int shape, float turn = 0f)
        {
            int outer = Mathf.RoundToInt(_vertical ? Root.sizeDelta.x : Root.sizeDelta.y);
            // Normalises degrees to a quarter-turn count in 0..3, negatives included: -90 gives
            // (-1 % 4 + 4) % 4 = 3, 450 gives 5 % 4 = 1.
            int t = ((int)Mathf.Round(turn / 90f) % 4 + 4) % 4;
            if (shape == _shape && outer == _shapeT && t == _turn) return;
            _shape = shape;
            _shapeT = outer;
            _turn = t;
            // The inner extent never drops below 2, so a bar thinner than twice its padding still
            // gets a positive fill radius.
            float min = Mathf.Max(2f, outer - _pad * 2f);
            Skin.Shape kind = (Skin.Shape)shape;
            float bg, fill;
            switch (kind)
            {
                case Skin.Shape.Circle:
                    bg = outer * .5f; fill = min * .5f;
                    break;
                case Skin.Shape.Diamond:
                    bg = 2f; fill = 1f;
                    break;
                case Skin.Shape.Tab:
                    // Tab corners scale with the bar's thickness, at least 3; the fill's radius
                    // sits one padding inside the track's so the curves stay concentric.
                    bg = Mathf.Max(3f, outer * .3f);
                    fill = Mathf.Max(1f, bg - _pad);
                    break;
                default:
                    bg = 6f; fill = 3f;
                    break;
            }

            // The track's shadow offsets turn with the bar, one 90° step at a time.
            BoxStyle b = _track.Rounded(bg);
            if (t != 0 && b.Shadows.Length > 0)
            {
                // A fresh array is filled, so the offsets in the original style's array are left
                // as they were.
                Shadow[] s = new Shadow[b.Shadows.Length];
                for (int i = 0; i < s.Length; i++)
                {
                    Shadow sh = b.Shadows[i];
                    float x = sh.X, y = sh.Y;
                    // Each pass turns the offset one quarter: (x, y) becomes (y, -x), so a shadow
                    // at (0, -2) moves to (-2, 0) after one step and to (0, 2) after two.
                    for (int q = 0; q < t; q++)
                    {
                        float n = y;
                        y = -x;
                        x = n;
                    }

                    sh.X = x;
                    sh.Y = y;
                    s[i] = sh;
                }

                b.Shadows = s;
            }

            _bg.sprite = _vertical ? Skin.SlicedV(outer, b) : Skin.Sliced(outer, b);
            _fillRadius = fill;
            _graphic.SetRadius(fill);
            _graphic.SetTurn(t);
            if (_ghostFill != null)
            {
                _ghostFill.SetRadius(fill);
                _ghostFill.SetTurn(t);
            }
        }

        public void SetGhost(float pct, Color color)
        {
            if (pct < 0f) pct = 0f;
            else if (pct > 1f) pct = 1f;

            if (_ghost == null)
            {
                // The ghost is only built for a positive value; zero or less before that leaves it
                // null.
                if (pct <= 0f) return;

                _ghost = Ui.BL(Root, "ghost", _pad, _pad, _innerW, _innerH);
                // Taking the fill's sibling index pushes the fill one slot up, so the ghost draws
                // beneath the main fill and only its trailing part shows.
                _ghost.SetSiblingIndex(_fill.GetSiblingIndex());
                _ghostFill = Ui.Fill(_ghost, _fillRadius, color, color);
                _ghostFill.SetTurn(_turn);
            }

            // Skips the rewrite when the clamped value is unchanged; Resize resets _lastGhost to
            // -1 so the next call always applies.
            if (pct == _lastGhost) return;
            _lastGhost = pct;
            _ghost.sizeDelta =
                _vertical
                    ? new Vector2(_innerW, _innerH * pct)
                    : new Vector2(_innerW * pct, _innerH);
        }

        /// <summary>
        /// Darkens the track above <paramref name="reach"/> (a fraction of the full bar) and
        /// draws a dim gold line at the lower edge of that region. Vertical layouts only;
        /// &gt;= 1, a negative value or a region under 3 pixels clears.
        /// </summary>
        public void SetLocked(float reach)
        {
            if (!_vertical) return;
            // Clears at 0.999 and above, not only at 1, and also when the shaded strip would be
            // under 3 pixels, e.g. reach 0.98 on a 100-pixel inner height leaves 2 pixels.
            if (reach >= .999f || reach < 0f || (1f - reach) * _innerH < 3f)
            {
                if (_lock != null && _lock.gameObject.activeSelf) _lock.gameObject.SetActive(false);
                // Reset so that re-enabling with the earlier reach still repositions the shade.
                _lastLock = -1f;
                return;
            }

            if (_lock == null)
            {
                _lock = Ui.BL(Root, "locked", _pad, _pad, _innerW, _innerH);
                // Same index trick as the ghost: the shade lands just below the tick strip, so
                // ticks stay visible over the darkened region.
                _lock.SetSiblingIndex(_ticks.GetSiblingIndex());
                Ui.Fill(_lock, 3f, LockShade, LockShade);
                _lockHatch = Ui.Place(Ui.Node(_lock, "edge"), 0f, 0f, 0f, 0f, _innerW, 1f);
                Graphic g = _lockHatch.gameObject.AddComponent<Image>();
                g.color = LockLine;
                g.raycastTarget = false;
            }

            // Re-activated before the early return, since a hidden shade keeps its old placement
            // and only needs showing again.
            if (!_lock.gameObject.activeSelf) _lock.gameObject.SetActive(true);
            if (reach == _lastLock) return;
            _lastLock = reach;
            float h = _innerH * (1f - reach);
            // The shade starts at the reach height and runs to the top, e.g. reach 0.6 on a
            // 100-pixel inner height starts 60 above the padding and is 40 tall.
            _lock.anchoredPosition = new Vector2(_pad, _pad + _innerH * reach);
            _lock.sizeDelta = new Vector2(_innerW, h);
            _lockHatch.sizeDelta = new Vector2(_innerW, 1f);
        }

        public void Resize(float w, float h)
        {
            Root.sizeDelta = new Vector2(w, h);
            _innerW = w - _pad * 2f;
            _innerH = h - _pad * 2f;
            _ticks.sizeDelta = new Vector2(_innerW, _innerH);
            // Stored values are reset because sizes were derived from the old inner extent; the
            // next Set, SetGhost or SetLocked call recomputes them.
            _last = -1f;
            _lastGhost = -1f;
            _lastLock = -1f;

            // The tick strip covers the inner extent, which changes with Root; _tickCount is
            // unchanged so SetTicks would early-out on the same segment count.
            int s = _tickCount;
            _tickCount = -1;
            SetTicks(s);

            // The track's corners follow Root's smaller dimension, so the shape is re-cut.
            if (_shape >= 0) SetShape(_shape, _turn * 90f);
        }

        public void Set(float pct)
        {
            if (pct < 0f) pct = 0f;
            else if (pct > 1f) pct = 1f;
            // Equal values return early, so repeated calls each frame don't touch the layout;
            // _last starts at -1 so the first call always applies.
            if (pct == _last) return;
            _last = pct;
            _fill.sizeDelta =
                _vertical
                    ? new Vector2(_innerW, _innerH * pct)
                    : new Vector2(_innerW * pct, _innerH);
        }

        /// <summary>
        /// <paramref name="segments"/> - 1 hairlines at even fractions (5 segments, 4 lines).
        /// Pooled, so count changes reuse the existing lines.
        /// </summary>
        public void SetTicks(int segments)
        {
            if (segments == _tickCount) return;
            _tickCount = segments;

            // One or fewer segments, or more than 48, draws no lines; pool entries past the count
            // are hidden, not destroyed.
            int n = segments > 1 && segments <= 48 ? segments - 1 : 0;

            for (int i = _tickPool.Count; i < n; i++)
            {
                RectTransform t = Ui.Node(_ticks, "t");
                Graphic g = t.gameObject.AddComponent<Image>();
                g.color = TickColor;
                g.raycastTarget = false;
                _tickPool.Add(t);
            }

            for (int i = 0; i < _tickPool.Count; i++)
            {
                RectTransform t = _tickPool[i];
                bool a = i < n;
                if (t.gameObject.activeSelf != a) t.gameObject.SetActive(a);
                if (!a) continue;
                // The line sits at fraction (i + 1) / segments, rounded to a whole pixel and
                // shifted half a pixel so the 1-pixel line centres on it: 4 segments over 200
                // pixels puts lines at 49.5, 99.5 and 149.5.
                float at = (i + 1f) / segments;
                Ui.Place
                (
                    t, 0f, 0f,
                    _vertical ? 0f : Mathf.Round(_innerW * at) - .5f,
                    _vertical ? Mathf.Round(_innerH * at) - .5f : 0f,
                    _vertical ? _innerW : 1f,
                    _vertical ? 1f : _innerH
                );
            }
        }
    }
}
