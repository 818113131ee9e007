using System;
using TalmeVik.API;
using LanlaNia.Core;
using static LanlaNia.Core.Prefs;
using UnityEngine;

namespace LanlaNia.Hud
{
    // One panel another mod put on screen, wearing SLUI's hud ops: it drops into
    // edit mode with the rest, finds with every OSD, hides, shrinks, and draws
    // with the mod's own font and accent. Nothing about the panel itself is
    // touched beyond what the mod already said it wanted through the API.
    public sealed class ExtRig
    {
        private const int LookColor = 1;
        private const int LookAccent = 2;
        private const int LookBack = 4;
        private const int LookTransp = 8;
        private const int LookText = 16;
        private const int LookCaption = 32;

        private const int AnimIn = 1;
        private const int AnimThud = 2;
        private const int AnimThrown = 3;

        public readonly Elem E;

        private readonly HudElement _src;
        private readonly ElemFx _fx;
        private readonly Vector3 _scale;
        private Vector2 _home;

        private Canvas _canvas;
        private CanvasGroup _group;
        private bool _ownGroup, _placed, _sized, _dimmed, _off;
        private float _slide;
        private readonly TextSizer _sizer;

        // The hover line waits until OSD chrome has one, the same as the rest.
        private ElemCaption _cap;
        private RectTransform _capRoot;
        private Canvas _capCanvas;
        private bool _styled;
        private Color _sPanel, _sAccent;
        private bool _sHasPanel, _sHasAccent;
        private readonly ExtOptions _opts;
        private readonly TabCover _cover = new TabCover();
        private float _alpha0 = 1f;
        private bool _raycast0 = true, _interact0 = true;
        private float _factor = 1f;

        // What the last pass drew from, so a frame that changed nothing costs
        // nothing - and with HUD editing off there is no reason to look at all.
        private int _anim = -1;
        private float _op = -1, _grow = 1;
        private float _sBack = -1, _sTransp = -1, _sText = -1, _sScale = -1;

        public ExtRig(HudElement src, Elem e, ExtOptions opts)
        {
            _src = src;
            _opts = opts;
            E = e;

            var rt = src.Rect;
            _home = rt.anchoredPosition;
            _scale = rt.localScale;
            _fx = new ElemFx(e);

            e.LiveFrame = Frame;
            e.LiveRef = Center;

            // A text sizer is made only when the element asks for the text look.
            if (e.Wants(LookText))
                _sizer = new TextSizer();
        }

        public bool Alive => _src.Alive;
        public HudElement Source => _src;
        public bool Shown => _src.Alive && _src.Rect.gameObject.activeInHierarchy;

        // The panel's own name for itself, for the page - looked up in the
        // mod's files, so it reads in the player's language.
        public string Name
        {
            get
            {
                string t = _src.Title;
                if (string.IsNullOrEmpty(t))
                    t = _src.Id;
                var l = Localization.instance;
                return l != null ? l.Localize(t) : t;
            }
        }

        public void Tick()
        {
            long tp = Perf.Begin();
            var rt = _src.Rect;
            if (!rt)
                return;

            int anim = (int)E.Anim.Value;
            float op = E.Alpha;
            bool off = !E.On.Value || E.Hidden || HudEditor.Hides(E);

            // When none of this changed, nothing below would either - and with
            // HUD editing off there is nothing to look at at all, so a panel
            // costs one read of the board.
            if (
                _fx.Tick(_src.Busy)
                | _cover.Tick(_frameFn ?? (_frameFn = Frame))
                | (anim != _anim)
                | (op != _op)
                | (off != _off)
            )
            {
                _anim = anim;
                _op = op;
                _off = off;
                _slide = anim == AnimIn || anim == AnimThrown ? 1f - _fx.K : 0f;
                _grow = anim == AnimThud ? 0.55f + 0.45f * _fx.K : 1f;
                // A panel that has left the screen keeps behind a window's tab cover.
                _factor = off ? 0 : (anim == AnimIn ? 1f : _fx.K) * op * _cover.Alpha;
            }

            // Dragged into a place: the mod's own layout stays where it was, and
            // SLUI composes the new page over it - one instance, anchor and offset
            // with the page's 9-key origin the same as its own, so dropping into a
            // place looks the same whatever sort of panel it is and nothing cuts
            // off at a screen edge.
            if (_src.Placed != E.Placed)
                _src.Placed = E.Placed;

            Fade(rt, off);
            Scale(rt);
            Restyle();

            _sizer?.Tick(rt, E.Text);

            // Where it belongs when placed does not move just because SLUI's own
            // measures arrived; the old ones hold until a place needs repainting.
            if (!E.Placed && _slide <= 0f && !_placed)
                _home = rt.anchoredPosition;

            HudPlace.Place(
                E,
                rt,
                rt,
                HudPlace.Cam(ref _canvas, rt),
                _slide,
                ref _placed,
                anim == AnimThrown ? 34f : -1f,
                _home
            );

            // No look, no card: the panel's own looks switch wins over the
            // page toggle, and a look that draws nothing leaves no rounding.
            if (E.ExtLook != 0)
                Caption(off);

            Perf.End(SlotRig, tp);
        }

        private static readonly int SlotRig = Perf.SubSlot("hud.ext");

