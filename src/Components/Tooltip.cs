using System;
using System.Collections.Generic;
using LanlaNia.Core;
using LanlaNia.Hud;
using LanlaNia.Mods;
using LanlaNia.Theme;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using Shadow = LanlaNia.Theme.Shadow;

namespace LanlaNia.Components
{
    public static class Tooltip
    {
        /// <summary>Default panel width.</summary>
        public const float Width = 256f;
        private const float PadX = 14f, PadY = 12f;
        private const float Gap = 7f;
        private const float Inner = 228f;
        private const float ColGap = 40f;     // gutter between columns, with the divider at its middle
        private const int MaxCols = 3;
        private const float Delay = 0.12f;
        private const float IconBox = 52f;
        private const float IconGap = 12f;
        private const float ValueShare = 0.45f;
        private const float CardPad = 7f;
        private const float CardSide = 8f;
        private const float RowIcon = 16f;

        private static readonly BoxStyle Box = new BoxStyle(8f, Palette.Rgba(18, 14, 11, 0.97f), Palette.Brass50, 1f).With(new[]
        {
            Shadow.Drop(0f, 14f, 40f, Palette.Black60),
            new Shadow(0f, 0f, 0f, 1f, Palette.Black60, true)
        });

        private static readonly Color Amber = Palette.Hex(0xE0B53F, 1f);

        // ---- host ----
        private static RectTransform _root;          // full-screen, on the host canvas
        private static CanvasGroup _group;
        private static float _scale = 1f;
        /// <summary>
        /// int.MinValue is never a real version, so it always differs from tip.Version and forces a
        /// build.
        /// </summary>
        private static int _version = int.MinValue;  // content the panel is showing; int.MinValue forces a build
        private static readonly List<RowUi> Rows = new List<RowUi>(12);
        private static readonly List<KeyUi> Keys = new List<KeyUi>(4);

        // ---- the panel ----
        private static RectTransform _panel;
        private static TextMeshProUGUI _title, _sub, _body, _note, _warn;
        private static Image _warnIcon;
        private static RectTransform _sep;
        private static EnchantStrip _strip;
        private static RectTransform _iconBox;       // the hovered item's sprite in a sunken slot
        private static Image _iconImg, _iconRar, _iconRing;
        private static float _width = Width, _height;
        private static float _inner = Inner;         // the column width this tip's content is laid out at (widened for a long title)
        private static float[] _rowH = new float[24];
        /// <summary>
        /// Sized for up to three columns plus the end marker ColStart[cols] = n.
        /// </summary>
        private static readonly int[] ColStart = new int[4];    // first row of each column; ColStart[cols] == rows.Count
        private static readonly List<RectTransform> Cols = new List<RectTransform>(2);      // the column rules
        private static readonly List<RectTransform> CardUi = new List<RectTransform>(2);    // the card boxes, in build order
        private static bool _arrowOn = true;
        private static Sprite _ringSprite;
        private static RectTransform _headSep;       // hairline above the rows
        private static int _cards;                   // how many cards the current build used
        private static Color _cardColor;             // the one being opened
        private static float _cardY, _cardX, _cardW;
        private static bool _strict;                 // split columns only at the start of a run
        private static TextMeshProUGUI _source;
        private static RectTransform _arrow, _arrowIn;
        private static string _lwText, _lwLang;
        private static float _lwW;

        /// <param name="canvasRoot">The canvas to live on.</param>
        /// <param name="scale">The initial scale of the tooltip root.</param>
        public static void Init(Transform canvasRoot, float scale)
        {
            // The host is built once per canvas; a live root makes a second Init a no-op.
            if (_root) return;

            // The row and key objects die with the old canvas, so the lists that point at them are reset
            Rows.Clear(); Keys.Clear(); _strip = null; _iconBox = null; _iconImg = null; Cols.Clear(); CardUi.Clear(); _headSep = null; _source = null;
            // Resetting the version guarantees the first hover on the new canvas builds rather
            // than reusing a layout made with destroyed objects.
            _shown = false; _arrowOn = true; _version = int.MinValue; _anchor = null; _provider = null;  // a stale tip points at objects that no longer exist
            _scale = scale;
            _lastSize = Vector2.zero;   // force a resize on the next tick
            _canvas = (RectTransform)canvasRoot;

            _root = Ui.Stretch(canvasRoot, "LanlaNia_Tooltip", 0f);
            _root.pivot = _root.anchorMin = _root.anchorMax = new Vector2(0.5f, 0.5f);
            _root.localScale = new Vector3(scale, scale, 1f);
            _root.SetAsLastSibling();
            // The CanvasGroup turns off raycasts for the whole tooltip, so hovering the panel
            // never fires exit on the element under it.
            _group = _root.gameObject.AddComponent<CanvasGroup>();   // the tooltip never catches the pointer
            _group.blocksRaycasts = false;
            _group.interactable = false;

            _panel = Ui.Node(_root, "tip");
            _panel.sizeDelta = new Vector2(Width, 100f);
            Ui.Panel(_panel, Skin.Sliced(64, Box, -1), Box, true);

            // Pointer arrow — a rotated square behind the panel, with a smaller one in the panel's colour on top.
            _arrow = Ui.Node(_panel, "arrow");
            _arrow.sizeDelta = new Vector2(12f, 12f);
            _arrow.localRotation = Quaternion.Euler(0f, 0f, 45f);
            Ui.Img(_arrow, null, Palette.Brass50);
            _arrowIn = Ui.Node(_panel, "arrowin");
            _arrowIn.sizeDelta = new Vector2(10f, 10f);
            _arrowIn.localRotation = Quaternion.Euler(0f, 0f, 45f);
            Ui.Img(_arrowIn, null, Palette.Hex(0x120E0B, 1f));

            _title = Ui.Label(_panel, "t", TextStyles.TipTitle, 0f, PadX, 0f, Inner, TextAlignmentOptions.TopLeft);
            _title.richText = true;
            _title.textWrappingMode = TextWrappingModes.Normal;

            _sub = Ui.Label(_panel, "s", TextStyles.TipSub, 0f, PadX, 0f, Inner, TextAlignmentOptions.TopLeft);
            _sub.textWrappingMode = TextWrappingModes.Normal;

            _body = Ui.Label(_panel, "b", TextStyles.TipSub, 0f, PadX, 0f, Inner, TextAlignmentOptions.TopLeft);
            _body.textWrappingMode = TextWrappingModes.Normal;

            _note = Ui.Label(_panel, "nt", TextStyles.TipSub, 0f, PadX, 0f, Inner, TextAlignmentOptions.TopLeft);
            _note.textWrappingMode = TextWrappingModes.Normal;

            _warnIcon = Ui.Icon(_panel, "wi", Icons.Get("lock"), Amber, 0f, 1f, PadX, 0f, 13f);
            _warnIcon.preserveAspect = true;
            _warn = Ui.Label(_panel, "w", TextStyles.TipWarn, 0f, 33f, 0f, 209f, TextAlignmentOptions.TopLeft);
            _warn.textWrappingMode = TextWrappingModes.Normal;

            _sep = Ui.TL(_panel, "sep", PadX, 0f, Inner, 1f);
            Ui.Img(_sep, null, Palette.Rgba(217, 183, 109, .22f));

            _panel.gameObject.SetActive(false);    // hidden until somebody hovers something
        }

