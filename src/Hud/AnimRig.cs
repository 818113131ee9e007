using System;
using System.Collections.Generic;
using LanlaNia.Components;
using LanlaNia.Core;
using static LanlaNia.Core.Prefs;
using LanlaNia.Theme;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace LanlaNia.Hud;

/// <summary>Compass tab chrome lift.</summary>
public sealed class TabCover
{
    private float _k;
    private Rect _f;
    private bool _ok;
    /// <summary>Eased cover opacity, 1 when the cover is fully down.</summary>
    public float Alpha => (1f - _k) * (1f - _k);
    /// <summary>True while the cover still moves toward its target.</summary>
    public bool Tick(Func<Rect> frame)
    {
        float target = 0f;
        if (HudRoot.TabOn)
        {
            // The frame is sampled only on a fresh tab-open or when the cover is almost down, so
            // the target stays fixed while the cover travels.
            if (!_ok || _k < 0.01f)
            {
                if (frame != null)
                {
                    _f = frame();
                    _ok = true;
                }
            }
            target = HudRoot.CoverTarget(_f);
        }
        else
        {
            // Forgets the sampled frame so the next tab-open takes a fresh one.
            _ok = false;
        }
        // Exact compare works because MoveTowards lands exactly on the target.
        if (_k == target)
        {
            return false;
        }
        // 5.5 units per second, so a full 0 to 1 move takes about 0.18s.
        _k = Mathf.MoveTowards(_k, target, Time.unscaledDeltaTime * 5.5f);
        return true;
    }
}

/// <summary>Keep text upright under a rotated window: record the unrotated place (scanned
/// every ~0.5s) and re-place against it every frame, counter-rotating to the set value.</summary>
public sealed class TextUpright
{
    private sealed class Rec
    {
        public RectTransform Rt;
        public Vector2 Ap0;
        public Vector2 Applied;
        public Quaternion Rot0;
        public bool On;
        public KeyUnit Unit;
        public TMP_Text Tmp;
    }

    private readonly List<Rec> _recs = new List<Rec>(32);
    private readonly HashSet<RectTransform> _known = new HashSet<RectTransform>();
    private readonly List<KeyUnit> _units = new List<KeyUnit>(16);
    private readonly List<TMP_Text> _tmp = new List<TMP_Text>(32);
    private readonly List<Image> _img = new List<Image>(64);
    private float _next;
    public void Tick(RectTransform inner, float rot)
    {
        if (rot == 0f)
        {
            if (_recs.Count > 0)
            {
                Restore();
            }
            return;
        }
        float now = Time.unscaledTime;
        if (now >= _next)
        {
            _next = now + 0.5f;
            Scan(inner);
        }
        // The window leans by Euler(0,0,-rot); its inverse, applied on each child's own rotation,
        // cancels the lean.
        Quaternion inv = Quaternion.Inverse(Quaternion.Euler(0f, 0f, -rot));
        float ang = -rot * Mathf.Deg2Rad;
        float s = Mathf.Abs(Mathf.Sin(ang));
        float c = Mathf.Abs(Mathf.Cos(ang));
        for (int i = 0; i < _recs.Count; i++)
        {
            Rec r = _recs[i];
            RectTransform rt = r.Rt;
            if (!rt)
            {
                continue;
            }
            // A position different from what was last written means something else moved the rect,
            // so that becomes the new unrotated base.
            if (!r.On || rt.anchoredPosition != r.Applied)
            {
                r.Ap0 = rt.anchoredPosition;
                r.On = true;
            }
            Rect rect = rt.rect;
            // Offset from the pivot to the rect center; the counter-rotation turns about this
            // point, not the pivot.
            Vector2 o = new Vector2((0.5f - rt.pivot.x) * rect.width, (0.5f - rt.pivot.y) * rect.height);
            if (r.Tmp)
            {
                Bounds b = r.Tmp.textBounds;
                if (b.size.x > 0f && b.size.y > 0f)
                {
                    // Visible text is centered on its glyph bounds, not its box; empty bounds keep
                    // the rect center.
                    o = b.center;
                }
            }
            Vector3 d = Vector3.Scale(new Vector3(o.x, o.y, 0f), rt.localScale);
            Quaternion rot0 = inv * r.Rot0;
            // Moves the anchored position so turning from Rot0 to rot0 happens about o instead of
            // the pivot.
            Vector2 apw = r.Ap0 + (Vector2)(r.Rot0 * d - rot0 * d);
            if (r.Unit)
            {
                Vector2 ext = Vector2.Scale(rect.size, rt.localScale);
                // Drops the unit by how much its rotated bounding box grows below its center.
                // Example at 90 degrees with a 40x20 extent: s=1, c=0, 20+0-10 = 10 down.
                float below = r.Unit.Below ? s * ext.x * 0.5f + c * ext.y * 0.5f - ext.y * 0.5f : 0f;
                apw.y -= below;
            }
            if (rt.anchoredPosition != apw)
            {
                rt.anchoredPosition = apw;
            }
            // Stored even when nothing was written, so the next frame can spot an outside move.
            r.Applied = apw;
            if (rt.localRotation != rot0)
            {
                rt.localRotation = rot0;
            }
        }
    }

