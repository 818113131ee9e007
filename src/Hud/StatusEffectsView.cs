/*
 * Shows the player's HUD status effects in a box, either as text rows (icon, name, timer) or as an
 * icon grid. Tick runs each frame: it filters and merges the engine's effect list, assigns each
 * entry a row and display order, then calls Measure for the text width and Animate to ease the box
 * size, row positions and fades. Rows are pooled and reused, so Style must re-run whenever the
 * layout mode changes. Two instances can split the work: the one built with states=true shows only
 * the listed state effects while splitting is on, and the other skips them.
 */
using System;
using System.Collections.Generic;
using LanlaNia.Components;
using LanlaNia.Core;
using LanlaNia.Mods;
using LanlaNia.Theme;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
namespace LanlaNia.Hud
{
    public sealed class StatusEffectsView
    {
        /// <summary>
        /// Icon tint used during the positive half of the blink cycle for effects with m_flashIcon
        /// set.
        /// </summary>
        private static readonly Color Redish = new Color(1f, 0.5f, 0.5f, 1f);
        /// <summary>
        /// One pooled entry; Se is null while the row sits in the free pool.
        /// </summary>
        private sealed class Row
        {
            public RectTransform Root, Div, Slot;
            public CanvasGroup Group;
            public Image Icon; public TextMeshProUGUI Name, Time, Cap;
            public StatusEffect Se; public string Lang; public string TimeText; public string RawName;
            public float NameW, TimeW;
            public float In, Out;          // enter / leave progress 0..1
            public int Order;
            public bool Seen, Leaving;
            /// <summary>
            /// A negative Y or X makes the next Animate snap straight to the target instead of
            /// easing toward it.
            /// </summary>
            public float Y = -1f, X = -1f;
        }

        /// <summary>
        /// Slot is the list-mode icon circle size, NameX is where the name label starts, Left is
        /// the box x offset on the left side, and CapH is the grid caption height.
        /// </summary>
        private const float Pad = 6f, MinW = 60f, Slot = 24f, NameX = 42f, Left = 32f, CapH = 14f;
        public const float Top = 96f;

        private readonly Transform _root, _rootR;
        private readonly RectTransform _box;
        private readonly CanvasGroup _boxGroup;
        private bool _right;          // anchored to the right root instead of the left one
        private float _peerW;         // width of whatever shares the column with us
        private float _colW;          // width of the wider column block
        /// <summary>
        /// Number of rows placed in the last Tick; Any and TextW read it.
        /// </summary>
        private int _n;
        /// <summary>
        /// _icons, _wide and _names cache the last prefs, so Tick can detect a layout change by
        /// comparing against them.
        /// </summary>
        private bool _icons;
        private bool _wide;
        private bool _names;
        private string _digitLang;
        /// <summary>
        /// Added to the left-side y position and to Bottom.
        /// </summary>
        public float LeftShift;
        private readonly List<Row> _rows = new List<Row>(8);
        private readonly Stack<Row> _free = new Stack<Row>(8);
        private readonly List<StatusEffect> _tmp = new List<StatusEffect>(8);
        /// <summary>
        /// A negative value means Animate snaps the box to its target size.
        /// </summary>
        private float _w = -1, _h = -1;
        private float _tw = 60f;          // widest name this frame
        private int _iconSize = 36;
        private int _look = -1;           // Variant the rows were built for

        /// <summary>
        /// Strings for 0..999 are cached so merged counts do not allocate every frame.
        /// </summary>
        private static readonly string[] NumCache = new string[1000];

        /// <summary>
        /// Parallel lists, one entry per merged group: effect, timer text, numeric sum (-1 when the
        /// text is not a number) and member count.
        /// </summary>
        private readonly List<StatusEffect> _sel = new List<StatusEffect>(8);
        private readonly List<string> _txt = new List<string>(8);
        private readonly List<int> _sum = new List<int>(8);
        private readonly List<int> _cnt = new List<int>(8);
        private char _widest = '0';       // the widest digit in the current game font

        // Below the box.
        public float Bottom { get; private set; } = Top;
        /// <summary>
        /// Set on each Tick from the variant: 25 for variant 1, 30 otherwise.
        /// </summary>
        private float LineH = 30f;
        /// <summary>
        /// Box height plus a 10px margin, scaled by the box alpha; 0 while the box is inactive.
        /// </summary>
        public float Extent { get; private set; }
        public RectTransform Box { get { return _box; } }