        // ---------------------------------------------------------------- binding

        /// <summary>Tooltip for a rect; adds a UIInputHandler if it has none. Enter and exit are combined onto
        /// the existing handlers, so other listeners keep working.</summary>
        /// <param name="anchor">Which rect the panel lines up against; defaults to the bound rect</param>
        public static void Bind(RectTransform rt, Func<Tip> provider, RectTransform anchor = null)
        {
            // An existing UIInputHandler is reused. The panel lines up against the bound rect
            // unless another anchor is given.
            Bind(rt.GetComponent<UIInputHandler>() ?? rt.gameObject.AddComponent<UIInputHandler>(), anchor ? anchor : rt, provider, false);
        }

        /// <summary>Tooltip for an existing UIInputHandler, lined up against <paramref name="anchor"/>.</summary>
        /// <param name="left">Panel to the anchor's left instead of above or below it</param>
        public static void Bind(UIInputHandler ih, RectTransform anchor, Func<Tip> provider, bool left = false)
        {
            // += appends to any handlers already set, so other enter and exit
            // listeners keep running.
            ih.m_onPointerEnter += h => Show(anchor, provider, left);
            ih.m_onPointerExit += h => Exit(anchor);
        }

        /// <summary>Hide only if the panel is still showing what this hover was. Enter and exit of neighbouring
        /// elements can arrive in either order, so a late exit must not kill the newer tip.</summary>
        public static void Exit(RectTransform anchor)
        {
            // Compares against the anchor of the current hover. An exit from an element whose
            // enter was already overtaken does nothing.
            if (_anchor == anchor) Hide();
        }

        /// <summary>Starts hovering a new target; the panel appears after the delay, on the next ticks.</summary>
        public static void Show(RectTransform anchor, Func<Tip> provider, bool left = false)
        {
            _anchor = anchor; _left = left; _provider = provider;
            _timer = 0f;
            _version = int.MinValue;   // a new target always builds
        }

        public static void Hide()
        {
            _anchor = null; _provider = null;
            if (_shown)
            {
                _shown = false;
                _panel.gameObject.SetActive(false);
            }
        }

        private static Func<Tip> _provider;
        private static RectTransform _anchor, _canvas;
        private static Vector2 _lastSize;        // detects a screen resize between ticks
        private static float _timer;
        private static bool _shown, _left;

        /// <summary>Moves the tooltip onto another canvas, keeping it the canvas's last child.</summary>
        public static void Attach(Transform canvasRoot)
        {
            if (!_root || !canvasRoot || !(canvasRoot is RectTransform canvas)) return;
            if (_root.parent == canvasRoot)
            {
                // The canvas may gain children after the tooltip; it is moved back on top so it
                // draws over them.
                if (_root.GetSiblingIndex() != canvasRoot.childCount - 1) _root.SetAsLastSibling();
                return;
            }

            _root.SetParent(canvasRoot, false);
            _root.SetAsLastSibling();
            _canvas = canvas;
            _lastSize = Vector2.zero;
            // Hiding drops the current hover, so nothing built against the old canvas's scale is
            // shown on the new one.
            Hide();   // the next hover builds itself
        }
        private static RectTransform _screen;    // the root canvas's box
        private static RectTransform _screenFor; // ...and the canvas it was measured for, so a host switch re-measures
        private static int _frame;

        /// <summary>Once per frame; a second call in the same frame is ignored. <paramref name="allowed"/> is
        /// whether the caller can show a tooltip right now.</summary>
        public static void Tick(bool allowed)
        {
            if (!_root) return;
            // Several callers may tick in one frame; only the first does the timer, build and
            // placement.
            if (_frame == Time.frameCount) return;
            _frame = Time.frameCount;

            // The root follows the size of the root canvas, measured in the host canvas's units.
            if (!_screen || _screenFor != _canvas)
            {
                // Measuring is redone when _canvas changes, because Attach can move the tooltip to
                // a canvas under a different root.
                _screenFor = _canvas;
                var g = _canvas.GetComponentInParent<Canvas>();
                _screen = g ? (RectTransform)g.rootCanvas.transform : _canvas;  // re-measure only when the host canvas changes
            }

            // This factor converts the root canvas's size into the host canvas's units. A zero
            // host scale falls back to 1 to avoid dividing by zero.
            float ss = _canvas.lossyScale.x > 0f ? _screen.lossyScale.x / _canvas.lossyScale.x : 1f;
            var size = _screen.rect.size * ss;
            float scale = HudRoot.Scale * Prefs.Tooltips.Scale;
            if (size != _lastSize || scale != _scale)
            {
                _lastSize = size; _scale = scale;
                _root.localScale = new Vector3(scale, scale, 1f);
                // The root is scaled, so its unscaled size is the screen size divided by the
                // scale. Example: 1920 wide at scale 1.5 gives 1280, which covers the screen once
                // scaled.
                _root.sizeDelta = size / scale;
            }
            var pos = _screen.position;
            if (_root.position != pos) _root.position = pos;   // centred on the measured rect
            allowed &= Prefs.Tooltips.Active;

            if (!allowed || _provider == null || !_anchor || !_anchor.gameObject.activeInHierarchy)
            {
                Hide();
                return;
            }

            // Unscaled time, so the delay still runs while game time is slowed or paused.
            _timer += Time.unscaledDeltaTime;
            if (_timer < Delay) return;

            var tip = _provider();
            // The provider may return null for a frame. The panel hides, but the hover stays, so a
            // later frame can show it again without a new delay.
            if (tip == null)   // nothing to show for this frame
            {
                if (_shown) { _shown = false; _panel.gameObject.SetActive(false); }
                return;
            }

            if (!_shown)
            {
                _shown = true;
                _panel.gameObject.SetActive(true);
            }

            // Only a change of version rebuilds. Show resets _version to int.MinValue, so each new
            // target builds at least once, and a tip that keeps its version is only repositioned.
            if (tip.Version != _version)
            {
                _version = tip.Version;
                Build(tip);
            }

            if (tip.VneiKey != null && Vnei.RecipeDown()) Vnei.Show(tip.VneiKey, tip.VneiAlt);

            Position();
        }

        // ---------------------------------------------------------------- build

        private static RowUi Row(int i)
        {
            if (i < Rows.Count) return Rows[i];
            var r = new RowUi();
            r.Label = Ui.Label(_panel, "rl" + i, TextStyles.TipRow, 0f, PadX, 0f, Inner, TextAlignmentOptions.TopLeft);
            r.Value = Ui.Label(_panel, "rv" + i, TextStyles.TipValue, 1f, -PadX, 0f, Inner, TextAlignmentOptions.TopRight);
            r.Small = Ui.Label(_panel, "rs" + i, TextStyles.TipSmall, 1f, -PadX, 0f, Inner, TextAlignmentOptions.TopRight);

            Rows.Add(r);
            return r;
        }