    /// <summary>Upright candidates: key units (the slot's own KeyUnit), texts not parented
    /// to a unit, and roughly square simple icons between 6 and 100px.</summary>
    private void Scan(RectTransform inner)
    {
        // Reverse walk keeps indices valid across RemoveAt; destroyed entries leave both the list
        // and the set.
        for (int i = _recs.Count - 1; i >= 0; i--)
        {
            if (!_recs[i].Rt)
            {
                _known.Remove(_recs[i].Rt);
                _recs.RemoveAt(i);
            }
        }
        inner.GetComponentsInChildren<TMP_Text>(true, _tmp);
        inner.GetComponentsInChildren<KeyUnit>(true, _units);
        for (int u = 0; u < _units.Count; u++)
        {
            RectTransform rt = (RectTransform)_units[u].transform;
            if (_known.Add(rt))
            {
                _recs.Add(new Rec { Rt = rt, Ap0 = rt.anchoredPosition, Rot0 = rt.localRotation, Unit = _units[u] });
            }
        }
        _units.Clear();
        for (int i = 0; i < _tmp.Count; i++)
        {
            RectTransform rt = _tmp[i].rectTransform;
            // Text under a key unit turns with that unit's counter-rotation; tracking it too would
            // counter it twice.
            if (rt.parent && rt.parent.GetComponent<KeyUnit>())
            {
                continue;
            }
            if (_known.Add(rt))
            {
                _recs.Add(new Rec { Rt = rt, Ap0 = rt.anchoredPosition, Rot0 = rt.localRotation, Tmp = _tmp[i] });
            }
        }
        _tmp.Clear();
        inner.GetComponentsInChildren<Image>(true, _img);
        for (int i = 0; i < _img.Count; i++)
        {
            Image im = _img[i];
            RectTransform rt = im.rectTransform;
            if (im.type != Image.Type.Simple || !im.sprite || rt.rect.width > 100f || rt.rect.height > 100f ||
                rt.rect.width < 6f)
            {
                continue;
            }
            // Max(1, h) keeps the division finite; 0.75 to 1.34 keeps only roughly square icons.
            float ar = rt.rect.width / Mathf.Max(1f, rt.rect.height);
            if (ar < 0.75f || ar > 1.34f || !_known.Add(rt))
            {
                continue;
            }
            _recs.Add(new Rec { Rt = rt, Ap0 = rt.anchoredPosition, Rot0 = rt.localRotation });
        }
        _img.Clear();
    }