        /// <summary>
        /// Builds the box hidden at alpha 0; states chooses the node name and which effects the
        /// filter in Tick keeps.
        /// </summary>
        public StatusEffectsView(Transform root, Transform rootR, bool states = false)
        {
            _root = root; _rootR = rootR;
            _states = states;
            _box = Ui.Node(root, states ? "states" : "status");
            _boxGroup = Ui.Group(_box);
            _boxGroup.alpha = 0;
            Ui.Panel(_box, Skin.Sliced(44, Styles.Card, -1), Styles.Card, false);
            _box.gameObject.SetActive(false);
            Side();
        }

        /// <summary>
        /// Anchors and pivots the box at the top corner of the chosen root, so the anchoredPosition
        /// set in Tick is measured from that corner.
        /// </summary>
        private void Side()
        {
            _box.SetParent(_right ? _rootR : _root, false);
            _box.anchorMin = _box.anchorMax = new Vector2(_right ? 1 : 0, 1);
            _box.pivot = new Vector2(_right ? 1 : 0, 1);
        }
        private float MaxW { get { return _right ? 268 : 420; } }

        private readonly bool _states;
        private bool _anyTimer;
        public bool Any { get { return _n > 0; } }
        /// <summary>
        /// With the default icon size of 36 a cell is 36 + 14 = 50 wide.
        /// </summary>
        private float Cell { get { return _iconSize + CapH; } }
        /// <summary>
        /// For example, icon 36 with a timer and names shown gives 36 + 22 + 14 = 72.
        /// </summary>
        private float CellH { get { return _iconSize + (_anyTimer ? 22f : 6) + (_names ? CapH : 0); } }
        /// <summary>
        /// Grid columns: on the left, (420 - 12) / 50 = 8.16 floors to 8, clamped to n, so 3
        /// effects give 3 columns; on the right, (268 - 12) / 50 gives 5. List mode and non-wide
        /// grids use one column.
        /// </summary>
        private int Cols(int n)
        {
            if (!_icons || !_wide) return 1;
            return Mathf.Clamp(Mathf.FloorToInt((MaxW - 12) / Cell), 1, Mathf.Max(1, n));
        }
        /// <summary>
        /// List: 3 rows at 30 give 12 + 90 = 102. Grid: 5 effects in 5 columns fill one row, giving
        /// 12 + 72 = 84.
        /// </summary>
        private float TargetH(int n) {
            if (n <= 0) return 0;
            if (!_icons) return 12 + n * LineH;
            int cols = Cols(n);
            return 12 + Mathf.CeilToInt(n / (float)cols) * CellH;
        }
        /// <summary>
        /// Compares the effect's name hash against StateHashes.
        /// </summary>
        public static bool IsState(StatusEffect se) {
            int h = se.NameHash();
            for (int i = 0; i < StateHashes.Length; i++) if (StateHashes[i] == h) return true;
            return false;
        }

        /// <summary>
        /// List mode takes the widest of the text width and the peer width, and also the column
        /// width on the right side; grid mode sizes to its cells.
        /// </summary>
        private float TargetW(int n) {
            if (!_icons) return Mathf.Max(Mathf.Max(_tw, _peerW), _right ? _colW : 0);
            return 12 + Cols(n) * Cell;
        }

        // Zero in icon mode or while nothing is shown.
        public float TextW { get { return (_n <= 0 || _icons) ? 0 : _tw; } }