        // Hands the panel the look its element asks for - tint, accent, back,
        // transparency, text and scale - and only when one of them moved.
        private void Restyle()
        {
            var e = E;
            Color panel = Color.white, accent = Color.white;
            bool hc = e.Wants(LookColor) && e.TryTint(out panel);
            bool ha = e.Wants(LookAccent) && e.TryAccent(out accent);
            float back = e.Wants(LookBack) ? e.Back : 1f;
            float over = e.Wants(LookTransp) ? e.Over : -1f;
            float transparency = over >= 0 ? over : Prefs.Transparency;
            float text = e.Wants(LookText) ? e.Text : 1f;

            float scale = e.Scale;

            // A failed Try may have written something, so a missing tint or accent is reset to
            // white. Otherwise the change check would see noise.
            if (!hc)
                panel = Color.white;
            if (!ha)
                accent = Color.white;

            // Nothing moved, nothing to hand on.
            if (
                _styled
                && hc == _sHasPanel
                && ha == _sHasAccent
                && panel == _sPanel
                && accent == _sAccent
                && back == _sBack
                && transparency == _sTransp
                && text == _sText
                && scale == _sScale
            )
                return;

            _styled = true;
            _sHasPanel = hc;
            _sHasAccent = ha;
            _sPanel = panel;
            _sAccent = accent;
            _sBack = back;
            _sTransp = transparency;
            _sText = text;
            _sScale = scale;

            var s = _src.Style;
            s.HasPanel = hc;
            s.Panel = panel;
            s.HasAccent = ha;
            s.Accent = accent;
            s.Background = back;
            s.Transparency = transparency;
            s.TextScale = text;
            s.Scale = scale;
            _src.Restyle();
        }

        private void Caption(bool off)
        {
            if (!E.Wants(LookCaption))
                return;

            if (_cap == null)
            {
                // A name of its own - off by default, like any element's - keeps
                // the board away until it is turned on.
                if (E.CapS.Value.Length == 0 || !HudRoot.Root)
                    return;

                _capRoot = HudRoot.Root;
                _cap = new ElemCaption(E, _capRoot);
            }
            else if (_capRoot != HudRoot.Root)
            {
                _cap.Destroy();
                _cap = null;
                return;
            }

            if (!_cap.Wanted)
                return;

            _cap.Tick(off || _factor <= 0.01f ? Rect.zero : Frame(), HudPlace.Cam(ref _capCanvas, _capRoot));
        }

        private void Fade(RectTransform rt, bool off)
        {
            // A plain '|', no short-circuit. Restoring runs only on the frame that leaves the
            // dimmed state.
            bool dim = _factor < 1f | off;
            if (!dim && !_dimmed)
                return;

            if (!_group)
            {
                _group = rt.GetComponent<CanvasGroup>();
                if (!_group)
                {
                    _group = rt.gameObject.AddComponent<CanvasGroup>();
                    _ownGroup = true;
                }

                // The group's own values are recorded when it is first found, so Release can put
                // them back even if no dimming ever happened.
                _alpha0 = _group.alpha;
                _raycast0 = _group.blocksRaycasts;
                _interact0 = _group.interactable;
            }

            if (dim)
            {
                // The values are recorded again each time dimming starts, so changes the mod made
                // in between are kept.
                if (!_dimmed)
                {
                    _alpha0 = _group.alpha;
                    _raycast0 = _group.blocksRaycasts;
                    _interact0 = _group.interactable;
                }

                _dimmed = true;
                if (_group.alpha != _factor)
                    _group.alpha = _factor;

                // The mod's own visibility wins; this only goes off the air.
                if (off && _group.blocksRaycasts)
                {
                    _group.blocksRaycasts = false;
                    _group.interactable = false;
                }
            }
            else
            {
                _dimmed = false;
                _group.alpha = _alpha0;
                _group.blocksRaycasts = _raycast0;
                _group.interactable = _interact0;
            }
        }

        // The thud and the opening bloom ride on top of whatever size the panel
        // is set to, and put it back when they are done.
        private void Scale(RectTransform rt)
        {
            float f = E.Size.Value * _grow;
            // At size 1, with no earlier scaling, the panel's scale is left alone. Once scaled, it
            // is written once more to go back to the start value.
            if (f == 1 && !_sized)
                return;

            _sized = f != 1;
            var s = _scale * f;
            if (rt.localScale != s)
                rt.localScale = s;
        }

        private Func<Rect> _frameFn;

        public Rect Frame()
        {
            if (!Shown)
                return Rect.zero;

            var rt = _src.Rect;
            var cam = HudPlace.Cam(ref _canvas, rt);

            // The bounds of its corners on screen, which track the scale.
            var lo = new Vector2(float.MaxValue, float.MaxValue);
            var hi = new Vector2(float.MinValue, float.MinValue);
            HudPlace.Grow(rt, cam, ref lo, ref hi);

            return Rect.MinMaxRect(lo.x, lo.y, hi.x, hi.y);
        }

        public Vector2 Center()
        {
            var rt = _src.Rect;
            if (!rt)
                return Vector2.zero;

            return HudPlace.Center(rt, HudPlace.Cam(ref _canvas, rt));
        }

        public void Release()
        {
            E.LiveFrame = null;
            E.LiveRef = null;
            _cap?.Destroy();
            _cap = null;
            _opts.Release();

            var rt = _src.Rect;
            // A text factor of 1 hands the text back at its own size; this runs before the rect
            // null check.
            _sizer?.Tick(rt, 1);
            if (!rt)
                return;

            if (_group)
            {
                // A CanvasGroup this rig added is destroyed. One the panel already had gets its
                // values back.
                if (_ownGroup)
                    UnityEngine.Object.Destroy(_group);
                else
                {
                    _group.alpha = _alpha0;
                    _group.blocksRaycasts = _raycast0;
                    _group.interactable = _interact0;
                }
            }

            rt.localScale = _scale;
            // The position is put back only if the placement moved the panel.
            if (_placed)
                rt.anchoredPosition = _home;
        }
    }
}