    private void Restore()
    {
        for (int i = 0; i < _recs.Count; i++)
        {
            Rec r = _recs[i];
            if (r.Rt && r.On)
            {
                // If the position is still what was written, the base goes back; if someone else
                // moved it, their position stays.
                Vector2 keep = r.Rt.anchoredPosition == r.Applied ? r.Ap0 : r.Rt.anchoredPosition;
                r.Rt.anchoredPosition = keep;
                r.Rt.localRotation = r.Rot0;
            }
        }
        _recs.Clear();
        _known.Clear();
        // Zero makes the next leaned Tick scan at once.
        _next = 0f;
    }
}

/// <summary>Text size scaling for one element. A size set by someone else becomes the new
/// base; after four such moves the text is frozen at its original size times the factor
/// until the factor changes.</summary>
public sealed class TextSizer
{
    private sealed class Rec
    {
        public TMP_Text T;
        public float Base;
        public float Applied;
        public float Orig;
        public float FrozenK;
        public int Moves;
        public bool Frozen;
    }

    private readonly List<Rec> _recs = new List<Rec>(32);
    private readonly HashSet<TMP_Text> _known = new HashSet<TMP_Text>();
    private readonly List<TMP_Text> _tmp = new List<TMP_Text>(32);
    private float _k = 1f;
    private float _next;

    public void Tick(RectTransform inner, float k)
    {
        // Nothing is scaled and nothing needs undoing.
        if (k == 1f && _recs.Count == 0)
        {
            return;
        }
        float now = Time.unscaledTime;
        // Rescans only when the factor changes, otherwise at most every 0.5s.
        if (k == _k && now < _next)
        {
            return;
        }
        _k = k;
        _next = now + 0.5f;
        inner.GetComponentsInChildren<TMP_Text>(true, _tmp);
        for (int i = 0; i < _tmp.Count; i++)
        {
            if (_known.Add(_tmp[i]))
            {
                // Applied -1 marks "never written", so the first pass does not count as an outside
                // move.
                _recs.Add(new Rec { T = _tmp[i], Base = _tmp[i].fontSize, Orig = _tmp[i].fontSize, Applied = -1f });
            }
        }
        _tmp.Clear();
        for (int i = _recs.Count - 1; i >= 0; i--)
        {
            Rec r = _recs[i];
            if (!r.T)
            {
                _known.Remove(r.T);
                _recs.RemoveAt(i);
                continue;
            }
            if (r.Frozen)
            {
                if (k == r.FrozenK)
                {
                    continue;
                }
                r.Frozen = false;
                r.Moves = 0;
                r.Base = r.Orig;
                r.Applied = -1f;
            }
            float size = r.T.fontSize;
            // The size differs from what was last written, so something else set it.
            if (r.Applied >= 0f && size != r.Applied)
            {
                // Returning to the base is not a new move and clears the count.
                if (size == r.Base)
                {
                    r.Moves = 0;
                }
                else if (++r.Moves >= 4)
                {
                    r.Frozen = true;
                    r.FrozenK = k;
                    r.Base = r.Orig;
                    // Frozen at the original size: Orig 20 with k 1.2 gives 24, whatever others
                    // set.
                    r.Applied = r.Orig * k;
                    r.T.fontSize = r.Applied;
                    continue;
                }
                else
                {
                    r.Base = size;
                }
            }
            else
            {
                r.Moves = 0;
            }
            float want = r.Base * k;
            if (r.T.fontSize != want)
            {
                r.T.fontSize = want;
            }
            r.Applied = want;
        }
        // At factor 1 every size is back at its base, so records are dropped; the next factor
        // starts from the sizes current then.
        if (k == 1f)
        {
            _recs.Clear();
            _known.Clear();
        }
    }
}