        private static KeyUi Key(int i)
        {
            if (i < Keys.Count) return Keys[i];
            var k = new KeyUi();
            k.Root = Ui.TL(_panel, "k" + i, PadX, 0f, 100f, 18f);
            k.Text = Ui.Label(k.Root, "t", TextStyles.TipFoot, 0f, 0f,
                                        (18f - TextStyles.TipFoot.Size * 1.3f) * .5f + TextStyles.TipFoot.Baseline(1.3f), 200f, TextAlignmentOptions.TopLeft);
            Keys.Add(k);
            return k;
        }

        /// <summary>Value and its small unit as one rich-text string, the unit in the small style's size and colour.</summary>
        private static string Combined(string value, string small)
        {
            var t = TextStyles.TipSmall;
            // The unit's size and colour come from the small style, so the joined text looks like
            // the separate small label.
            return value + " <size=" + t.Size + "><color=#" + ColorUtility.ToHtmlStringRGB(t.Color) + ">" + small + "</color></size>";
        }

        /// <summary>Where a row's text starts: indented rows step in 12, a row icon takes 21 more.</summary>
        private static float IndentOf(Tip.Row row)
            => (row.Indent ? 12f : 0f) + (row.Icon != null ? 21f : 0f);

        /// <summary>Places the row's icon after the child indent, centred on the row's first line.</summary>
        private static void RowIconAt(Tip.Row row, RowUi r, float x, float y, float lineH)
        {
            // Head rows skip the icon even when one is set. IndentOf still counts it for non-head
            // rows only.
            bool on = row.Icon != null && !row.Head;    // a head row never carries an icon
            if (!on)
            {
                if (r.Icon != null && r.Icon.gameObject.activeSelf) r.Icon.gameObject.SetActive(false);
                return;
            }
            if (r.Icon == null)
            {
                r.Icon = Ui.Img(Ui.TL(_panel, "ri", 0f, 0f, RowIcon, RowIcon), null, Color.white);
                r.Icon.raycastTarget = false;
                r.Icon.preserveAspect = true;
            }
            if (!r.Icon.gameObject.activeSelf) r.Icon.gameObject.SetActive(true);
            if (r.Icon.sprite != row.Icon) r.Icon.sprite = row.Icon;
            // The icon sits after the 12-unit child indent, vertically centred on the first line.
            // Example: a 20.8-high line puts it 2.4 below the row's top.
            r.Icon.rectTransform.anchoredPosition = new Vector2(x + (row.Indent ? 12f : 0f), -(y + (lineH - RowIcon) * .5f));
        }

        /// <summary>Height one row wants at a width, without being placed — the measure pass's half of <see cref="LayRow"/>.</summary>
        private static float RowH(Tip.Row row, RowUi r, float colW)
        {
            // Must equal the height LayRow returns for a head, or the column split drifts from the
            // real layout.
            if (row.Head) return TextStyles.CardLabel.Size * 1.3f + 3f;   // a head is one line however wide the column
            var st = TextStyles.TipRow; var va = TextStyles.TipValue; var sm = TextStyles.TipSmall;
            var rowStyle = row.Muted ? sm : st;
            float indent = IndentOf(row);
            r.Label.fontSize = rowStyle.Size;
            if (string.IsNullOrEmpty(row.Value)) return Mathf.Max(Ui.Measure(r.Label, row.Label, colW - indent, 0f).y, rowStyle.Size * 1.3f);

            bool small = !string.IsNullOrEmpty(row.Small);
            float lw = Ui.Measure(r.Label, row.Label).x, vw = Ui.Measure(r.Value, row.Value).x;
            float sw = small ? Ui.Measure(r.Small, row.Small).x + 4f : 0f;
            // These three branches and their thresholds mirror LayRow's. A change to one must be
            // made to both, or Split measures a different layout than the one drawn.
            if (lw + indent + 8f + vw + sw <= colW) return rowStyle.Size * 1.3f;
            // The label wraps beside a value that takes at most 45% of the column. Example: in a
            // 228 column, value plus small up to 102.6 stays on the label's line.
            if (vw + sw <= colW * ValueShare) return Mathf.Max(Ui.Measure(r.Label, row.Label, colW - indent - vw - sw - 8f, 0f).y, rowStyle.Size * 1.3f);
            // Value and Small are joined into one text by LayRow when the row wraps, so the measure prices that combined string.
            float labelH = Ui.Measure(r.Label, row.Label, colW - indent, 0f).y;
            float valueH = Ui.Measure(r.Value, small ? Combined(row.Value, row.Small) : row.Value, colW, 0f).y;
            return Mathf.Max(labelH, rowStyle.Size * 1.3f) + 2f + Mathf.Max(valueH, va.Size * 1.3f);
        }