        /// <summary>
        /// Pops a pooled row or builds a new one, resets its per-use state, restyles it for the
        /// current mode and appends it to _rows; the caller sets Se.
        /// </summary>
        private Row Take()
        {
            Row r;
            if (_free.Count > 0) r = _free.Pop();
            else
            {
                r = new Row();
                r.Root = Ui.TL(_box, "row", 0, 0, MinW, LineH);
                r.Group = Ui.Group(r.Root);
                r.Div = Ui.TL(r.Root, "div", 12, 0, 36, 1);
                Ui.Img(r.Div, null, Palette.Rgba(217, 183, 109, 0.12f));
                r.Slot = Ui.Place(Ui.Node(r.Root, "slot"), 0, .5f, 9, 0, Slot, Slot);
                Ui.Skinned(r.Slot, Skin.Circle(24, Styles.Circ40, -1), Styles.Circ40.Pad, false);
                r.Icon = Ui.Icon(r.Slot, "i", null, Color.white, .5f, .5f, 0, 0, 16);
                r.Icon.preserveAspect = true;
                TextStyle s = TextStyles.Status;
                r.Name = Ui.Label(r.Root, "n", s, 0, NameX, (LineH - s.Size * 1.3f) / 2 + s.Baseline(1.3f), 300, TextAlignmentOptions.TopLeft);
                r.Name.overflowMode = TextOverflowModes.Ellipsis; r.Name.richText = true;
                TextStyle c = TextStyle.SemiBold(10f, Palette.Parchment, 0);
                r.Cap = Ui.Label(r.Root, "cap", c, .5f, 0, c.Baseline(1.2f), 80, TextAlignmentOptions.Top);
                r.Cap.rectTransform.anchorMin = r.Cap.rectTransform.anchorMax = new Vector2(.5f, 1);
                r.Cap.overflowMode = TextOverflowModes.Ellipsis;
                r.Cap.textWrappingMode = TextWrappingModes.NoWrap;
                r.Cap.raycastTarget = false;
                TextStyle t = TextStyles.StatusTime;
                r.Time = Ui.Label(r.Root, "t", t, 1, -12, (LineH - t.Size * 1.3f) / 2 + t.Baseline(1.3f), 90, TextAlignmentOptions.TopRight);
                r.Time.richText = true;
            }
            // Clearing Lang and TimeText makes Tick refill the name and timer on this row's first
            // pass.
            r.In = 0; r.Out = 0; r.Y = -1; r.Leaving = false; r.Lang = null; r.TimeText = null; r.TimeW = 0;
            r.Group.alpha = 0;
            // A pooled row may still carry sizes from an earlier layout.
            Style(r);
            r.Root.gameObject.SetActive(true);
            _rows.Add(r);
            return r;
        }

        // Both layouts reuse the same row but reposition and resize the icon and timer.
        // Pooled rows keep whatever the previous layout set, so this runs on every mode flip.
        private void Style(Row r)
        {
            bool icons = _icons;
            // In list mode the width is kept because Animate stretches the row to the box width.
            r.Root.sizeDelta  = new Vector2(icons ? Cell : r.Root.sizeDelta.x, icons ? CellH : LineH);
            r.Name.gameObject.SetActive(!icons);
            r.Div.gameObject.SetActive(false);    // per-frame: only rows 1..n-1 render one
            bool cap = icons && _names;
            r.Cap.gameObject.SetActive(cap);
            if (cap) r.Cap.rectTransform.sizeDelta = new Vector2(Cell + 6, CapH);
            r.Slot.sizeDelta  = new Vector2(icons ? _iconSize : Slot, icons ? _iconSize : Slot);
            // The icon fills 66% of the slot: 36 gives 24.
            r.Icon.rectTransform.sizeDelta = new Vector2(icons ? Mathf.Round(_iconSize * .66f) : 16, icons ? Mathf.Round(_iconSize * .66f) : 16);
            if (icons)
            {
                r.Slot.anchorMin = r.Slot.anchorMax = new Vector2(.5f, 1);
                r.Slot.pivot = new Vector2(.5f, 1);
                // When captions are shown, the slot drops by CapH to sit below them.
                r.Slot.anchoredPosition = new Vector2(0, -3 - (_names ? CapH : 0));
            }
            else
            {
                r.Slot.anchorMin = r.Slot.anchorMax = new Vector2(0, .5f);
                r.Slot.pivot = new Vector2(.5f, .5f);
                r.Slot.anchoredPosition = new Vector2(21, 0);
            }
            RectTransform tr = r.Time.rectTransform;
            if (icons)
            {
                tr.anchorMin = tr.anchorMax = new Vector2(.5f, 1);
                tr.pivot = new Vector2(.5f, 1);
                tr.anchoredPosition = new Vector2(0, -(3 + _iconSize + 2));
                tr.sizeDelta = new Vector2(Cell + 20, 16);
                r.Time.alignment = TextAlignmentOptions.Top;
                // For example, 36 * 0.32 = 11.52 rounds to 12, within the 11..15 clamp.
                r.Time.fontSize = Mathf.Clamp(Mathf.Round(_iconSize * .32f), 11f, 15f);
            }
            else
            {
                TextStyle s = TextStyles.StatusTime;
                tr.anchorMin = tr.anchorMax = new Vector2(1, 1);
                tr.pivot = new Vector2(1, 1);
                tr.anchoredPosition = new Vector2(-12, -((LineH - s.Size * 1.3f) / 2 + s.Baseline(1.3f) - s.Asc * s.Size));
                tr.sizeDelta = new Vector2(90, s.Size * 2);
                r.Time.alignment = TextAlignmentOptions.TopRight;
                r.Time.fontSize = s.Size;
            }
            r.Y = -1; r.X = -1;  // force snap on next Animate
        }