/// <summary>Per-element idle and AFK fade: activity resets the idle clock, an open
/// editor keeps the element up.</summary>
public sealed class ElemFx
{
    private readonly Elem _e;
    private float _busyAt;
    private float _k = 1f;
    public float K { get; private set; } = 1f;
    public ElemFx(Elem e)
    {
        _e = e;
        _busyAt = Time.unscaledTime;
    }
    public bool Tick(bool busy)
    {
        float now = Time.unscaledTime;
        bool edit = HudEditor.Open;
        // With idle hide off, the idle clock is held at now.
        if (busy || edit || !_e.IdleHide.Value)
        {
            _busyAt = now;
        }
        float want = 1f;
        if (_e.IdleHide.Value && now - _busyAt >= _e.IdleSecs.Value)
        {
            want = 0f;
        }
        // An open editor exempts the element from the AFK fade as well.
        if (!edit && _e.AfkHide.Value && Afk.Idle >= _e.AfkSecs.Value)
        {
            want = 0f;
        }
        if (_k == want)
        {
            return false;
        }
        // 3 units per second, a full fade in about 0.33s.
        _k = Mathf.MoveTowards(_k, want, Time.unscaledDeltaTime * 3f);
        // Ease-out curve: _k 0.5 gives K 0.75.
        K = _k * (2f - _k);
        return true;
    }
}