        /// <summary>Places one row's slots and returns where the next row starts.</summary>
        private static float LayRow(Tip.Row row, RowUi r, float colX, float colW, float y)
        {
            if (row.Head)
            {
                // A head: just the text, over a brass hairline.
                var ch = TextStyles.CardLabel;
                r.Label.fontSize = ch.Size; r.Label.color = ch.Color;
                r.Value.gameObject.SetActive(false); r.Small.gameObject.SetActive(false);
                r.Label.gameObject.SetActive(true);
                RowIconAt(row, r, colX, y, 0f);
                r.Label.text = row.Label;
                r.Label.textWrappingMode = TextWrappingModes.NoWrap;
                r.Label.rectTransform.anchoredPosition = new Vector2(colX, -(y + ch.Baseline(1.3f) - ch.Asc * ch.Size));
                r.Label.rectTransform.sizeDelta = new Vector2(colW, ch.Size * 2f);
                if (r.Line == null) { r.Line = Ui.TL(r.Label.rectTransform, "line", 0f, 0f, 10f, 1f); Ui.Img(r.Line, null, Palette.Rgba(217, 183, 109, .32f)); }
                r.Line.gameObject.SetActive(true);
                r.Line.anchoredPosition = new Vector2(0f, -Mathf.Round(ch.Size * 1.3f + 1f - ch.Baseline(1.3f) + ch.Asc * ch.Size));
                r.Line.sizeDelta = new Vector2(colW, 1.5f);
                return y + ch.Size * 1.3f + 3f;
            }
            if (r.Line != null && r.Line.gameObject.activeSelf) r.Line.gameObject.SetActive(false);

            RowIconAt(row, r, colX, y, (row.Muted ? TextStyles.TipSmall : TextStyles.TipRow).Size * 1.3f);

            var st = TextStyles.TipRow; var va = TextStyles.TipValue; var sm = TextStyles.TipSmall;
            // Value and small are right-anchored labels, so their x is an offset from the panel's
            // right edge. The column's right edge sits _width - colX - colW in from that edge.
            float right = -(_width - colX - colW);   // negative = from the panel's right edge
            r.Label.fontSize = row.Muted ? sm.Size : st.Size;
            r.Label.color = row.LabelColor ?? (row.Muted ? sm.Color : st.Color);
            r.Value.color = row.ValueColor ?? va.Color;
            float indent = IndentOf(row);
            var rowStyle = row.Muted ? sm : st;
            // The baseline is taken from the label's style. Value and small are positioned so
            // their own baselines land on it, even in a smaller or larger font.
            float labelBase = y + rowStyle.Baseline(1.3f);   // every slot sits on the label's baseline

            r.Label.gameObject.SetActive(true);
            r.Label.text = row.Label;
            r.Label.rectTransform.anchoredPosition = new Vector2(colX + indent, -(labelBase - rowStyle.Asc * rowStyle.Size));

            float lw = Ui.Measure(r.Label, row.Label).x;
            bool hasValue = !string.IsNullOrEmpty(row.Value);
            bool hasSmall = hasValue && !string.IsNullOrEmpty(row.Small);
            r.Value.gameObject.SetActive(hasValue);
            if (!hasValue)
            {
                r.Small.gameObject.SetActive(false);
                r.Label.textWrappingMode = TextWrappingModes.Normal;
                float lh = Ui.Measure(r.Label, row.Label, colW - indent, 0f).y;
                r.Label.rectTransform.sizeDelta = new Vector2(colW - indent, lh + 4f);
                return y + Mathf.Max(lh, rowStyle.Size * 1.3f);
            }
            r.Value.text = row.Value;
            float vw = Ui.Measure(r.Value, row.Value).x;
            r.Small.gameObject.SetActive(hasSmall);
            float sw = hasSmall ? Ui.Measure(r.Small, row.Small).x + 4f : 0f;

            // Side by side when both fit
            if (lw + indent + 8f + vw + sw <= colW)
            {
                r.Label.textWrappingMode = TextWrappingModes.NoWrap;
                r.Label.rectTransform.sizeDelta = new Vector2(colW - indent - vw - sw - 8f, st.Size * 2f);
                r.Value.textWrappingMode = TextWrappingModes.NoWrap;
                r.Value.alignment = TextAlignmentOptions.TopRight;
                r.Value.rectTransform.sizeDelta = new Vector2(colW, va.Size * 2f);
                r.Value.rectTransform.anchoredPosition = new Vector2(right - sw, -(labelBase - va.Asc * va.Size));
                if (hasSmall)
                {
                    r.Small.text = row.Small;
                    r.Small.rectTransform.sizeDelta = new Vector2(colW, sm.Size * 2f);
                    r.Small.rectTransform.anchoredPosition = new Vector2(right, -(labelBase - sm.Asc * sm.Size));
                }
                // Side-by-side rows are one line high by construction, so no measure is needed.
                return y + rowStyle.Size * 1.3f;
            }
            if (vw + sw <= colW * ValueShare)   // the label wraps into what is left
            {
                r.Label.textWrappingMode = TextWrappingModes.Normal;
                float lwWrap = colW - indent - vw - sw - 8f;
                float lhWrap = Ui.Measure(r.Label, row.Label, lwWrap, 0f).y;
                r.Label.rectTransform.sizeDelta = new Vector2(lwWrap, lhWrap + 4f);
                r.Value.textWrappingMode = TextWrappingModes.NoWrap;
                r.Value.alignment = TextAlignmentOptions.TopRight;
                r.Value.rectTransform.sizeDelta = new Vector2(colW, va.Size * 2f);
                r.Value.rectTransform.anchoredPosition = new Vector2(right - sw, -(labelBase - va.Asc * va.Size));
                if (hasSmall)
                {
                    r.Small.text = row.Small;
                    r.Small.rectTransform.sizeDelta = new Vector2(colW, sm.Size * 2f);
                    r.Small.rectTransform.anchoredPosition = new Vector2(right, -(labelBase - sm.Asc * sm.Size));
                }
                return y + Mathf.Max(lhWrap, rowStyle.Size * 1.3f);
            }

            // Too long for either: the label takes the full width on line one and the value goes on line two, its
            // small joined right after it.
            r.Small.gameObject.SetActive(false);
            r.Label.textWrappingMode = TextWrappingModes.Normal;
            float lh2 = Ui.Measure(r.Label, row.Label, colW - indent, 0f).y;
            r.Label.rectTransform.sizeDelta = new Vector2(colW - indent, lh2 + 4f);
            y += Mathf.Max(lh2, rowStyle.Size * 1.3f) + 2f;
            var joined = hasSmall ? Combined(row.Value, row.Small) : row.Value;
            // Rich text is switched on only when the small unit is joined in with size and colour
            // tags. Otherwise a plain value is shown verbatim.
            if (r.Value.richText != hasSmall) r.Value.richText = hasSmall;
            r.Value.text = joined;
            r.Value.textWrappingMode = TextWrappingModes.Normal;
            // A value wider than half the column is left-aligned, so its wrapped lines read from
            // the left edge.
            r.Value.alignment = vw + sw > colW * .5f ? TextAlignmentOptions.TopLeft : TextAlignmentOptions.TopRight;
            r.Value.rectTransform.anchoredPosition = new Vector2(right, -(y + va.Baseline(1.3f) - va.Asc * va.Size));
            float valueH = Ui.Measure(r.Value, joined, colW, 0f).y;
            r.Value.rectTransform.sizeDelta = new Vector2(colW, valueH + 4f);
            return y + Mathf.Max(valueH, va.Size * 1.3f);
        }

        // ---- card boxes ----
        // A run of rows with the same card colour sits in one tinted box with a filled bar down its left edge and a thin ring.
        private static void OpenCard(Color c, float x, float w, float y) { _cardColor = c; _cardY = y; _cardX = x; _cardW = w; }

        private static void CloseCard(float y)
        {
            RectTransform card;
            if (_cards < CardUi.Count) card = CardUi[_cards];
            else
            {
                card = Ui.TL(_panel, "card" + _cards, 0f, 0f, 10f, 10f);
                Ui.Img(card, null, Color.white);   // the fill, coloured per build
                var e = Ui.TL(card, "bar", 0f, 0f, 2f, 10f);   // a 2px filled bar down the card's left edge
                e.anchorMin = Vector2.zero; e.anchorMax = new Vector2(0f, 1f);   // full height, whatever the card
                e.sizeDelta = new Vector2(2f, 0f); e.anchoredPosition = Vector2.zero;
                Ui.Img(e, null, Color.white);
                card.gameObject.AddComponent<Outline>().effectDistance = new Vector2(1, -1);
                // Moved to the panel's first child so the card draws under the row text and icons.
                card.SetAsFirstSibling();          // under the text
                CardUi.Add(card);
            }
            _cards++;
            card.gameObject.SetActive(true);
            card.anchoredPosition = new Vector2(_cardX, -_cardY);
            // The card spans from where it opened to y, which already includes the 5 units of
            // bottom padding.
            card.sizeDelta = new Vector2(_cardW, y - _cardY);
            var f = card.GetComponent<Image>();
            // With card tints off every card is ash.
            Color k = Plugin.TooltipCardTint.Value ? _cardColor : Palette.Ash;
            // The fill is at 13% alpha, the bar at 85% and the ring at 45%, all in the same hue.
            f.color = new Color(k.r, k.g, k.b, .13f);
            card.GetChild(0).GetComponent<Image>().color = new Color(k.r, k.g, k.b, .85f);
            card.GetComponent<Outline>().effectColor = new Color(k.r, k.g, k.b, .45f);
        }