        // "Hmm, Better, Smell of smoke" -> "Smell of smoke". Leaves "3:42" and "Full" alone.
        private static string Short(string t)
        {
            if (string.IsNullOrEmpty(t) || char.IsDigit(t[0])) return t ?? "";
            // Text starting with a digit, text with no separator, and text ending in a separator
            // all come back unchanged; null becomes "".
            int i = t.LastIndexOfAny(new[] { ':', ' ' });
            return i < 0 || i + 1 >= t.Length ? t : t.Substring(i + 1);
        }

        // Same glyph width for every digit.
        private float Steady(TextMeshProUGUI label, string t)
        {
            // The widest digit is measured once per language stamp and shared by every row.
            if (Core.Loc.Stamp != _digitLang)
            {   // The inherited font's digits are not the same width everywhere, so measure
                // each one in this row's font and take the widest.
                _digitLang = Core.Loc.Stamp;
                _widest = '0';
                float w = 0;
                for (char d = '0'; d <= '9'; d++)
                {
                    float px = Ui.Measure(label, d.ToString()).x;
                    if (px > w) { w = px; _widest = d; }
                }
            }
            // Every digit outside rich-text tags becomes the widest digit, so a countdown keeps
            // one width: if '4' were widest, "3:42" would be measured as "4:44".
            char[] y = t.ToCharArray();
            bool tag = false;
            for (int i = 0; i < y.Length; i++)
            {
                if (y[i] == '<') { tag = true; continue; }
                if (y[i] == '>') { tag = false; continue; }
                if (!tag && y[i] >= '0' && y[i] <= '9') y[i] = _widest;
            }
            return Ui.Measure(label, new string(y)).x;
        }

        /// <summary>
        /// Only rows that are not leaving match, so an effect that returns while its old row fades
        /// gets a new row.
        /// </summary>
        private Row Find(StatusEffect se)
        {
            for (int i = 0; i < _rows.Count; i++)
                if (_rows[i].Se == se && !_rows[i].Leaving) return _rows[i];
            return null;
        }

        /// <summary>
        /// Empty text counts as 1, so untimed effects still add to a merged count. Any non-digit
        /// returns -1, which blocks merging: "12" gives 12, "3:42" gives -1. Values past 100000
        /// also return -1 before the next multiply can overflow.
        /// </summary>
        private static int Num(string t)
        {
            if (string.IsNullOrEmpty(t)) return 1;
            int n = 0;
            for (int i = 0; i < t.Length; i++)
            {
                char c = t[i];
                if (c < '0' || c > '9' || n > 100000) return -1;
                n = n * 10 + (c - '0');
            }
            return n;
        }

        private static string NumText(int n)
        {
            if (n < 0 || n >= NumCache.Length) return n.ToString();
            return NumCache[n] ?? (NumCache[n] = n.ToString());
        }

        /// <summary>
        /// Destroys live and pooled rows alike, since their label positions were built for the old
        /// LineH, and forces the box size to snap.
        /// </summary>
        private void ResetRows()
        {
            for (int i = 0; i < _rows.Count; i++) UnityEngine.Object.Destroy(_rows[i].Root.gameObject);
            while (_free.Count > 0) UnityEngine.Object.Destroy(_free.Pop().Root.gameObject);
            _rows.Clear();
            _w = -1; _h = -1;
        }