/// <summary>One element's live wrapper: every per-frame presentation input, with the
/// reference's own live frame as the placement target.</summary>
public sealed class ElemRig
{
    public readonly Elem E;
    public readonly RectTransform Layer;
    private readonly RectTransform _ref;
    private RectTransform[] _frame;
    /// <summary>Wrapper below the layer carrying fade, scale and rotation; children already
    /// under the layer are moved into it.</summary>
    private readonly RectTransform _inner;
    private readonly CanvasGroup _group;
    private readonly ElemFx _fx;
    private readonly TabCover _cover = new TabCover();
    private Func<Rect> _frameFn;
    private bool _hid;
    private Canvas _canvas;
    private bool _placed;
    private float _slide;
    private int _anim = -1;
    private float _op = -1f;
    private float _scale = 1f;
    private float _rot;
    private bool _pivoted;
    private readonly TextUpright _upright = new TextUpright();
    private readonly TextSizer _sizer = new TextSizer();
    // Slot root only; re-applies on change and at most once a second otherwise.
    private readonly BackdropSync _back = new BackdropSync();
    private readonly List<Image> _imgs = new List<Image>(64);
    // Auto frame scan, throttled 0.5s, reading only the image rects' own live
    // corners, so it fits any frame art.
    private static readonly Vector3[] AutoCorners = new Vector3[4];
    private static readonly int SlotRig = Perf.SubSlot("hud.rigs");
    private float _autoAt = -1f;
    private float _autoK = 1f;
    private Vector2 _autoC;
    private Rect _auto;
    private bool _autoOk;
    public bool Auto;
    private ElemCaption _cap;
    public ElemRig(Elem e, RectTransform layer, RectTransform reference, params RectTransform[] frame)
    {
        E = e;
        // These delegates read Layer and _ref when called, not when bound, so binding before
        // assignment is fine.
        e.LiveFrame = Frame;
        e.LiveRef = Center;
        e.LiveUnit = () => Mathf.Abs(Layer.lossyScale.x);
        Layer = layer;
        _ref = reference;
        _frame = frame;
        // Strangers already under the layer ride along into the inner.
        RectTransform inner = _inner = Ui.Stretch(layer, "fx");
        var stray = new List<Transform>(layer.childCount);
        foreach (Transform t in layer)
        {
            if (t != (Transform)inner)
            {
                stray.Add(t);
            }
        }
        for (int i = 0; i < stray.Count; i++)
        {
            stray[i].SetParent(inner, false);
        }
        _group = Ui.Group(inner);
        _cap = new ElemCaption(e, inner);
        _group.alpha = 1f;
        _fx = new ElemFx(e);
    }
    public bool Shown => Layer.gameObject.activeInHierarchy;
    public RectTransform Inner => _inner;
    public RectTransform Ref => _ref;
    public float Alpha => _group.alpha;
    public void SetFrames(params RectTransform[] frame)
    {
        _frame = frame;
    }
    public void Tick(bool busy)
    {
        long p = Perf.Begin();
        int mode = (int)E.Anim.Value;
        float op = E.Alpha;
        bool hid = HudEditor.Hides(E);
        // Compass tabs: the cover follows the whole screen for the crosshair and center.
        bool grow = _cover.Tick(_frameFn ?? (_frameFn = E == Prefs.Crosshair || E == Prefs.Center ? (Func<Rect>)Whole : Frame));
        // The non-short-circuit | keeps _fx.Tick running every frame, so the fade clock always
        // advances.
        if (_fx.Tick(busy) | grow || mode != _anim || op != _op || hid != _hid)
        {
            _anim = mode;
            _op = op;
            _hid = hid;
            // Mode 1 only slides; its alpha ignores the fade.
            bool play = mode != 1;
            _group.alpha = hid ? 0f : (play ? _fx.K : 1f) * op * _cover.Alpha;
            _slide = mode == 1 || mode == 3 ? 1f - _fx.K : 0f;
            // The first scale away from 1 sets the pivot once.
            float s = mode == 2 ? 0.55f + 0.45f * _fx.K : 1f;
            if (s != _scale)
            {
                _scale = s;
                if (s != 1f && !_pivoted)
                {
                    Pivot();
                }
                _inner.localScale = new Vector3(s, s, 1f);
            }
        }
        _back.Tick(E, _inner);
        // Rotation around the determined pivot; while the pivot cannot be set the
        // rotation waits and retries next frame.
        float rot = E.Rot;
        if (rot != _rot)
        {
            // Rotation back to 0 needs no pivot; any other angle waits until the pivot shift
            // succeeds.
            if (rot == 0f || _pivoted || Pivot())
            {
                _rot = rot;
                _inner.localRotation = Quaternion.Euler(0f, 0f, -rot);
            }
        }
        // Text upright under the lean, then the text size factor.
        _upright.Tick(_inner, _rot);
        // Without a text size setting, factor 1 restores sizes and drops the records.
        _sizer.Tick(_inner, E.HasTextSize ? E.Text : 1f);
        HudPlace.Place(E, Layer, _ref, HudPlace.Cam(ref _canvas, _ref), _slide, ref _placed, mode == 3 ? 34f : -1f);
        // The caption follows the live frame.
        if (_cap.Wanted)
        {
            _cap.Tick(Frame(), HudPlace.Cam(ref _canvas, _ref));
        }
        Perf.End(SlotRig, p);
    }
    /// <summary>Determined pivot (the element's own screen center) as a one-time layout
    /// pivot shift. False while the conversion fails; the caller retries next frame.</summary>
    private bool Pivot()
    {
        Camera cam = HudPlace.Cam(ref _canvas, _ref);
        Vector2 c = HudPlace.Center(_ref, cam);
        if (!RectTransformUtility.ScreenPointToLocalPointInRectangle(_inner, c, cam, out Vector2 lp))
        {
            return false;
        }
        Vector2 sz = _inner.rect.size;
        if (sz.x <= 0f || sz.y <= 0f)
        {
            return false;
        }
        // Pivot moves in normalized units: a local offset of 30 on a 300-wide rect adds 0.1.
        _inner.pivot = _inner.pivot + new Vector2(lp.x / sz.x, lp.y / sz.y);
        _pivoted = true;
        return true;
    }
    /// <summary>Auto editor frame: the union of the enabled, visible image rects around
    /// the element's own reference. False when no art shows.</summary>
    private bool AutoFrame(Camera cam, out Rect r)
    {
        Vector2 c = HudPlace.Center(_ref, cam);
        float u = Layer.localScale.x;
        if (Time.unscaledTime >= _autoAt)
        {
            _autoAt = Time.unscaledTime + 0.5f;
            _autoC = c;
            // Falls back to 1 for a non-positive scale so the ratio below never divides by zero.
            _autoK = u > 0f ? u : 1f;
            Scan(cam);
        }
        if (!_autoOk)
        {
            r = default;
            return false;
        }
        // Between scans relocate by the offset from the scan center and
        // scale the union by the layer's scale ratio since then.
        float f = u > 0f ? u / _autoK : 1f;
        // Example: layer scale going from 1 to 2 doubles the union and its offset from the center.
        r = new Rect(c + (_auto.min - _autoC) * f, _auto.size * f);
        return true;
    }
    /// <summary>Union of enabled, visible image corners, skipping any image wider or taller
    /// than 80% of the screen.</summary>
    private void Scan(Camera cam)
    {
        // Inactive images are not collected at all.
        _inner.GetComponentsInChildren(false, _imgs);
        Vector2 mn = new Vector2(float.MaxValue, float.MaxValue);
        Vector2 mx = new Vector2(float.MinValue, float.MinValue);
        float maxW = Screen.width * 0.8f;
        float maxH = Screen.height * 0.8f;
        _autoOk = false;
        for (int i = 0; i < _imgs.Count; i++)
        {
            Image im = _imgs[i];
            if (!im.enabled || im.color.a * im.canvasRenderer.GetInheritedAlpha() < 0.08f)
            {
                continue; // switched off or nearly transparent
            }
            RectTransform rt = im.rectTransform;
            // A full-stretch rect that reaches past its parent's corners: use the
            // parent's rect for the union instead.
            if (rt.anchorMin == Vector2.zero && rt.anchorMax == Vector2.one &&
                (rt.offsetMin.x < 0f || rt.offsetMin.y < 0f) &&
                rt.parent is RectTransform pr)
            {
                rt = pr;
            }
            rt.GetWorldCorners(AutoCorners);
            Vector2 a = RectTransformUtility.WorldToScreenPoint(cam, AutoCorners[0]);
            Vector2 b = RectTransformUtility.WorldToScreenPoint(cam, AutoCorners[1]);
            Vector2 d = RectTransformUtility.WorldToScreenPoint(cam, AutoCorners[2]);
            Vector2 e = RectTransformUtility.WorldToScreenPoint(cam, AutoCorners[3]);
            Vector2 lo = Vector2.Min(Vector2.Min(a, b), Vector2.Min(d, e));
            Vector2 hi = Vector2.Max(Vector2.Max(a, b), Vector2.Max(d, e));
            // Screen-sized art such as full scrims would swallow the frame.
            if (hi.x - lo.x > maxW || hi.y - lo.y > maxH)
            {
                continue;
            }
            mn = Vector2.Min(mn, lo);
            mx = Vector2.Max(mx, hi);
            _autoOk = true;
        }
        _imgs.Clear();
        // With no qualifying image the union is empty and Auto falls back to the configured
        // frames.
        _auto = _autoOk ? Rect.MinMaxRect(mn.x, mn.y, mx.x, mx.y) : default;
    }
    /// <summary>The element's screen frame: in Auto the visible art decides when any shows;
    /// otherwise the union of the active configured frames, or the reference's own bounds
    /// when none is active.</summary>
    public Rect Frame()
    {
        if (!_ref)
        {
            return Rect.zero;
        }
        Camera cam = HudPlace.Cam(ref _canvas, _ref);
        Vector2 mn = new Vector2(float.MaxValue, float.MaxValue);
        Vector2 mx = new Vector2(float.MinValue, float.MinValue);
        bool any = false;
        // Auto wins only while some art shows; otherwise the configured frames decide.
        if (Auto && AutoFrame(cam, out Rect a))
        {
            return a;
        }
        // Live-sample the configured frames every call: the editor can
        // swap them with no rig rebuild.
        for (int i = 0; i < _frame.Length; i++)
        {
            if (_frame[i] && _frame[i].gameObject.activeInHierarchy)
            {
                HudPlace.Grow(_frame[i], cam, ref mn, ref mx);
                any = true;
            }
        }
        if (!any)
        {
            HudPlace.Grow(_ref, cam, ref mn, ref mx);
        }
        return Rect.MinMaxRect(mn.x, mn.y, mx.x, mx.y);
    }
    private static Rect Whole()
    {
        return new Rect(0f, 0f, Screen.width, Screen.height);
    }