        private static RectTransform NewCol()
        {
            var r = Ui.TL(_panel, "vsep" + Cols.Count, 0f, 0f, 1f, 10f);
            Ui.Img(r, null, Palette.Rgba(217, 183, 109, .16f));
            Cols.Add(r);
            return r;
        }

        private static void Head(bool on)
        {
            if (_headSep == null)
            {
                if (!on) return;
                _headSep = Ui.TL(_panel, "hsep", PadX, 0f, Inner, 1f);
                Ui.Img(_headSep, null, Palette.Rgba(217, 183, 109, .22f));
            }
            if (_headSep.gameObject.activeSelf != on) _headSep.gameObject.SetActive(on);
        }

        private static bool RunStart(Tip tip, int i)
        {
            // Row 0 and out-of-range indices never count as a run start, because there is no
            // previous row to compare with.
            if (i <= 0 || i >= tip.Rows.Count) return false;
            var a = tip.Rows[i]; var b = tip.Rows[i - 1];
            if (a.Muted) return false;         // a footnote never leads a column
            if (b.Muted) return true;
            return string.IsNullOrEmpty(a.Value) != string.IsNullOrEmpty(b.Value);   // the prose ends and the numbers begin
        }

        /// <summary>Deals the rows across <paramref name="cols"/> columns of about equal height. In strict mode only a row
        /// that starts a run may begin a column; otherwise a run start is taken only when it is close to the even split.
        /// A muted row never begins a column. An explicit split on the tip wins for two columns.</summary>
        private static void Split(Tip tip, int cols)
        {
            int n = tip.Rows.Count;
            // _rowH is a prefix sum: _rowH[i] is the top of row i, and _rowH[n] is the total
            // height. Grown only, never shrunk.
            if (_rowH.Length < n + 1) _rowH = new float[n + 1];
            _rowH[0] = 0f;
            for (int i = 0; i < n; i++)
                _rowH[i + 1] = _rowH[i] + RowH(tip.Rows[i], Row(i), _inner) + (tip.Rows[i].Muted ? 2f : Gap);   // same per-row gap layout uses
            float total = _rowH[n];
            ColStart[0] = 0;
            // An explicit split is honoured only for exactly two columns and only when it leaves a
            // row on each side. Otherwise the height-based split runs.
            if (cols == 2 && tip.Split > 0 && tip.Split < n)
            {
                ColStart[1] = tip.Split; ColStart[2] = n;
                return;
            }
            for (int c = 1; c < cols; c++)
            {
                float want = total * c / cols;
                int run = -1; float runN = float.MaxValue;   // nearest run break; -1 when there is none
                int any = -1; float anyN = float.MaxValue;   // nearest break of any kind
                // Each column's search starts one past the previous column's start, so every
                // column gets at least one row while rows remain.
                for (int i = ColStart[c - 1] + 1; i < n; i++)
                {
                    if (tip.Rows[i].Muted) continue;
                    float d = Mathf.Abs(_rowH[i] - want);
                    if (d < anyN) { anyN = d; any = i; }
                    if (RunStart(tip, i) && d < runN) { runN = d; run = i; }
                }
                // A run start wins in strict mode, or when it lies within 40% of one column's
                // share of the height. Example: total 300 across 2 columns allows up to 60 from
                // the even split; otherwise the nearest plain break is used.
                int pick = (run >= 0 && (_strict || runN <= total / cols * .4f)) ? run : any;
                // When no row past the previous start qualifies, this column starts at n and stays
                // empty. Later columns then also start at n.
                ColStart[c] = pick >= 0 ? pick : n;
            }
            ColStart[cols] = n;
        }

        private static void Build(Tip tip)
        {
            // A tip with its own width is built once, at one column.
            if (tip.Width.HasValue) { _strict = true; Layout(tip, 1); return; }

            // The height budget is the screen height less 24, and never more than 600.
            float budget = Mathf.Min(_root.rect.height - 24f, 600f);
            float avail = _root.rect.width - 24f;
            int cols = 1;

            // An explicit split always gets two columns when they fit.
            if (tip.Split > 0 && tip.Split < tip.Rows.Count && 2f * Inner + ColGap + PadX * 2f <= avail)
            {
                _strict = true;
                Layout(tip, 2); return;
            }

            // Grow to more columns only while one is too tall and the next still fits on screen.
            _strict = true;   // first pass: split only where a run starts

            Layout(tip, cols);
            // Width check for cols+1 columns: (cols+1) columns plus cols gutters plus padding.
            // Example: 3 columns need 3*228 + 2*40 + 28 = 792 units of screen width at the default
            // column.
            while (_height > budget && cols < MaxCols && (cols + 1) * Inner + cols * ColGap + PadX * 2 <= avail)
            {
                cols++;
                Layout(tip, cols);
            }

            // Still too tall: break anywhere rather than build a panel taller than the screen.
            if (_height <= budget || cols < 2) return;
            _strict = false;
            // Retries from two columns upward without run constraints and keeps the first layout
            // that fits. If none fits, the last layout (at the widest count) stays.
            for (int c = 2; c <= cols; c++)
            {
                Layout(tip, c);
                if (_height <= budget) break;
            }
        }

        /// <summary>The widest word of 8 or more letters in <paramref name="text"/>, measured in the title's style.
        /// Cached on the text and the language stamp.</summary>
        private static float LongestWord(string text)
        {
            // The cache is keyed on the text and the language stamp, so repeated Layout calls in
            // one Build measure once. A language change re-measures the same text.
            if (text == _lwText && _lwLang == Loc.Stamp) return _lwW;
            _lwText = text;
            _lwLang = Loc.Stamp;
            return _lwW = Measure(text);
        }

        private static float Measure(string text)
        {
            float max = 0f;
            // Only space-separated words of 8 or more characters count. Shorter words are assumed
            // to wrap without widening.
            foreach (var w in text.Split(' '))
                if (w.Length >= 8)
                {
                    float mx = Ui.Measure(_title, w).x;
                    if (mx > max) max = mx;
                }
            return max;
        }