        /// <summary>
        /// Called once per frame. top sets the right-side y, column the right-side x inset, offset
        /// shifts y, and colW and peerW widen list mode.
        /// </summary>
        public void Tick(Player player, bool right, float top, float column = 42f, float offset = 0f, float colW = 0f, float peerW = 0f)
        {
            int look = Prefs.Status.Variant.Value;
            LineH = look == 1 ? 25f : 30f;
            if (look != _look) { _look = look; ResetRows(); }
            _colW = colW;
            _peerW = peerW;
            bool split = Plugin.StatusSplit.Value;
            if (right != _right) { _right = right; Side(); }
            bool mode = Plugin.StatusIcons.Value;
            bool wide = Plugin.StatusIconsWide.Value;
            int iconSize = Plugin.StatusIconSize.Value;
            bool rebuilt = false;
            bool names = mode && Plugin.StatusIconNames.Value;
            // A mode change restyles existing rows and clears TimeText, so the timer text is
            // re-shortened or restored below.
            if (mode != _icons || wide != _wide || iconSize != _iconSize || names != _names)
            {
                _names = names; _icons = mode; _wide = wide; _iconSize = iconSize;
                rebuilt = true;
                _w = -1; _h = -1;
                for (int i = 0; i < _rows.Count; i++) { Style(_rows[i]); _rows[i].TimeText = null; }
            }

            _tmp.Clear();
            player.GetSEMan().GetHUDStatusEffects(_tmp);

            // Rows still unmarked after the pass below start leaving.
            for (int i = 0; i < _rows.Count; i++) _rows[i].Seen = false;

            // sin(10t) has a period of about 0.63s, so the flash toggles about every 0.31s.
            bool blink = Mathf.Sin(Time.time * 10f) > 0f;
            string stamp = Core.Loc.Stamp;
            bool dirty = false;
            int order = 0;

            // Effects with the same icon and name fold into one row with their counts summed.
            _sel.Clear();
            _txt.Clear();
            _sum.Clear();
            _cnt.Clear();
            for (int i = 0; i < _tmp.Count; i++)
            {
                StatusEffect se = _tmp[i];
                if (se.m_hidden)                continue;   // the engine's own Hidden flag
                if (se.NameHash() == Pov.TreeSe) continue;
                if (LanlaNia.Mods.MagicSupremacy.IsInspiration(se)) continue;
                bool season = Seasons.IsSeason(se);
                if ((season || Seasonality.IsSeason(se)) && Plugin.SeasonPlace.Value == Plugin.SeasonSpot.Card) continue;
                if (_states ? (!split || !IsState(se)) : (split && IsState(se))) continue;   // one mat, drawn once either side
                // Season effects can take their text from Seasons.Left instead of the effect.
                string raw = season ? (Seasons.Left ?? se.GetIconText()) : se.GetIconText();
                // Endless effects lose their text under Pov unless keep is set.
                if (Pov.On && Pov.Endless(se, out bool keep) && !keep) raw = "";
                int v = Num(raw);

                // Only numeric entries merge, and only into a numeric group with the same icon
                // reference and name: "5" and "3" become one group with sum 8 and count 2.
                int g = -1;
                if (v >= 0)
                    for (int k = 0; k < _sel.Count; k++)
                        if (_sum[k] >= 0 && ReferenceEquals(_sel[k].m_icon, se.m_icon) && _sel[k].m_name == se.m_name) { g = k; break; }

                if (g >= 0) { _sum[g] += v; _cnt[g]++; }
                else
                {
                    _sel.Add(se); _txt.Add(raw); _sum.Add(v); _cnt.Add(1);
                }
            }

            // Single-member groups keep their raw text and formatting.
            for (int i = 0; i < _sel.Count; i++) if (_cnt[i] > 1) _txt[i] = NumText(_sum[i]);

            bool any = false;
            // _anyTimer feeds CellH, so grid cells grow only when some timer is present.
            for (int i = 0; i < _txt.Count && !any; i++) any = !string.IsNullOrEmpty(_txt[i]);
            _anyTimer = any;

            // With a timer order set, timed and untimed effects are drawn in separate passes.
            Plugin.TimerOrder sort = Plugin.StatusTimers.Value;
            // (pass == 0) == (sort == Top): with Top, pass 0 keeps timed rows and pass 1 untimed
            // ones; any other nonzero order reverses this.
            for (int pass = 0; pass < (sort == 0 ? 1 : 2); pass++)
            for (int i = 0; i < _sel.Count; i++)
            {
                bool timed = !string.IsNullOrEmpty(_txt[i]) && !(Pov.On && Pov.Endless(_sel[i], out _));
                if (sort != 0 && timed != (pass == 0 == (sort == Plugin.TimerOrder.Top))) continue;
                StatusEffect se = _sel[i];
                Row r = Find(se);
                if (r == null) { r = Take(); r.Se = se; dirty = true; }
                r.Seen = true;
                // order is the display index; a change moves the row and triggers a re-measure.
                if (r.Order != order) { r.Order = order; dirty = true; }
                order++;

                // A language change or a new name reference re-localizes the name and measures it
                // again.
                if (r.Lang != stamp || !ReferenceEquals(r.RawName, se.m_name)) {
                    r.Lang = stamp; r.RawName = se.m_name;
                    r.Name.text = Localization.instance.Localize(se.m_name);
                    r.Cap.text = r.Name.text;
                    r.NameW = Ui.Measure(r.Name, r.Name.text).x;
                    dirty = true;
                }
                if (!ReferenceEquals(r.Icon.sprite, se.m_icon)) r.Icon.sprite = se.m_icon;
                Color want = se.m_flashIcon && blink ? Redish : Color.white;
                if (r.Icon.color != want) r.Icon.color = want;

                string t = _txt[i];
                // This continue skips only the timer work; the name and icon updates above have
                // already run.
                if (t == r.TimeText) continue;
                r.TimeText = t;
                string shown = _icons ? Short(t) : (t ?? "");
                // Text with rich-text tags is wrapped at 60% size.
                if (shown.IndexOf('<') >= 0) shown = "<size=60%>" + shown + "</size>";
                r.Time.text = shown;
                // Only width changes over half a pixel mark the layout dirty.
                float w = string.IsNullOrEmpty(t) ? 0 : Steady(r.Time, shown);
                if (Mathf.Abs(w - r.TimeW) > .5f) { r.TimeW = w; dirty = true; }
            }

            // Rows not claimed this frame begin fading out.
            for (int i = 0; i < _rows.Count; i++)
            {
                Row r = _rows[i];
                if (r.Seen || r.Leaving) continue;
                r.Leaving = true;
                dirty = true;
            }

            if (dirty || rebuilt || order != _n)
                Measure();
            _n = order;

            Animate(order);

            float targetH = TargetH(order);
            // On the right, x sits column pixels in from the right edge and y comes from top; on
            // the left, x is Left and y is Top plus LeftShift.
            var pos = new Vector2(right ? -Mathf.Round(column) : Left, -Mathf.Round((right ? top : Top + LeftShift) + offset));
            if (_box.anchoredPosition != pos) _box.anchoredPosition = pos;
            // On the left this is just below the box plus a 12px gap; on the right it stays Top.
            Bottom = right ? Top : Top + offset + ((order > 0) ? (targetH + 12) : 0) + LeftShift;
            Extent = (_box.gameObject.activeSelf && _h > 0) ? (_h + 10) * _boxGroup.alpha : 0;
        }