    public Vector2 Center()
    {
        return _ref ? HudPlace.Center(_ref, HudPlace.Cam(ref _canvas, _ref)) : Vector2.zero;
    }
}

/// <summary>Element caption: a small themed label beside the slot's live frame,
/// set per element.</summary>
public sealed class ElemCaption
{
    private readonly Elem _e;
    private readonly RectTransform _space;
    private readonly RectTransform _rt;
    private readonly TextMeshProUGUI _t;
    private readonly Image _plate;
    private readonly TextStyle[] _styles = new TextStyle[4];
    private bool _on;
    private string _last = "";
    private float _size = -1f;
    private int _style = -1;
    /// <summary>
    /// "\0" forces the first color compare to differ, so the color is applied once.
    /// </summary>
    private string _color = "\0";
    private Vector2 _wh;
    public ElemCaption(Elem e, RectTransform space)
    {
        _e = e;
        _space = space;
        _rt = Ui.Place(Ui.Node(space, "caption"), 0.5f, 0.5f, 0f, 0f, 10f, 10f);
        Color shadow = new Color(0f, 0f, 0f, 0.9f);
        _styles[0] = TextStyle.SemiBold(13f, Palette.Parchment).Shadow(shadow, 1f, 3f);
        _styles[1] = TextStyle.Display(13f, Palette.Gold, 3f).Shadow(shadow, 1f, 3f);
        _styles[2] = TextStyle.Bold(13f, Palette.Parchment).Shadow(shadow, 1f, 3f);
        _styles[3] = TextStyle.SemiBold(12f, Palette.Parchment, 1f);
        _plate = Ui.Skinned(_rt, Skin.Sliced(24, Styles.Chip, -1), Styles.Chip.Pad, true);
        _plate.raycastTarget = false;
        _plate.enabled = false;
        TextStyle st = _styles[0];
        _t = Ui.Text(Ui.Stretch(_rt, "t"), st, TextAlignmentOptions.Center);
        _t.textWrappingMode = TextWrappingModes.NoWrap;
        _t.rectTransform.anchorMin = Vector2.zero;
        _t.rectTransform.anchorMax = Vector2.one;
        _t.rectTransform.offsetMin = Vector2.zero;
        _t.rectTransform.offsetMax = Vector2.zero;
        _rt.gameObject.SetActive(false);
    }
    /// <summary>
    /// Stays true while the caption shows, so Tick can hide it after the text is cleared.
    /// </summary>
    public bool Wanted => _on || _e.CapS.Value.Length > 0;
    public void Destroy()
    {
        if (_rt)
        {
            UnityEngine.Object.Destroy(_rt.gameObject);
        }
    }
    public void Tick(Rect frame, Camera cam)
    {
        string s = _e.CapS.Value;
        // A zero-width frame hides the caption as well as empty text.
        bool on = s.Length > 0 && frame.width > 0f;
        if (on != _on)
        {
            _on = on;
            _rt.gameObject.SetActive(on);
        }
        if (!on)
        {
            return;
        }
        float size = 13f * _e.CapSize.Value;
        int style = _e.CapStyle.Value;
        string col = _e.CapColor.Value;
        bool restyled = false;
        if (style != _style)
        {
            _style = style;
            restyled = true;
            TextStyle st = _styles[style];
            _t.font = st.Font;
            _t.fontSharedMaterial = st.Material != null ? st.Material : st.Font.material;
            _t.characterSpacing = st.Spacing;
            _t.fontStyle = st.Upper ? FontStyles.UpperCase : FontStyles.Normal;
            _plate.enabled = style == 3;
            // Resetting the sentinel re-applies the tint, or the new style's color, below.
            _color = "\0"; // style colors replace an earlier tint pick
        }
        if (col != _color)
        {
            _color = col;
            // An empty or unparsable color falls back to the style's own color.
            _t.color = col.Length > 0 && ColorUtility.TryParseHtmlString(col, out Color pc) ? pc : _styles[_style].Color;
        }
        if (restyled || s != _last || size != _size)
        {
            _last = s;
            _size = size;
            _t.fontSize = size;
            _t.text = s;
            // The plate style adds 22px width and a 1.9x height for its padding; the others 4px
            // and 1.5x.
            _wh = new Vector2(Mathf.Ceil(_t.GetPreferredValues(s).x) + (_style == 3 ? 22f : 4f),
                Mathf.Ceil(size * (_style == 3 ? 1.9f : 1.5f)));
            _rt.sizeDelta = _wh;
        }
        const float Gap = 5f; // clearly between the frame and the plate
        Vector2 o = frame.center;
        switch (_e.CapSide.Value)
        {
            case 1: o.y = frame.yMin - Gap - _wh.y * 0.5f; break;
            case 2: o.x = frame.xMin - Gap - _wh.x * 0.5f; break;
            case 3: o.x = frame.xMax + Gap + _wh.x * 0.5f; break;
            default: o.y = frame.yMax + Gap + _wh.y * 0.5f; break;
        }
        if (!RectTransformUtility.ScreenPointToLocalPointInRectangle(_space, o, cam, out Vector2 lp))
        {
            return;
        }
        Vector2 sz = _space.rect.size;
        // The anchors are centered, so the local point is shifted from the pivot to the rect
        // center to get the anchored position.
        Vector2 place = lp - new Vector2((0.5f - _space.pivot.x) * sz.x, (0.5f - _space.pivot.y) * sz.y);
        if ((_rt.anchoredPosition - place).sqrMagnitude > 0.01f) // no per-frame set at rest
        {
            _rt.anchoredPosition = place;
        }
    }
}