        /// <summary>Build one attempt at a given column count and keep its size.</summary>
        private static void Layout(Tip tip, int cols)
        {
            var ts = TextStyles.TipTitle;
            bool hasIcon = tip.Icon != null;

            // A title whose longest word needs more than the column widens the column, up to 400, rather than break the word.
            _inner = Inner;
            if (!tip.Width.HasValue && !string.IsNullOrEmpty(tip.Title))
            {
                // Room for the longest title word, plus 2, plus the icon and its gap when there is
                // an icon. Example: a 200-wide word with an icon needs 200 + 2 + 52 + 12 = 266, so
                // the column widens to 266 (capped at 400).
                float need = Mathf.Ceil(LongestWord(tip.Title)) + 2f + (hasIcon ? IconBox + IconGap : 0f);
                if (need > Inner) _inner = Mathf.Min(need, 400f);
            }

            // Example: two columns at 228 give 2*228 + 40 = 496, and a panel width of 524.
            float colW = tip.Width.HasValue ? tip.Width.Value - PadX * 2f : cols * _inner + (cols - 1) * ColGap;
            _width = colW + PadX * 2f;
            float y = PadY;

            // ---- the title block holds the icon at its left ----
            TipIcon(tip.Icon, tip.Rarity);
            float headX = hasIcon ? PadX + IconBox + IconGap : PadX;
            float headW = hasIcon ? colW - IconBox - IconGap : colW;

            _title.text = tip.Title ?? "";
            _title.color = tip.TitleColor ?? ts.Color;
            _title.rectTransform.anchoredPosition = new Vector2(headX, -(y + ts.Baseline(1.1f) - ts.Asc * ts.Size));
            float titleH = Ui.Measure(_title, _title.text, headW, 0f).y;
            _title.rectTransform.sizeDelta = new Vector2(headW, titleH + 4f);
            y += Mathf.Max(titleH, ts.Size * 1.1f);

            _sub.richText = tip.RichText;
            _body.richText = tip.RichText;

            // Blocks spanning several columns are capped at 420 so prose lines do not run the full
            // panel width.
            float blockW = cols > 1 ? Mathf.Min(colW, 420f) : colW;

            // With an icon, the subtitle sits beside the icon under the title, at the title's x
            // and width.
            y = Block(_sub, tip.Sub, y, hasIcon ? headW : blockW, headX);
            if (hasIcon)   // a block under the title still starts clear of the icon
            {
                _iconBox.anchoredPosition = new Vector2(PadX, -PadY);
                // Whatever follows the title and subtitle starts no higher than the icon slot's
                // bottom edge.
                y = Mathf.Max(y, PadY + IconBox);
            }

            // ---- main block: the blurb and the footnote ----
            y = Block(_body, tip.Body, y, blockW);
            y = Block(_note, tip.Note, y, blockW);
            // The colour is set after Block because Block returns early and leaves a hidden block
            // untouched.
            if (_note.gameObject.activeSelf) _note.color = Amber;

            // ---- warn line, with a lock icon ----
            var wn = TextStyles.TipWarn;
            bool hasWarn = !string.IsNullOrEmpty(tip.Warn);
            _warn.gameObject.SetActive(hasWarn);
            _warnIcon.enabled = hasWarn;
            if (hasWarn)
            {
                y += Gap;
                _warn.text = tip.Warn;
                _warn.rectTransform.anchoredPosition = new Vector2(33f, -(y + wn.Baseline(1.3f) - wn.Asc * wn.Size));
                // The warning text starts 19 units further in than PadX (at 33) to clear the lock
                // icon, so its width shrinks by the same 19.
                _warn.rectTransform.sizeDelta = new Vector2(colW - 19f, _warn.rectTransform.sizeDelta.y);
                _warnIcon.rectTransform.anchoredPosition = new Vector2(PadX, -(y + 1.5f));
                y += Mathf.Max(Ui.Measure(_warn, tip.Warn, colW - 19f, 0f).y, wn.Size * 1.3f);
            }

            // ---- enchantment strip ----
            if (tip.HasScroll)
            {
                if (_strip == null) _strip = new EnchantStrip(_panel, "ench", false);
                y += 9f;
                _strip.Set(tip.Scroll, colW);
                _strip.Root.anchoredPosition = new Vector2(PadX, -y);
                // The enchantment strip is given a fixed 46 units of height, plus 9 above it.
                y += 46f;
            }
            else if (_strip != null) _strip.Show(false);

            // ---- the rows, dealt across the columns under a hairline ----
            int n = tip.Rows.Count;
            if (cols > 1) Split(tip, cols);
            else
            {
                ColStart[0] = 0;
                ColStart[1] = n;
            }
            // Dividers appear only when there is more than one column and at least one row.
            bool vsep = cols > 1 && n > 0;
            Head(n > 0);
            if (n > 0)
            {
                y += Gap;
                _headSep.anchoredPosition = new Vector2(PadX, -y);
                _headSep.sizeDelta = new Vector2(colW, 1f);
                y += 4.5f;
            }

            float rowsTop = y, rowsBottom = y;
            _cards = 0;
            bool cards = Plugin.TooltipCards.Value;
            for (int c = 0; c < cols; c++)
            {
                // Example: column 1 starts at 14 + 228 + 40 = 282 at the default width.
                float colX = PadX + c * (_inner + ColGap);
                float cy = rowsTop;
                bool open = false;
                float cardL = colX - CardSide;
                // The card extends CardSide (8) to the left of the column but ends at the column's
                // right edge. Rows inside it are inset 8 on both sides, so they lay out at _inner
                // - 8.
                float cardR = colX + _inner;
                for (int i = ColStart[c]; i < ColStart[c + 1]; i++)
                {
                    // With cards off, every row counts as uncarded, so no box opens. The first row
                    // of a column has no previous row, so a card never continues across columns.
                    Color? card = cards ? tip.Rows[i].Card : null;
                    Color? prev = cards && i > ColStart[c] ? tip.Rows[i - 1].Card : null;
                    // A run closes on the first uncarded row or on a change of colour. The box
                    // gets 5 units of bottom padding, then CardPad before the next row.
                    if (open && (!card.HasValue || prev != card))
                    {
                        cy += 5f;
                        CloseCard(cy);
                        cy += CardPad;
                        open = false;
                    }
                    if (card.HasValue && !open)
                    {
                        // 5 units before the box and 5 inside its top, so the first row's own gap
                        // follows those.
                        cy += 5f;
                        open = true;
                        OpenCard(card.Value, cardL, cardR - cardL, cy);
                        cy += 5f;
                    }
                    cy += tip.Rows[i].Muted ? 2f : Gap;
                    cy = card.HasValue
                        ? LayRow(tip.Rows[i], Row(i), cardL + CardSide, cardR - cardL - CardSide * 2f, cy)
                        : LayRow(tip.Rows[i], Row(i), colX, _inner, cy);
                }
                if (open)
                {
                    cy += 5f;
                    CloseCard(cy);
                    // After a card that ends the column, only 2 is added instead of CardPad,
                    // because nothing follows it.
                    cy += 2f;
                }
                if (cy > rowsBottom) rowsBottom = cy;
            }
            y = rowsBottom;
            // Card boxes are pooled by index across builds. Any box this build did not reach is
            // hidden.
            for (int i = _cards; i < CardUi.Count; i++)
                if (CardUi[i].gameObject.activeSelf) CardUi[i].gameObject.SetActive(false);

            // ---- vertical separators between the columns, at the gutter's middle ----
            for (int i = 0; i < 2; i++)
            {
                bool on = vsep && i < cols - 1;
                var rr = i < Cols.Count ? Cols[i] : (on ? NewCol() : null);
                if (rr == null) continue;
                if (rr.gameObject.activeSelf != on) rr.gameObject.SetActive(on);
                if (!on) continue;
                // The divider sits in the middle of the gutter after column i. Example: i = 0 at
                // the default width gives 14 + 228 + 20 = 262.
                rr.anchoredPosition = new Vector2(PadX + (i + 1) * _inner + i * ColGap + ColGap / 2f, -(rowsTop + 2f));
                rr.sizeDelta = new Vector2(1f, y - rowsTop - 2f);
            }

            // rows are reused across rebuilds — a shorter tip must hide the rest
            for (int i = n; i < Rows.Count; i++)
            {
                Rows[i].Label.gameObject.SetActive(false);
                Rows[i].Value.gameObject.SetActive(false);
                Rows[i].Small.gameObject.SetActive(false);
                if (Rows[i].Icon != null) Rows[i].Icon.gameObject.SetActive(false);
            }

            // ---- footer key hints under a rule ----
            bool hasFoot = tip.Footer.Count > 0;
            _sep.gameObject.SetActive(hasFoot);
            if (hasFoot)
            {
                y += Gap;
                _sep.anchoredPosition = new Vector2(PadX, -y);
                _sep.sizeDelta = new Vector2(_width - PadX * 2f, 1f);
                y += 8f;
                float fx = PadX, fy = y;
                for (int i = 0; i < tip.Footer.Count; i++)
                {
                    var hint = tip.Footer[i];
                    var k = Key(i);
                    k.Root.gameObject.SetActive(true);

                    var parts = hint.Keys.Split('+');
                    float cx = 0f;
                    for (int p = 0; p < parts.Length; p++)
                    {
                        if (p > 0)   // a `+` between two keycaps
                        {
                            var plus = p - 1 < k.Plus.Count ? k.Plus[p - 1] : NewPlus(k);
                            plus.gameObject.SetActive(true);
                            plus.rectTransform.anchoredPosition = new Vector2(cx, plus.rectTransform.anchoredPosition.y);
                            cx += Ui.Measure(plus, "+").x + 2f;
                        }
                        var cap = p < k.Caps.Count ? k.Caps[p] : NewCap(k);
                        cap.Root.gameObject.SetActive(true);
                        cap.Set(parts[p]);
                        cap.Root.anchoredPosition = new Vector2(cx, 0f);
                        cx += cap.Root.sizeDelta.x + 2f;
                    }
                    for (int c = parts.Length; c < k.Caps.Count; c++) k.Caps[c].Root.gameObject.SetActive(false);
                    // There is one fewer plus than caps. Starting at parts.Length - 1 hides every
                    // plus left over from a longer earlier hint. With a single key this starts at
                    // 0; the p >= 0 check guards an empty parts array.
                    for (int p = parts.Length - 1; p < k.Plus.Count; p++) if (p >= 0) k.Plus[p].gameObject.SetActive(false);

                    cx += 3f;   // gap before the hint text
                    k.Text.text = hint.Text;
                    k.Text.rectTransform.anchoredPosition = new Vector2(cx, k.Text.rectTransform.anchoredPosition.y);
                    float w = cx + Ui.Measure(k.Text, hint.Text).x;
                    // A hint wraps only when it is not first on its line. A hint wider than the
                    // panel therefore stays on its own line rather than looping.
                    if (fx > PadX && fx + w > _width - PadX) { fx = PadX; fy += 24f; }   // wrap onto a new line
                    k.Root.anchoredPosition = new Vector2(fx, -fy);
                    k.Root.sizeDelta = new Vector2(w, 18f);
                    fx += w + PadX;
                }
                // The footer's bottom is the last hint line's top plus the 18-unit key height.
                y = fy + 18f;
            }
            for (int i = tip.Footer.Count; i < Keys.Count; i++) Keys[i].Root.gameObject.SetActive(false);

            // ---- the source line, right-aligned ----
            bool src = !string.IsNullOrEmpty(tip.Source);
            if (_source == null)
            {
                _source = Ui.Label(_panel, "src", TextStyles.TipSmall, 1f, -PadX, 0f, Inner, TextAlignmentOptions.TopRight);
                _source.color = Palette.Rgba(169, 156, 134, 0.7f);
            }
            _source.gameObject.SetActive(src);
            if (src)
            {
                y += Gap;
                var st = TextStyles.TipSmall;
                _source.text = "· " + tip.Source;
                _source.rectTransform.sizeDelta = new Vector2(_width - PadX * 2f, _source.rectTransform.sizeDelta.y);
                _source.rectTransform.anchoredPosition = new Vector2(-PadX, -(y + st.Baseline(1.2f) - st.Asc * st.Size));
                y += st.Size * 1.2f;
            }

            // _height is what Build compares against the budget, so it must be set by every Layout
            // call.
            _height = y + PadY;
            _panel.sizeDelta = new Vector2(_width, _height);
        }

