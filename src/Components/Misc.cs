/*
 * Builds three canvas widgets: a segmented switch whose highlighted fill slides between labelled
 * segments, a gamepad focus scope that picks targets under a root by screen position and drives
 * their handlers, and a pill label that resizes to its text. OwnerSwitch and PadScope each need a
 * per-frame call: Tick eases the fill toward the chosen segment, and Drive reads the pad, moves
 * the focus ring and fires handlers. PadScope keeps its scratch lists and the frame stamp read by
 * Busy in static fields shared by every instance, so a collected target list is valid only until
 * the next collection. Pill re-measures and resizes only when its text changes.
 */
using System.Collections.Generic;
using LanlaNia.Core;
using LanlaNia.Theme;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace LanlaNia.Components
{
    /// <summary>
    /// Segment widths are fixed in the constructor and never laid out again; the selected index is
    /// held in _value, which is -1 while nothing is selected.
    /// </summary>
    public sealed class OwnerSwitch
    {
        public const float H = 28;
        private const float SidePad = 12;
        /// <summary>
        /// Tick moves the fill by Speed * 60 units per second of unscaled time, with each frame
        /// capped at 1/30 s, so one frame moves it at most 24 units.
        /// </summary>
        private const float Speed = 12;
        private static readonly Color OnText = Palette.Hex(0x1A1410);
        private static readonly Color OffText = Palette.Hex(0x8C8070);

        /// <summary>
        /// These sprites are shared by every instance; Warm builds them on the first construction
        /// and reuses them after that.
        /// </summary>
        private static Sprite _track;
        private static Sprite _fillSprite;

        public readonly RectTransform Root;
        private readonly RectTransform _fillRt;
        private readonly TextMeshProUGUI[] _t;
        /// <summary>
        /// Left edge and width of each segment, recorded in layout order; SetIdx copies them into
        /// the fill's target.
        /// </summary>
        private readonly float[] _x0;
        private readonly float[] _w0;
        private readonly System.Action<int> _onPick;

        /// <summary>
        /// _x and _w are the fill's current left edge and width, and _tx and _tw are its target;
        /// Tick eases the current pair toward the target pair.
        /// </summary>
        private float _x;
        private float _w;
        private float _tx;
        private float _tw;

        private static void Warm()
        {
            if (_track) return;
            _track = Skin.Sliced(28, Styles.OwnerTrack);
            _fillSprite = Skin.Sliced(28, Styles.OwnerFill);
        }

        /// <summary>
        /// Label0 is index 0 and reports true, label1 reports false, which matches Set(bool)
        /// mapping true to index 0.
        /// </summary>
        public OwnerSwitch(Transform parent, string name, string label0, string label1, System.Action<bool> onChange)
            : this(parent, name, new[] { label0, label1 }, i => onChange?.Invoke(i == 0)) {}

        public float Width { get; private set; }
        public bool Cramped { get; private set; }

        private int _value = -1;
        private bool _enabled = true;

        /// <summary>
        /// With totalWidth 0, each segment is its measured label width plus 12 units on each side.
        /// With a positive lane width, the constructor first shrinks the padding, then the font,
        /// then rounds widths down to fit. Example with labels 40 and 60 in a 120 lane: padding
        /// drops to 5, segments come out at 60 and 70 (total 130), and the overflow pass floors
        /// them to 50 and 70.
        /// </summary>
        public OwnerSwitch(Transform parent, string name, string[] labels, System.Action<int> onPick,
            float totalWidth = 0f)
        {
            Warm();
            _onPick = onPick;
            var ts = TextStyles.ChipText;
            int n = labels.Length;

            _t = new TextMeshProUGUI[n];
            _x0 = new float[n];
            _w0 = new float[n];

            // The root, fill and labels start at a width of 10; real widths are set once the
            // labels have been measured.
            Root = Ui.TL(parent, name, 0, 0, 10, H);
            Ui.Skinned(Root, _track, Styles.ChipOff.Pad, sliced: true);
            _fillRt = Ui.Place(Ui.Node(Root, "f"), 0, 0.5f, 0, 0, 10, H);
            Ui.Skinned(_fillRt, _fillSprite, Styles.Chip.Pad, sliced: true);

            // preferred width first to decide internal padding; shrinking the
            // font is the last resort since it changes how the view feels, not
            // just where the edges sit
            var want = new float[n];
            float wantAll = 0;
            for (int i = 0; i < n; i++)
            {
                var t = Ui.Text(Ui.Place(Ui.Node(Root, "t" + i), 0, 0.5f, 0, 0, 10, H), ts,
                    TextAlignmentOptions.Center);
                t.text = labels[i];
                t.raycastTarget = true;
                t.color = OffText;
                _t[i] = t;
                want[i] = Mathf.Ceil(Ui.Measure(t, labels[i]).x);
                wantAll += want[i];
            }

            float sidePad = SidePad;
            // The padding left over is split across the 2n sides, with a floor of 3. In the 40/60
            // example: (120 - 100) / 4 = 5.
            if (totalWidth > 0 && wantAll + sidePad * 2 * n > totalWidth)
                sidePad = Mathf.Max(3, (totalWidth - wantAll) / (2 * n));
            // The flag is computed from the unshrunk label widths and a fixed 8 units per side,
            // whatever padding is finally chosen.
            Cramped = totalWidth > 0 && wantAll + 16 * n > totalWidth;

            // If the floored padding still overflows, every label is scaled by one ratio (never
            // below 0.8) that leaves 6 units per segment. Widths are scaled by that ratio rather
            // than measured again. Example: labels totalling 200 in a 180 lane with n = 2 give fit
            // = (180 - 12) / 200 = 0.84.
            if (totalWidth > 0 && wantAll + sidePad * 2 * n > totalWidth)
            {
                float fit = Mathf.Max(0.8f, (totalWidth - 6f * n) / wantAll);
                wantAll = 0;
                for (int i = 0; i < n; i++)
                {
                    _t[i].fontSize = ts.Size * fit;
                    want[i] = Mathf.Ceil(want[i] * fit);
                    wantAll += want[i];
                }
                sidePad = Mathf.Max(2, (totalWidth - wantAll) / (2 * n));
            }

            var sw = new float[n];
            float total = 0, wantedTotal = 0;
            for (int i = 0; i < n; i++)
            {
                // Each segment is at least an equal share of the lane, so short labels are widened
                // to match their neighbours instead of leaving a gap at the end.
                sw[i] = Mathf.Max(want[i] + sidePad * 2, totalWidth > 0 ? Mathf.Floor(totalWidth / n) : 0);
                total += sw[i];
                wantedTotal += want[i] + sidePad * 2;
            }

            // never widen past the lane, whatever floor a part wants; whole
            // pixels only, or the fill and the labels fall on different sides
            if (totalWidth > 0 && total > totalWidth)
            {
                // This pass drops the equal-share floor. Each segment keeps only its own need plus
                // an even share of any spare lane width.
                float extra = Mathf.Max(0, (totalWidth - wantedTotal) / n);
                for (int i = 0; i < n; i++) sw[i] = Mathf.Floor(want[i] + sidePad * 2 + extra);
            }

            float tx = 0;
            for (int i = 0; i < n; i++)
            {
                var rt = _t[i].rectTransform;
                float wd = sw[i];
                rt.anchoredPosition = new Vector2(tx, 0);
                rt.sizeDelta = new Vector2(wd, H);
                _x0[i] = tx;
                _w0[i] = wd;
                tx += wd;
                // A fresh copy per iteration, because the lambda would otherwise capture the
                // shared loop variable and every segment would report n.
                int idx = i;
                rt.gameObject.AddComponent<UIInputHandler>().m_onLeftClick = _ =>
                {
                    if (Plugin.Active && _enabled) { Click.Play(); SetIdx(idx, true); }
                };
            }

            // Width is the sum of the segment widths, so it can fall short of totalWidth after
            // flooring.
            Width = tx;
            Root.sizeDelta = new Vector2(Width, H);
        }

        public void Set(bool on, bool notify = false) => SetIdx(on ? 0 : 1, notify);

        /// <summary>
        /// The CanvasGroup is added on the first real change. Disabling only dims the switch and
        /// blocks clicks; SetIdx still works from code.
        /// </summary>
        public void SetEnabled(bool on)
        {
            if (on == _enabled) return;
            _enabled = on;
            if (_group == null) _group = Root.gameObject.AddComponent<CanvasGroup>();
            _group.alpha = on ? 1 : 0.4f;
        }

        private CanvasGroup _group;

        /// <summary>
        /// With _value back at -1, the next SetIdx counts as a first selection and the fill jumps
        /// instead of sliding.
        /// </summary>
        public void Deselect()
        {
            if (_value >= 0) _t[_value].color = OffText;
            _value = -1;
            _fillRt.gameObject.SetActive(false);
        }

        /// <summary>
        /// Out-of-range indices and the current index are ignored, so repeated calls never notify
        /// twice. After the first selection this only sets the target, and Tick does the sliding.
        /// </summary>
        public void SetIdx(int idx, bool notify = false)
        {
            if (idx < 0 || idx >= _t.Length || _value == idx) return;
            if (!_fillRt.gameObject.activeSelf) _fillRt.gameObject.SetActive(true);
            bool first = _value < 0;
            if (!first) _t[_value].color = OffText;
            _value = idx;
            _t[idx].color = OnText;
            _tx = _x0[idx]; _tw = _w0[idx];
            if (first)
            {
                // first selection: jump rather than slide in from the corner
                _x = _tx; _w = _tw;
                Paint();
            }
            if (notify) _onPick?.Invoke(idx);
        }

        private void Paint()
        {
            _fillRt.anchoredPosition = new Vector2(_x, 0);
            _fillRt.sizeDelta = new Vector2(_w, H);
        }

        /// <summary>
        /// Must be called every frame. It uses unscaled time, so the fill still moves while the
        /// game's time scale is zero.
        /// </summary>
        public void Tick()
        {
            if (_x == _tx && _w == _tw) return;
            // Example at 60 fps: min(1/60, 1/30) * 12 * 60 = 12 units per frame on both position
            // and width.
            float s = Mathf.Min(Time.unscaledDeltaTime, 1f / 30) * Speed * 60;
            _x = Mathf.MoveTowards(_x, _tx, s);
            _w = Mathf.MoveTowards(_w, _tw, s);
            Paint();
        }
    }

    // Threads a d-pad through the tab and the popped list by screen position.
    public sealed class PadScope
    {
        /// <summary>
        /// Static stamp shared by all scopes. Busy is true in the frame Drive last ran and in the
        /// frame after it; the start value of -10 keeps it false until the first Drive.
        /// </summary>
        private static int _frame = -10;
        public static bool Busy { get { return Time.frameCount - _frame <= 1; } }

        /// <summary>
        /// Every input field under the root, inactive ones included. The list is filled only while
        /// it is empty, and Unfocus uses it to drop stray focus.
        /// </summary>
        private readonly System.Collections.Generic.List<TMP_InputField> _inputs =
            new System.Collections.Generic.List<TMP_InputField>(4);
        /// <summary>
        /// Scratch lists shared by all instances. Collect clears and refills them on every call, so
        /// indices into Targets are only good until the next Collect.
        /// </summary>
        private static readonly List<Target> Targets = new List<Target>(256);
        private static readonly List<UIInputHandler> Ihs = new List<UIInputHandler>(256);
        private static readonly List<Slider> Sliders = new List<Slider>(32);
        private static readonly List<TMP_InputField> Inputs = new List<TMP_InputField>(8);
        /// <summary>
        /// Shared corner buffers. CenterOf, Visible and Reveal overwrite Corners, so a caller must
        /// read the values before calling one of the others.
        /// </summary>
        private static readonly Vector3[] Corners = new Vector3[4];
        private static readonly Vector3[] Corners2 = new Vector3[4];

        /// <summary>
        /// When Back or Tabs is null, B or LB/RB does nothing here. Tabs receives -1 for LB and +1
        /// for RB.
        /// </summary>
        public RectTransform Default;
        public System.Action Back;
        public System.Action<int> Tabs;

        private FocusRing _ring;
        /// <summary>
        /// Collect sets exactly one of Ih, Slider or Input per target. Center is the world-space
        /// centre taken at collection time.
        /// </summary>
        private struct Target
        {
            public RectTransform Rt;
            public UIInputHandler Ih;
            public Slider Slider;
            public TMP_InputField Input;
            public Vector2 Center;
        }

        private Target _cur;
        private bool _has;
        /// <summary>
        /// The nearest ancestor handler that received a pointer-enter for the current target, so
        /// Leave can send it the matching exit.
        /// </summary>
        private UIInputHandler _row;
        private readonly RectTransform _root;
        /// <summary>
        /// _driving runs from the first Drive until Release. _typing means A has activated the
        /// current field. _fresh counts down the frames during which focus keeps snapping to the
        /// first target.
        /// </summary>
        private bool _driving;
        private bool _typing;
        private int _fresh;

        public PadScope(RectTransform root) { _root = root; }

        public bool Driving { get { return _driving; } }

        /// <summary>
        /// Sends the exit to the current target and hides the ring at once. The current target is
        /// kept, so a later Drive can return to it.
        /// </summary>
        public void Release()
        {
            if (!_driving) return;
            _driving = false;
            Leave();
            if (_ring != null)
            {
                _ring.Hide();
                _ring.Tick();
            }
        }

        public RectTransform Current { get { return _has ? _cur.Rt : null; } }

        /// <summary>
        /// Rebuilds the target list and focuses rt only if it currently counts as a visible target.
        /// Otherwise it returns false and leaves focus as it was.
        /// </summary>
        public bool Focus(RectTransform rt)
        {
            Collect();
            for (int i = 0; i < Targets.Count; i++)
                if (Targets[i].Rt == rt) { Set(Targets[i]); return true; }
            return false;
        }

        /// <summary>
        /// Sends the exit and drops the target; the next Drive then chooses one with First.
        /// </summary>
        public void Reset() { Leave(); _has = false; }

        /// <summary>
        /// Call once per frame while this scope owns the pad. The order is: typing mode, clearing
        /// stray field focus, the early snap, recovering a dead target, direction input, then at
        /// most one of A, X, B, LB or RB per frame in that priority, then right-stick scroll, then
        /// the ring.
        /// </summary>
        public void Drive()
        {
            _frame = Time.frameCount;
            if (!_driving)
            {
                _driving = true;
                // for the first frames keep snapping to the first target
                // until the user presses something
                _fresh = 10;
                _typing = false;
            }
            // The ring is created on the first Drive, under the root.
            if (_ring == null) _ring = new FocusRing(_root, "padfocus");

            // while a field is being typed in, only B is read: it closes the field
            if (_typing && _has && _cur.Input && _cur.Input.isFocused)
            {
                if (Pad.Down(Pad.Btn.B))
                {
                    Pad.Eat(Pad.Btn.B);
                    _cur.Input.DeactivateInputField();
                    _typing = false;
                }
                _ring.Target(_cur.Rt);
                _ring.Tick();
                return;
            }
            _typing = false;
            // This runs after the typing check, so a field opened with A keeps its focus until B
            // is pressed or the field loses focus itself.
            Unfocus();

            var d = Pad.Dir();
            if (_fresh > 0)
            {
                _fresh--;
                // Any direction or an A press ends the snapping period early.
                if (d == Vector2Int.zero && !Pad.Down(Pad.Btn.A))
                    First();
                else _fresh = 0;
            }
            // A target that has been destroyed, hidden or stripped of its components is replaced
            // before any input is applied.
            if (!_has || !Alive(_cur)) First();

            if (d != Vector2Int.zero)
            {
                // horizontal on a slider changes its value instead of moving
                if (_has && _cur.Slider && d.x != 0 && _cur.Slider.interactable)
                    Nudge(_cur.Slider, d.x);
                else Move(new Vector2(d.x, d.y));
            }

            if (Pad.Down(Pad.Btn.A))
            {
                Pad.Eat(Pad.Btn.A);
                Activate();
            }
            else if (Pad.Down(Pad.Btn.X))
            {
                // X stands in for the right click
                if (_has && _cur.Ih && _cur.Ih.m_onRightClick != null)
                {
                    Pad.Eat(Pad.Btn.X);
                    _cur.Ih.m_onRightClick(_cur.Ih);
                }
            }
            else if (Back != null && Pad.Down(Pad.Btn.B))
            {
                Pad.Eat(Pad.Btn.B);
                Back();
                // Returning skips the ring update for this frame, since Back may have closed the
                // view.
                return;
            }
            else if (Tabs != null && Pad.Down(Pad.Btn.LB))
            {
                // eat the button here and in the game's input so the view
                // behind the popup doesn't switch tabs too
                Pad.Eat(Pad.Btn.LB);
                ZInput.ResetButtonStatus("JoyTabLeft");
                Tabs(-1);
                // The old targets may belong to the previous tab, so focus is dropped and the next
                // Drive picks a new one.
                Reset();
            }
            else if (Tabs != null && Pad.Down(Pad.Btn.RB))
            {
                Pad.Eat(Pad.Btn.RB);
                ZInput.ResetButtonStatus("JoyTabRight");
                Tabs(1);
                Reset();
            }

            float ry = Pad.RightY();
            // Stick deflection within 0.2 of centre is ignored.
            if (ry > 0.2f || ry < -0.2f) Scroll(ry);

            if (_has && _cur.Rt) _ring.Target(_cur.Rt);
            else _ring.Hide();
            _ring.Tick();
        }

        // A field left focused would keep taking the pad's input while the
        // ring moves on.
        private void Unfocus()
        {
            if (_inputs.Count == 0) _root.GetComponentsInChildren(true, _inputs);
            for (int i = 0; i < _inputs.Count; i++)
                if (_inputs[i] && _inputs[i].isFocused) _inputs[i].DeactivateInputField();
        }

        /// <summary>
        /// Unity's bool conversion makes destroyed objects and components count as absent here.
        /// </summary>
        private static bool Alive(Target t)
        {
            return t.Rt && t.Rt.gameObject.activeInHierarchy &&
                   (t.Ih || t.Slider || t.Input);
        }

        private void Activate()
        {
            if (!_has) return;
            // a field gets real focus instead of its click handler
            if (_cur.Input) { _cur.Input.ActivateInputField(); _typing = true; return; }
            if (_cur.Ih && _cur.Ih.m_onLeftClick != null) _cur.Ih.m_onLeftClick(_cur.Ih);
        }

        /// <summary>
        /// Example: a non-whole slider from 0 to 1 steps by 0.05, clamped to its range.
        /// </summary>
        private static void Nudge(Slider s, int dir)
        {
            // whole-number sliders step by one, others by 5% of their range;
            // setting the value fires onValueChanged like a drag
            float step = s.wholeNumbers ? 1f : (s.maxValue - s.minValue) / 20f;
            s.value = Mathf.Clamp(s.value + dir * step, s.minValue, s.maxValue);
            Click.Play();
        }

        /// <summary>
        /// Content moves by ry * 900 units per second of unscaled time. A positive ry lowers
        /// anchoredPosition.y, and the result is clamped between 0 and how far the content is
        /// taller than the viewport.
        /// </summary>
        private void Scroll(float ry)
        {
            // the first ScrollRect up the current target's chain is the one
            // to scroll; when there is no such target this falls back to
            // whichever list is around.
            var sr = _has && _cur.Rt ? _cur.Rt.GetComponentInParent<ScrollRect>() : null;
            // A list outside the root is never scrolled; the fallback is the first ScrollRect
            // found under the root.
            if (!sr || !sr.transform.IsChildOf(_root)) sr = _root.GetComponentInChildren<ScrollRect>();
            if (!sr || !sr.content) return;
            var vp = sr.viewport ? sr.viewport : (RectTransform)sr.transform;

            float over = Mathf.Max(0, sr.content.rect.height - vp.rect.height);
            var pos = sr.content.anchoredPosition;
            pos.y = Mathf.Clamp(pos.y - ry * Time.unscaledDeltaTime * 900, 0, over);
            sr.content.anchoredPosition = pos;
        }

        /// <summary>
        /// Unity's world corners run bottom-left, top-left, top-right, bottom-right, so indices 0
        /// and 2 are opposite corners.
        /// </summary>
        private static Vector2 CenterOf(RectTransform rt)
        {
            rt.GetWorldCorners(Corners);
            return new Vector2((Corners[0].x + Corners[2].x) * 0.5f, (Corners[0].y + Corners[2].y) * 0.5f);
        }

        // has an area of its own, is opaque through the whole chain and isn't
        // hidden behind its list's mask.
        private bool Visible(RectTransform rt, float rootArea)
        {
            rt.GetWorldCorners(Corners);
            float w = Corners[2].x - Corners[0].x, h = Corners[2].y - Corners[0].y;
            // Rects under 4 units on a side are rejected, and so are those covering more than 45%
            // of the root, which excludes backdrops and whole panels.
            if (w < 4 || h < 4 || w * h > rootArea * 0.45f) return false;

            // the alpha has to be taken all the way up to the root
            float a = 1;
            // The walk stops at the root's parent, so a CanvasGroup on the root itself counts. One
            // group at 0.4 passes the 0.3 cut; two nested ones give 0.16 and fail.
            for (var t = rt; t != null && t != _root.parent; t = t.parent as RectTransform)
            {
                var cg = t.GetComponent<CanvasGroup>();
                if (cg != null) a *= cg.alpha;
            }
            if (a < 0.3f) return false;

            var mask = rt.GetComponentInParent<RectMask2D>();
            // A mask outside the root is ignored.
            if (mask == null || !mask.transform.IsChildOf(_root)) return true;
            mask.rectTransform.GetWorldCorners(Corners2);
            // Any overlap with the mask's rect counts as visible, even if only partial.
            if (Corners[2].x > Corners2[0].x && Corners[0].x < Corners2[2].x &&
                Corners[2].y > Corners2[0].y && Corners[0].y < Corners2[2].y) return true;

            // rows scrolled out of the mask still count, since they can be
            // scrolled into view
            var sr = rt.GetComponentInParent<ScrollRect>();
            return sr != null && sr.content != null && rt.IsChildOf(sr.content);
        }

        /// <summary>
        /// Only active objects are gathered, in the order sliders, then fields, then click
        /// handlers. A handler on a slider or field object is skipped so each control yields one
        /// target. Handlers without a left click, and the root itself, never become targets.
        /// </summary>
        private void Collect()
        {
            Targets.Clear();
            _root.GetWorldCorners(Corners);
            float rootArea = (Corners[2].x - Corners[0].x) * (Corners[2].y - Corners[0].y);

            _root.GetComponentsInChildren(false, Sliders);
            for (int i = 0; i < Sliders.Count; i++)
            {
                var rt = Sliders[i].transform as RectTransform;
                if (Visible(rt, rootArea))
                    Targets.Add(new Target { Rt = rt, Slider = Sliders[i], Center = CenterOf(rt) });
            }

            _root.GetComponentsInChildren(false, Inputs);
            for (int i = 0; i < Inputs.Count; i++)
            {
                var rt = Inputs[i].transform as RectTransform;
                if (!Inputs[i].interactable || !Visible(rt, rootArea)) continue;
                Targets.Add(new Target { Rt = rt, Input = Inputs[i], Center = CenterOf(rt) });
            }

            _root.GetComponentsInChildren(false, Ihs);
            for (int i = 0; i < Ihs.Count; i++)
            {
                var h = Ihs[i];
                if (h.m_onLeftClick == null) continue;
                if (h.transform == _root) continue;
                var rt = h.transform as RectTransform;
                if (h.GetComponent<Slider>() || h.GetComponent<TMP_InputField>()) continue;
                if (!Visible(rt, rootArea)) continue;
                Targets.Add(new Target { Rt = rt, Ih = h, Center = CenterOf(rt) });
            }
        }

        private void First()
        {
            Collect();
            // start on the default target if it's shown
            if (Default && Default.gameObject.activeInHierarchy)
                for (int i = 0; i < Targets.Count; i++)
                    if (Targets[i].Rt == Default) { Set(Targets[i]); return; }

            // Example: (0, 90) scores -360 and (100, 100) scores -300, so the leftmost one wins
            // even though it sits 10 units lower. Any field scores a million higher than the rest,
            // so it is chosen only when nothing else is present.
            int best = -1; float bestScore = float.MaxValue;
            for (int i = 0; i < Targets.Count; i++)
            {
                var c = Targets[i].Center;
                // top rows first, then along them; fields last
                float s = -c.y * 4f + c.x + (Targets[i].Input ? 1000000f : 0f);
                if (s < bestScore) { bestScore = s; best = i; }
            }
            if (best >= 0) Set(Targets[best]);
            else Reset();
        }

        // A candidate must lie at least 6 units along the direction; its
        // sideways offset weighs 2.5 times as much as the distance along it.
        private void Move(Vector2 dir)
        {
            if (!_has) { First(); return; }
            Collect();
            var from = CenterOf(_cur.Rt);
            int best = -1; float bestScore = float.MaxValue;
            // Example moving right from (0, 0): a target at (100, 10) scores 100 + 25 = 125 and
            // beats one at (50, 40), which scores 50 + 100 = 150.
            for (int i = 0; i < Targets.Count; i++)
            {
                var t = Targets[i];
                if (t.Rt == _cur.Rt) continue;
                var d = t.Center - from;
                float along = d.x * dir.x + d.y * dir.y;
                if (along < 6) continue;
                // The magnitude of the 2D cross product, which is the distance off the line of
                // motion for a unit direction.
                float across = Mathf.Abs(d.x * dir.y - d.y * dir.x);
                float score = along + across * 2.5f;
                if (score < bestScore) { bestScore = score; best = i; }
            }
            if (best < 0)
            {
                // off the end of the list: scroll instead of sticking
                if (dir.y != 0) Scroll(dir.y * 60f / (Mathf.Max(Time.unscaledDeltaTime, 0.001f) * 900f));
                return;
            }
            Set(Targets[best]);
            Click.Play();
        }

        /// <summary>
        /// Re-selecting the current rect is a no-op, so no extra enter is sent. Otherwise the old
        /// target gets its exit, the list is scrolled to the new target, and the new target and its
        /// nearest willing ancestor get enters.
        /// </summary>
        private void Set(Target t)
        {
            if (_has && _cur.Rt == t.Rt) return;
            Leave();
            _cur = t; _has = true;
            Reveal(t.Rt);
            if (t.Ih != null && t.Ih.m_onPointerEnter != null) t.Ih.m_onPointerEnter(t.Ih);
            // also send the enter to the nearest parent handler that takes
            // one, as the mouse would
            _row = null;
            for (var p = t.Rt.parent; p != null && p != _root; p = p.parent)
            {
                var h = p.GetComponent<UIInputHandler>();
                if (h == null || h.m_onPointerEnter == null) continue;
                _row = h;
                h.m_onPointerEnter(h);
                break;
            }
        }

        /// <summary>
        /// Sends exits but keeps _cur and _has; callers that mean to drop the target clear _has
        /// themselves.
        /// </summary>
        private void Leave()
        {
            if (!_has) return;
            if (_cur.Ih && _cur.Ih.m_onPointerExit != null) _cur.Ih.m_onPointerExit(_cur.Ih);
            if (_row && _row.m_onPointerExit != null) _row.m_onPointerExit(_row);
            _row = null;
        }

        // scrolls the target's list so it sits at least 6 units inside the
        // viewport.
        private static void Reveal(RectTransform rt)
        {
            var sr = rt.GetComponentInParent<ScrollRect>();
            if (sr == null || !sr.content || !rt.IsChildOf(sr.content) || !sr.vertical) return;
            var vp = sr.viewport ? sr.viewport : (RectTransform)sr.transform;
            rt.GetWorldCorners(Corners);
            var b = vp.InverseTransformPoint(Corners[0]);
            var tp = vp.InverseTransformPoint(Corners[2]);
            var r = vp.rect;
            float over = 0;
            // Example: with viewport yMax at 100 and the target's top at 110, over = 110 - 94 =
            // 16, so content moves down 16 and the top lands at 94. A bottom edge below yMin + 6
            // gives a negative over and moves the content up.
            if (tp.y > r.yMax - 6) over = tp.y - (r.yMax - 6);
            else if (b.y < r.yMin + 6) over = b.y - (r.yMin + 6);
            if (over == 0) return;
            // The scroll offset stays between 0 and the content's excess height.
            float max = Mathf.Max(0, sr.content.rect.height - r.height);
            var pos = sr.content.anchoredPosition;
            pos.y = Mathf.Clamp(pos.y - over, 0, max);
            sr.content.anchoredPosition = pos;
        }
    }

    // One-line pill: an optional icon and a label, sized to the text.
    public sealed class Pill
    {
        public readonly RectTransform Root;
        private readonly Image _icon;
        private readonly TextMeshProUGUI _text;
        private readonly float _h, _padL, _padR, _gap, _iconSize;
        private float _textW;

        /// <summary>
        /// The root starts only padL + padR wide and gets its real width from SetText. The label is
        /// placed at TextX, with its top set to centre one line of style.Size * lineHeight and then
        /// shifted by the style's baseline.
        /// </summary>
        public Pill(Transform parent, string name, int height, float padL, float padR,
            float iconSize, float gap, TextStyle style, float lineHeight)
        {
            _h = height; _padL = padL; _padR = padR; _gap = gap; _iconSize = iconSize;
            _ts = style; _lineH = lineHeight;

            Root = Ui.Node(parent, name);
            Root.sizeDelta = new Vector2(padL + padR, height);
            Ui.Panel(Root, Skin.Sliced(height, Styles.Pill), Styles.Pill, false);

            if (iconSize > 0)
            {
                _icon = Ui.Icon(Root, "icon", null, Color.white, 0, 0.5f, padL, 0, iconSize);
                _icon.preserveAspect = true;
            }

            float top = (height - style.Size * lineHeight) * 0.5f + style.Baseline(lineHeight);
            _text = Ui.Label(Root, "text", style, 0, TextX, top, 400, TextAlignmentOptions.TopLeft);
        }

        /// <summary>
        /// Example: padL 8, an icon of 16 and a gap of 4 put the text at 28; with no icon it sits
        /// at 8.
        /// </summary>
        public float TextX { get { return _padL + (_iconSize > 0 ? _iconSize + _gap : 0); } }
        public TextMeshProUGUI Text { get { return _text; } }

        private readonly TextStyle _ts;
        private RectTransform _divider;
        private float _lineH;

        /// <summary>
        /// The divider is created on the first call as a 1 by 16 image, vertically centred; later
        /// calls only move it to x.
        /// </summary>
        public void Divider(float x)
        {
            if (_divider == null)
            {
                var rt = Ui.Place(Ui.Node(Root, "div"), 0, 0.5f, 0, 0, 1, 16);
                Ui.Img(rt, null, Palette.Rgba(217, 183, 109, 0.3f));
                _divider = rt;
            }
            _divider.anchoredPosition = new Vector2(x, 0);
        }

        /// <summary>
        /// Only for pills built with iconSize above 0, since _icon is created only then. Unchanged
        /// values are not reassigned.
        /// </summary>
        public void SetIcon(Sprite sprite, Color color)
        {
            if (_icon.sprite != sprite) _icon.sprite = sprite;
            if (_icon.color != color) _icon.color = color;
        }

        private string _last;

        public void SetText(string text)
        {
            // The reference check is the cheap path for repeated calls with the same string.
            // Because _last starts null, a first call with null counts as unchanged.
            if (ReferenceEquals(text, _last) || text == _last) return;
            _last = text;
            _text.text = text;
            _textW = Ui.Measure(_text, text).x;
            Relayout();
        }

        /// <summary>
        /// The first term centres a block of `lines` lines in height h. The second adds half the
        /// gap between the line height and the font's ascent plus descent, scaled by the font size.
        /// </summary>
        private float TextTop(float h, int lines)
        {
            return (h - lines * _ts.Size * _lineH) * 0.5f +
                (_lineH - _ts.Asc - _ts.Desc) * 0.5f * _ts.Size;
        }

        /// <summary>
        /// The first call switches the label to one line, top-left, 400 wide, and re-centres it
        /// with TextTop. Later calls skip that block because the mode is already NoWrap.
        /// </summary>
        private void Relayout()
        {
            if (_text.textWrappingMode != TextWrappingModes.NoWrap)
            {
                _text.textWrappingMode = TextWrappingModes.NoWrap;
                _text.alignment = TextAlignmentOptions.TopLeft;
                _text.rectTransform.sizeDelta = new Vector2(400, _text.rectTransform.sizeDelta.y);
                _text.rectTransform.anchoredPosition = new Vector2(
                    _text.rectTransform.anchoredPosition.x, -TextTop(_h, 1));
            }
            // Example: TextX 28, text 50 wide and padR 10 make the pill 88 wide; the height never
            // changes.
            Root.sizeDelta = new Vector2(TextX + _textW + _padR, _h);
        }
    }
}