/// <summary>Shared scrim and card fill: re-applied when the values change, and refreshed
/// once a second while a backdrop is on.</summary>
public sealed class BackdropSync
{
    /// <summary>
    /// -1 and -2 differ from ordinary values, so the first Tick always applies.
    /// </summary>
    private float _v = -1f;
    private float _o = -2f;
    private Color _c = Color.clear;
    private float _at;
    public void Tick(Elem e, Transform root)
    {
        float now = Time.unscaledTime;
        float a = e.Back;
        Color tint = e.TryTint(out Color t) ? t : Color.white;
        float art = e.Over;
        // Skips when unchanged and either at defaults (alpha 1, white, art below 0) or inside the
        // one-second refresh window.
        if (a == _v && tint == _c && art == _o && (a >= 1f && tint == Color.white && art < 0f || now < _at))
        {
            return;
        }
        _v = a;
        _c = tint;
        _o = art;
        _at = now + 1f;
        Ui.Backdrop(root, a, tint, art);
    }
}

/// <summary>The shared close/disable alpha for one slot root: the element's
/// alpha, or 0 while the editor hides the window.</summary>
public sealed class WindowFx
{
    private CanvasGroup _cg;
    public void Tick(Elem e, RectTransform rt)
    {
        if (!rt)
        {
            return;
        }
        if (!_cg)
        {
            // Reuses an existing group on the root before adding one; the lookup happens once and
            // is then cached.
            _cg = rt.GetComponent<CanvasGroup>();
            if (!_cg)
            {
                _cg = rt.gameObject.AddComponent<CanvasGroup>();
            }
        }
        float want = HudEditor.HidesWindow(e) ? 0f : e.Alpha;
        if (_cg.alpha != want)
        {
            _cg.alpha = want;
        }
    }
}