        private static Keycap NewCap(KeyUi k)
        {
            var cap = new Keycap(k.Root, "c" + k.Caps.Count, 18, 20f, 5f, Styles.KeySmall, TextStyles.KeyTiny);
            Ui.Place(cap.Root, 0f, .5f, 0f, 0f, 20f, 18f);
            k.Caps.Add(cap);
            return cap;
        }

        private static TextMeshProUGUI NewPlus(KeyUi k)
        {
            var p = Ui.Label(k.Root, "p" + k.Plus.Count, TextStyles.TipFoot, 0f, 0f,
                             (18f - TextStyles.TipFoot.Size * 1.3f) * .5f + TextStyles.TipFoot.Baseline(1.3f), 20f, TextAlignmentOptions.TopLeft);
            p.text = "+";
            k.Plus.Add(p);
            return p;
        }

        /// <summary>The hovered item's icon in a slot, with its rarity shown as a glow or a ring.</summary>
        private static void TipIcon(Sprite icon, Color? rarity)
        {
            bool on = icon != null;
            if (_iconBox == null)
            {
                if (!on) return;
                _iconBox = Ui.TL(_panel, "ib", PadX, 0f, IconBox, IconBox);
                Ui.Skinned(_iconBox, Skin.Box(52, 52, Styles.ReqSlot, -1), Styles.ReqSlot.Pad, false);
                // the rarity glow along the box's bottom
                var rseat = Ui.Node(_iconBox, "rar");
                rseat.anchorMin = Vector2.zero; rseat.anchorMax = new Vector2(1f, 0f); rseat.pivot = new Vector2(.5f, 0f);
                // The glow is anchored to the box's bottom, inset 1 on each side, 1 up, and
                // IconBox - 2 high.
                rseat.anchoredPosition = new Vector2(0, 1f); rseat.sizeDelta = new Vector2(-2f, Mathf.RoundToInt(IconBox - 2f));
                _iconRar = Ui.Img(rseat, Slot.RarSprite(52, 0), Color.white);
                _iconRar.raycastTarget = false;
                if (_ringSprite == null) _ringSprite = Skin.Sliced(24,
                    new BoxStyle(8f, Palette.Clear, Color.white, 1.5f), 0);
                _iconRing = Ui.Img(Ui.Stretch(_iconBox, "ring", 0f), _ringSprite, Color.white);
                _iconRing.type = Image.Type.Sliced;
                _iconRing.raycastTarget = false;
                _iconImg = Ui.Icon(_iconBox, "i", null, Color.white, .5f, .5f, 0f, 0f, 38f);
                _iconImg.preserveAspect = true;
            }
            if (_iconRar != null)
            {
                // Outline mode shows the ring, any other mode shows the glow; either shows only
                // when a rarity is given.
                bool ring = Plugin.RarityLook.Value == Plugin.RarityStyle.Outline;
                var c = rarity ?? Color.white;
                _iconRar.enabled = rarity != null && !ring;
                _iconRing.enabled = rarity != null && ring;
                _iconRar.color = new Color(c.r, c.g, c.b, Slot.RarAlpha);
                _iconRing.color = new Color(c.r, c.g, c.b, .85f);
            }
            if (_iconBox.gameObject.activeSelf != on) _iconBox.gameObject.SetActive(on);
            // The sprite is assigned only when it changed.
            if (on && _iconImg.sprite != icon) _iconImg.sprite = icon;
        }

