// Guide viewer - a modal browser for codex entries, grouped in three categories with a search box.
// Rows are plain wrapping text with click-to-expand extras, and an entry's items show their icons
// in slots whose hover tooltip comes from the icon's topic and text.
using System;
using System.Collections.Generic;
using LanlaNia.Components;
using LanlaNia.Core;
using LanlaNia.Inv;
using LanlaNia.Theme;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace LanlaNia.Mods
{
    public sealed class GuideView
    {
        /// <summary>
        /// Set by the constructor, so the most recently built view is the one that static callers
        /// and Visible see.
        /// </summary>
        public static GuideView Instance;
        public static bool Visible => Instance != null && Instance._shown;

        const float W = 680f, H = 720f;
        const int IconSize = 44;
        const float IconGap = 6f, EntryGap = 14f;
        /// <summary>
        /// Pending open request: -1 means none. Open fills these, and the next Tick applies them
        /// and resets the category to -1.
        /// </summary>
        static int _wantCat = -1; static string _wantSearch;

        /// <summary>
        /// Only records the request, so it can be called before any instance exists. For example,
        /// Open(5, null) queues category 2 with an empty search.
        /// </summary>
        public static void Open(int category, string search)
        {
            _wantCat = Mathf.Clamp(category, 0, 2);
            _wantSearch = search ?? "";
        }

        readonly Dialog _dlg;
        readonly Seg _seg;
        readonly SearchBox _search;
        readonly ScrollBox _list;
        readonly TextMeshProUGUI _empty;
        readonly float _innerW;

        int _cat;
        string _lang;
        bool _shown;
        /// <summary>
        /// Entries, their pools and the per-entry lists below share one index. _slots, _slotIcons
        /// and _slotTips are instead indexed by a running icon count across all entries.
        /// </summary>
        readonly List<VesEntry> _entries = new List<VesEntry>(64);
        readonly Stack<VesEntry> _entryPool = new Stack<VesEntry>(64);
        readonly Stack<VesIcon> _iconPool = new Stack<VesIcon>(256);
        readonly List<Slot> _slots = new List<Slot>(128);
        readonly List<VesIcon> _slotIcons = new List<VesIcon>(128);
        readonly List<Tip> _slotTips = new List<Tip>(128);
        readonly List<TextMeshProUGUI> _bodies = new List<TextMeshProUGUI>(64), _mores = new List<TextMeshProUGUI>(64),
                                       _toggles = new List<TextMeshProUGUI>(64);
        readonly List<Image> _lines = new List<Image>(64);
        /// <summary>
        /// Expanded state per entry. Render seeds it from each entry's Open flag, and Flip changes
        /// it without refetching.
        /// </summary>
        readonly List<bool> _open = new List<bool>(64);
        /// <summary>
        /// Debounce deadline in unscaled seconds. A value of -1 means no render is pending, which
        /// matters because Tick only renders when this is above zero.
        /// </summary>
        float _renderAt = -1f;

        public GuideView(Transform parent)
        {
            Instance = this;
            _dlg = new Dialog(parent, "vesguide", W, H, Close, false, true);
            _innerW = _dlg.InnerW;

            _seg = new Seg(_dlg.Panel, "cats",
                new[] { "feather", "star", "target" },
                Pick, null);
            // Pinned to the top-left corner, so Relocalize's (28, -ContentTop) offset is measured
            // from there.
            _seg.Root.anchorMin = _seg.Root.anchorMax = _seg.Root.pivot = new Vector2(0f, 1f);

            _search = new SearchBox(_dlg.Panel, "search", 240f, "search");
            _search.Root.anchorMin = _search.Root.anchorMax = _search.Root.pivot = new Vector2(1f, 1f);
            // Every keystroke pushes the deadline 0.15 s ahead, so typing quickly triggers a
            // single Render once input pauses.
            _search.Changed += _ => _renderAt = Time.unscaledTime + 0.15f;

            _list = new ScrollBox(_dlg.Panel, "list", _innerW, 400f, 90f);
            _empty = Ui.Label(_dlg.Panel, "empty", TextStyles.EmptyTitle, 0.5f, 0f, 0f, _innerW, TextAlignmentOptions.Top);
            _empty.gameObject.SetActive(false);
        }

        void Pick(int i)
        {
            // Clicking the category that is already selected does nothing, which keeps the scroll
            // position and expanded rows.
            if (i == _cat) return;
            _cat = i; _seg.SetOn(i); Render();
        }

        public void Hide() => Close();
        void Close() { _shown = false; _dlg.Show(false); _search.Blur(); Tooltip.Hide(); }

        /// <summary>
        /// Stores Loc.Stamp so Tick can detect a language change. It then lays out the header row
        /// and the list below it.
        /// </summary>
        void Relocalize()
        {
            _lang = Loc.Stamp;
            _dlg.SetTitle(Loc.VesGuide, Loc.CloseBtn);
            _seg.SetLabels(new[] { VesBridge.CategoryName(0), VesBridge.CategoryName(1), VesBridge.CategoryName(2) }, false);
            _search.SetPlaceholder(Loc.VesGuideSearch);
            _empty.text = Loc.VesGuideEmpty;

            float ct = _dlg.ContentTop;
            _seg.Root.anchoredPosition = new Vector2(28f, -ct);
            _search.Root.anchoredPosition = new Vector2(-28f, -ct);
            // The list starts 48 units under the content top. With ContentTop 60, top is 108 and
            // the list height is 720 - 108 - 96 = 516.
            float top = ct + 32f + 16f;
            _list.Place(28f, top, _innerW, H - top - 18f - 50f - 28f, 8f);
            _empty.rectTransform.anchoredPosition = new Vector2(0f, -(top + 40f));
        }

        /// <summary>
        /// Grows the slot pool lazily and keeps _slotIcons and _slotTips the same length as _slots.
        /// </summary>
        Slot SlotAt(int i)
        {
            while (_slots.Count <= i)
            {
                int idx = _slots.Count;
                var s = new Slot(_list.Content, "i" + idx, 0f, 0f, IconSize, 30, null);
                var hit = Ui.Img(Ui.Stretch(s.Root, "hit"), null, Palette.Clear);
                hit.raycastTarget = true;
                var h = s.Root.gameObject.AddComponent<UIInputHandler>();
                var root = s.Root;
                // idx is captured per slot, so the tooltip reads whatever icon _slotIcons holds at
                // hover time rather than the one present when the slot was built.
                h.m_onPointerEnter = _ => Tooltip.Show(root, () => IconTip(idx));
                h.m_onPointerExit = _ => Tooltip.Exit(root);
                _slots.Add(s); _slotIcons.Add(null); _slotTips.Add(new Tip());
            }
            return _slots[i];
        }

        /// <summary>
        /// Returns null for a slot that Layout has emptied, so hovering a hidden or unused slot
        /// produces no tooltip content.
        /// </summary>
        Tip IconTip(int i)
        {
            if (i >= _slotIcons.Count || _slotIcons[i] == null) return null;
            var v = _slotIcons[i];
            return Tips.FromText(_slotTips[i], v.Topic, v.Text);
        }

        /// <summary>
        /// A shared grow-on-demand helper for the body and "more" label pools. The name suffix is
        /// the pool index.
        /// </summary>
        TextMeshProUGUI Text(List<TextMeshProUGUI> pool, int i, TextStyle style, string name)
        {
            while (pool.Count <= i)
            {
                var t = Ui.Label(_list.Content, name + pool.Count, style, 0f, 0f, 0f, _innerW, TextAlignmentOptions.TopLeft);
                t.textWrappingMode = TextWrappingModes.Normal;
                t.richText = true;
                pool.Add(t);
            }
            return pool[i];
        }

        TextMeshProUGUI Toggle(int i)
        {
            while (_toggles.Count <= i)
            {
                int idx = _toggles.Count;
                var t = Ui.Label(_list.Content, "tg" + idx, TextStyles.Legend, 0f, 0f, 0f, 200f, TextAlignmentOptions.TopLeft);
                t.color = Palette.Brass; t.raycastTarget = true;
                // The captured idx makes each toggle flip the entry at the same position,
                // whichever entry currently occupies it.
                t.gameObject.AddComponent<UIInputHandler>().m_onLeftClick = _ => Flip(idx);
                _toggles.Add(t);
            }
            return _toggles[i];
        }

        Image Line(int i)
        {
            while (_lines.Count <= i)
            {
                var t = Ui.TL(_list.Content, "ln" + _lines.Count, 0f, 0f, _innerW, 1f);
                _lines.Add(Ui.Img(t, null, Palette.Rgba(217, 183, 109, 0.12f)));
            }
            return _lines[i];
        }

        /// <summary>
        /// Relays out without calling Render, so the entry list, the other expanded states and the
        /// scroll position are kept.
        /// </summary>
        void Flip(int i)
        {
            if (i >= _open.Count) return;
            VesBridge.Play(VesBridge.Sound.Click);
            _open[i] = !_open[i];
            Layout();
        }

        /// <summary>
        /// Clears any pending debounce, refills the entries for the current category and search
        /// text, and resets expanded states to each entry's default.
        /// </summary>
        void Render()
        {
            _renderAt = -1f;
            VesBridge.Entries(_cat, _search.Text, _entries, _entryPool, _iconPool);
            _open.Clear();
            for (int i = 0; i < _entries.Count; i++) _open.Add(_entries[i].Open);
            Layout();
            _list.ScrollTop();
        }

        // x, and the top of the text's ascent line (descent padding aside) - so a line of body
        // text and the state-indicator glyph beside it don't sit a point apart.
        static void Put(TextMeshProUGUI t, float x, float top)
        {
            var f = t.font;
            float size = t.fontSize;
            // Missing a font, it falls back to 0.8 ascent and -0.2 descent as fractions of the
            // font size.
            float ascent = f != null ? f.faceInfo.ascentLine / f.faceInfo.pointSize : 0.8f;
            float descent = f != null ? f.faceInfo.descentLine / f.faceInfo.pointSize : -0.2f;
            float lh = 1.3f;
            // The leading for a 1.3 line height. The final offset reduces to top + (1.3 - (ascent
            // - descent)) * 0.5 * size; with 0.8 and -0.2 at size 20 the text sits 3 units below
            // top.
            float lead = (lh - (ascent - descent)) * 0.5f * size + ascent * size;
            t.rectTransform.anchoredPosition = new Vector2(x, -(top + lead - ascent * size));
        }

        void Layout()
        {
            float y = 0f;
            int used = 0;
            // Icons per row, at least 1. For example, with an inner width of 624 this gives
            // floor(618 / 50) = 12.
            int per = Mathf.Max(1, Mathf.FloorToInt((_innerW - IconGap) / (IconSize + IconGap)));

            for (int i = 0; i < _entries.Count; i++)
            {
                var r = _entries[i];

                var line = Line(i);
                // The first entry gets no divider. Later dividers sit at the current y, followed
                // by an EntryGap.
                line.gameObject.SetActive(i > 0);
                if (i > 0)
                {
                    line.rectTransform.anchoredPosition = new Vector2(0f, -y);
                    y += EntryGap;
                }

                if (r.Icons.Count > 0)
                {
                    for (int c = 0; c < r.Icons.Count; c++)
                    {
                        var s = SlotAt(used);
                        var ic = r.Icons[c];
                        _slotIcons[used] = ic;
                        // Checks activeSelf first so SetActive is only called when the state
                        // changes.
                        if (!s.Root.gameObject.activeSelf) s.Root.gameObject.SetActive(true);
                        if (ic.Icon != null) s.SetIcon(ic.Icon, ic.Highlight);
                        else s.Clear();
                        s.Root.anchoredPosition = new Vector2((c % per) * (IconSize + IconGap), -(y + (c / per) * (IconSize + IconGap)));
                        used++;
                    }
                    // Advances y by whole icon rows plus 4. For example, 13 icons at 12 per row
                    // take 2 rows, so y grows by 2 * 50 + 4 = 104.
                    y += ((r.Icons.Count - 1) / per + 1) * (IconSize + IconGap) + 4f;
                }

                var b = Text(_bodies, i, TextStyles.Desc, "b");
                b.gameObject.SetActive(!string.IsNullOrEmpty(r.Body));
                if (b.gameObject.activeSelf)
                {
                    b.text = r.Body;
                    // The body is measured at full width, and the extra 4 in its size gives
                    // descenders room inside the rect.
                    float bh = Ui.Measure(b, r.Body, _innerW).y;
                    b.rectTransform.sizeDelta = new Vector2(_innerW, bh + 4f);
                    Put(b, 0f, y);
                    y += bh + 6f;
                }

                var extra = !string.IsNullOrEmpty(r.More);
                var tg = Toggle(i);
                tg.gameObject.SetActive(extra);
                var m = Text(_mores, i, TextStyles.Legend, "m");
                // Without More text the entry counts as collapsed whatever _open holds, so its
                // "more" label stays hidden.
                bool open = extra && _open[i];
                m.gameObject.SetActive(open);

                if (extra)
                {
                    tg.text = open ? Loc.VesLess : Loc.VesMore;
                    tg.rectTransform.sizeDelta = new Vector2(Ui.Measure(tg, tg.text).x + 8f, 20f);
                    Put(tg, 0f, y);
                    y += 22f;

                    if (open)
                    {
                        m.text = r.More;
                        float mh = Ui.Measure(m, r.More, _innerW).y;
                        m.rectTransform.sizeDelta = new Vector2(_innerW, mh + 4f);
                        Put(m, 0f, y);
                        y += mh + 6f;
                    }
                }

                y += EntryGap;
            }

            // Hides slots beyond those used this pass and nulls their icons, so IconTip returns
            // null for them.
            for (int i = used; i < _slots.Count; i++)
            {
                _slotIcons[i] = null;
                if (_slots[i].Root.gameObject.activeSelf) _slots[i].Root.gameObject.SetActive(false);
            }
            // Entries shrink between renders, so each per-entry pool hides its trailing elements.
            for (int i = _entries.Count; i < _bodies.Count; i++) _bodies[i].gameObject.SetActive(false);
            for (int i = _entries.Count; i < _mores.Count; i++) _mores[i].gameObject.SetActive(false);
            for (int i = _entries.Count; i < _toggles.Count; i++) _toggles[i].gameObject.SetActive(false);
            for (int i = _entries.Count; i < _lines.Count; i++) _lines[i].gameObject.SetActive(false);

            _empty.gameObject.SetActive(_entries.Count == 0);
            // Sets the scroll content height to the accumulated y, which is at least 0.
            _list.SetContentHeight(Mathf.Max(0f, y));
        }

        public void Tick(Component owner)
        {
            // Applies a queued Open: it relocalizes first so labels are current, then selects the
            // category, sets the search text and shows the dialog.
            if (_wantCat >= 0)
            {
                int c = _wantCat; string s = _wantSearch;
                _wantCat = -1;
                if (_lang != Loc.Stamp) Relocalize();
                _cat = c; _seg.SetOn(c); _search.SetText(s);
                _shown = true; _dlg.Show(true); Render();
            }

            // The dialog ticks every frame, even while hidden. Everything below it runs only while
            // the view is shown.
            _dlg.Tick();
            if (!_shown) return;
            // Closes the guide once there is no local player.
            if (!Player.m_localPlayer) { Close(); return; }
            // A language change while open relabels the view and re-renders, since entry text
            // comes from VesBridge.
            if (_lang != Loc.Stamp) { Relocalize(); Render(); }

            // A left click or Escape this frame is passed to the search box.
            _search.Tick(ZInput.GetMouseButtonDown(0) || ZInput.GetKeyDown(KeyCode.Escape));

            // Runs the debounced render once its deadline has passed.
            if (_renderAt > 0f && Time.unscaledTime >= _renderAt) Render();
            _list.Tick(owner);
        }
    }
}