        /// <summary>
        /// List mode only: the widest non-leaving row, e.g. name 100 and timer 30 give 42 + 100 +
        /// 42 + 13 = 197, then capped at MaxW and rounded up.
        /// </summary>
        private void Measure()
        {
            float w = MinW;
            if (_icons) return;
            for (int i = 0; i < _rows.Count; i++)
            {
                Row r = _rows[i];
                if (r.Leaving) continue;
                float rw = NameX + r.NameW + (r.TimeW > 0 ? 12 + r.TimeW : 0) + 13;
                if (rw > w) w = rw;
            }
            _tw = Mathf.Ceil(Mathf.Min(w, MaxW));
        }

        private void Animate(int n)
        {
            float dt = Time.unscaledDeltaTime;
            // A frame-rate-independent ease factor: at 60 fps it is about 0.21 per frame.
            float h = 1 - Mathf.Exp(-dt * 14f);

            // With nothing shown the current height is kept, so the box does not shrink while it
            // fades.
            float targetH = n > 0 ? TargetH(n) : _h;
            _h = _h < 0 ? targetH : Mathf.Lerp(_h, targetH, h);
            if (Mathf.Abs(_h - targetH) < .5f) _h = targetH;

            // In grid mode the box sizes to the cells, otherwise to the widest label.
            float targetW = n > 0 ? TargetW(n) : (_w < 0 ? _tw : _w);
            _w = _w < 0 ? targetW : Mathf.Lerp(_w, targetW, h);
            if (Mathf.Abs(_w - targetW) < .5f) _w = targetW;

            // Rows keep fading out after n hits 0, so the box fades with them instead of popping off.
            bool live = _rows.Count > 0;
            // Alpha moves toward 1 or 0 over 0.2 seconds.
            float targetA = Mathf.MoveTowards(_boxGroup.alpha, n > 0 ? 1 : 0, dt / .2f);
            if (_boxGroup.alpha != targetA) _boxGroup.alpha = targetA;
            // The box stays active while rows remain, even fading ones, or while its alpha is
            // above 0.
            bool show = live || targetA > 0;
            if (_box.gameObject.activeSelf != show) _box.gameObject.SetActive(show);

            // Resetting the sizes makes the next show snap rather than grow from a stale size.
            if (!show) { _h = -1; _w = -1; return; }
            var size = new Vector2(_w, _h);
            if (_box.sizeDelta != size) _box.sizeDelta = size;

            // Runs backward because finished rows are removed during the loop.
            for (int i = _rows.Count - 1; i >= 0; i--)
            {
                Row r = _rows[i];
                float dx;
                if (r.Leaving)
                {
                    r.Out += dt / .25f;               // ~0.25s
                    if (r.Out >= 1)
                    {
                        // The finished row is deactivated and returned to the pool.
                        r.Root.gameObject.SetActive(false);
                        r.Se = null;
                        _rows.RemoveAt(i);
                        _free.Push(r);
                        continue;
                    }
                    // Scaling by In keeps a row that leaves mid-fade-in from jumping brighter.
                    r.Group.alpha = (1 - r.Out) * r.In;
                    dx = -14 * r.Out;
                }
                else
                {
                    int cols = Cols(n);
                    // Grid example: order 5 with 4 columns lands on row 1, column 1, at y = 6 +
                    // CellH and x = 6 + Cell.
                    float ty = _icons ? 6 + (r.Order / cols) * CellH : 6 + r.Order * LineH;
                    float tx = _icons ? 6 + (r.Order % cols) * Cell : 0;
                    r.Y = r.Y < 0 ? ty : Mathf.Lerp(r.Y, ty, h);
                    if (Mathf.Abs(r.Y - ty) < .5f) r.Y = ty;
                    r.X = r.X < 0 ? tx : Mathf.Lerp(r.X, tx, h);
                    if (Mathf.Abs(r.X - tx) < .5f) r.X = tx;

                    if (r.In < 1) r.In = Mathf.Min(1, r.In + dt / .22f);
                    // Quadratic ease-out: at In 0.5 the row is already at alpha 0.75.
                    float e = 1 - (1 - r.In) * (1 - r.In);    // ease-out
                    r.Group.alpha = e;
                    dx = -10f * (1 - e);

                    // Grid mode stacks lt to rt, so the hairlines are meaningless there.
                    if (r.Div.gameObject.activeSelf != (r.Order > 0 && !_icons)) r.Div.gameObject.SetActive(r.Order > 0 && !_icons);
                }

                // X applies only in grid mode; Max guards against the -1 snap marker.
                Vector2 ap = new Vector2(dx + (_icons ? Mathf.Max(0, r.X) : 0), -r.Y);
                if (r.Root.anchoredPosition != ap) r.Root.anchoredPosition = ap;
                // The label box, so the measured ellipsis has room to fit.
                float tw = _w - NameX - (r.TimeW > 0 ? r.TimeW + 12 : 0) - 11;
                if (_icons)
                {
                    var sz = new Vector2(Cell, CellH);
                    if (r.Root.sizeDelta != sz) r.Root.sizeDelta = sz;
                }
                else if (r.Root.sizeDelta.x != _w || r.Name.rectTransform.sizeDelta.x != tw)
                {
                    // Example: _w 197 with TimeW 30 leaves a 197 - 42 - 42 - 11 = 102 wide name
                    // label.
                    r.Root.sizeDelta = new Vector2(_w, LineH);
                    r.Div.sizeDelta = new Vector2(_w - Slot, 1);
                    r.Name.rectTransform.sizeDelta = new Vector2(tw, r.Name.rectTransform.sizeDelta.y);
                }
            }
        }

        /// <summary>
        /// Name hashes of the effects that count as states for the split view.
        /// </summary>
        private static readonly int[] StateHashes = {
            "Rested".GetStableHashCode(), "Resting".GetStableHashCode(), "Shelter".GetStableHashCode(),
            "CampFire".GetStableHashCode(), "Wet".GetStableHashCode(), "Cold".GetStableHashCode(),
            "Freezing".GetStableHashCode(), "Encumbered".GetStableHashCode() };
    }
}