        /// <summary>
        /// Set a block's text and return where the next one starts. An empty text hides the block.
        /// </summary>
        private static float Block(TextMeshProUGUI t, string text, float y, float w, float x = 14f)
        {
            bool on = !string.IsNullOrEmpty(text);
            t.gameObject.SetActive(on);
            // A hidden block adds no gap, so an empty text leaves y unchanged.
            if (!on) return y;
            var s = TextStyles.TipSub;

            y += Gap;
            t.text = text;
            t.rectTransform.anchoredPosition = new Vector2(x, -(y + s.Baseline(1.3f) - s.Asc * s.Size));
            float mh = Ui.Measure(t, text, w, 0f).y;
            t.rectTransform.sizeDelta = new Vector2(w, mh + 4f);
            return y + Mathf.Max(mh, s.Size * 1.3f);
        }

        private static void Arrow(bool on)
        {
            // The check avoids redundant SetActive calls on every tick.
            if (_arrowOn == on) return;
            _arrowOn = on;
            _arrow.gameObject.SetActive(on);
            _arrowIn.gameObject.SetActive(on);
        }

        /// <summary>Places the panel against the anchor: to its left when asked, otherwise below it or, when there is
        /// no room, above it, clamped to the screen, with the arrow pointing at the anchor's axis.</summary>
        private static void Position()
        {
            var rr = _root.rect;
            float aw = rr.width, ah = rr.height;
            // The anchor's rect is in its own units, so its size is rescaled into root units by
            // the ratio of the two lossy scales before any distance is taken.
            var rayScale = _anchor.lossyScale.x / _root.lossyScale.x;   // anchor.rect is in the anchor's own units
            var size = _anchor.rect.size * rayScale;
            var c = _root.InverseTransformPoint(_anchor.TransformPoint((Vector3)_anchor.rect.center));
            float left = c.x - rr.xMin;
            // The root's pivot is its centre, so distances here are measured down from the root's
            // top edge. This is the gap from the top to the anchor's upper edge; "above" then
            // reaches the anchor's lower edge.
            float below = rr.yMax - c.y - size.y * .5f;   // distance to the anchor's upper edge, from the top
            float above = below + size.y;

            _panel.anchorMin = _panel.anchorMax = new Vector2(0, 1);
            _panel.pivot = new Vector2(0, 1);
            _arrow.anchorMin = _arrow.anchorMax = _arrowIn.anchorMin = _arrowIn.anchorMax = new Vector2(.5f, .5f);
            _arrow.pivot = _arrowIn.pivot = new Vector2(.5f, .5f);

            if (_left)
            {
                Arrow(true);
                float x = left - size.x * .5f - 12f - _width;
                float py = below + size.y * .5f;
                // Mathf.Max keeps the upper bound at or above 8 when the panel is taller than the
                // screen, so Clamp never gets a max smaller than its min. The panel then sticks to
                // the top.
                float top = Mathf.Clamp(py - _height * .5f, 8f, Mathf.Max(8f, ah - _height - 8f));
                _panel.anchoredPosition = new Vector2(x, -top);
                // Keeps the arrow at least 16 units from the panel's top and bottom corners, and
                // still inside when the panel is shorter than 32.
                float t = Mathf.Clamp(py - top, RowIcon, Mathf.Max(RowIcon, _height - RowIcon));
                // The arrow's anchor is the panel's centre, so x = width/2 puts it on the panel's
                // right edge, facing the anchor.
                _arrow.anchoredPosition = new Vector2(_width * .5f, _height * .5f - t);
                _arrowIn.anchoredPosition = _arrow.anchoredPosition;
                // The outer square goes behind the panel and the inner square in front of it, so
                // only a thin brass rim shows around the inner colour.
                _arrow.SetSiblingIndex(0);
                _arrowIn.SetAsLastSibling();
                return;
            }

            // Centred on the anchor's axis and clamped 8 from either screen edge. As above,
            // Mathf.Max guards a panel wider than the screen.
            var x2 = Mathf.Clamp(left - _width * .5f, 8f, Mathf.Max(8f, aw - _width - 8f));

            // y is measured from the top, so this branch places the panel above the anchor when
            // there is 12 of gap plus 8 of margin over it. The arrow then goes on the panel's
            // bottom edge (pointY = -height).
            bool flip = below - 12f - _height >= 8f;
            float y = flip ? below - 12f - _height : above + 12f;
            // When the fallback placement runs off the bottom, the panel is pushed up and may
            // cover the anchor. The arrow is switched off because it would no longer point across
            // a gap.
            float ny = y + _height > ah - 8f ? Mathf.Max(8f, ah - 8f - _height) : y;   // pushed back on screen: no arrow
            Arrow(ny == y);
            y = ny;
            _panel.anchoredPosition = new Vector2(x2, -y);

            // The arrow sits on the anchor's own axis however far the panel was clamped, clear of the panel's corners.
            float pointX = Mathf.Clamp(left - x2, RowIcon, Mathf.Max(RowIcon, _width - RowIcon));
            float pointY = flip ? -_height : 0f;
            _arrow.anchoredPosition = new Vector2(pointX - _width * .5f, pointY + _height * .5f);
            _arrowIn.anchoredPosition = _arrow.anchoredPosition;
            _arrow.SetSiblingIndex(0);          // behind the panel
            _arrowIn.SetAsLastSibling();        // in front of it
        }

        private sealed class RowUi
        {
            public TextMeshProUGUI Label;
            public TextMeshProUGUI Value;
            public TextMeshProUGUI Small;
            public RectTransform Line;
            public Image Icon;
        }

        private sealed class KeyUi
        {
            public RectTransform Root;
            public TextMeshProUGUI Text;
            public readonly List<Keycap> Caps = new List<Keycap>(3);
            public readonly List<TextMeshProUGUI> Plus = new List<TextMeshProUGUI>(2);
        }
    }
}
