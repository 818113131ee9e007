/*
 * Builds and runs the unlock history page inside the inventory screen: a dialog with filter chips,
 * a search box, column headers and a virtualised scrolling list. Tick drives everything each
 * frame: it reacts to language changes and new unlock versions by setting a dirty flag, calls
 * Rebuild to turn the matching unlock entries into a flat list of laid-out lines (day headers,
 * single rows, group rows and their children), and then calls Virtualize to bind only the visible
 * lines to pooled row and day widgets. Clicks on rows change the open groups or the expanded entry
 * and mark the view dirty, so the next Tick lays it out again. Item, piece and station names are
 * resolved through a per-key cache that is cleared when the language changes.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using LanlaNia.Components;
using LanlaNia.Core;
using LanlaNia.Hud;
using LanlaNia.Patches;
using LanlaNia.Theme;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace LanlaNia.Inv {
    // Everything you have unlocked, newest first. Runs of the same kind close together in time
    // fold into one group row, and only the lines in view get a pooled row, so a long history
    // stays cheap to scroll.
    public sealed class UnlocksView {
        /// <summary>
        /// Small dark tile behind each icon in a group row's preview strip; the caret box reuses
        /// it.
        /// </summary>
        private static readonly BoxStyle MiniBox = new BoxStyle(6f,
            new Color(0f, 0f, 0f, 0.3f), Palette.Rgba(214, 178, 110, 0.16f), 1f);
        /// <summary>
        /// Circle drawn as the gold dot beside an icon marking an entry as new since the page was
        /// last viewed.
        /// </summary>
        private static readonly BoxStyle DotBox = new BoxStyle(
            4f, Palette.Gold, Palette.Hex(0x17120F, 1f), 2f);
        /// <summary>
        /// Background of a child row, a little lighter than MiniBox so children read as nested
        /// inside their group.
        /// </summary>
        private static readonly BoxStyle ChildBox = new BoxStyle(6f,
            new Color(0f, 0f, 0f, 0.22f), Palette.Rgba(214, 178, 110, 0.1f), 1f);

        private const float W = 1000f;
        private const float H = 760f;
        /// <summary>
        /// Line heights: a plain row is 64, an expanded row 112 to fit the requirement slots, a
        /// child row 40 and indented by 62.
        /// </summary>
        private const float RowH = 64f, OpenH = 112f, ChildH = 40f, ChildX = 62f;
        private const float DayH = 26f, Gap = 6f;
        /// <summary>
        /// Left edges of the source and station columns inside a row, and the right inset of the
        /// time texts.
        /// </summary>
        private const float ColFrom = 380f, ColSt = 590f, TimeR = 50f;
        /// <summary>
        /// MiniN icons preview a group, StN distinct station icons sit beside it, ReqN requirement
        /// slots fit an expanded row, and a run needs at least GroupMin entries to fold.
        /// </summary>
        private const int MiniN = 5, StN = 3, ReqN = 6, GroupMin = 3;
        /// <summary>
        /// In DateTime ticks of 100 ns, so 6,000,000,000 ticks is 600 seconds: neighbouring entries
        /// at most ten minutes apart can share a group.
        /// </summary>
        private const long GroupTicks = 6000000000L;
        private const float SearchW = 260f;
        private const float ListTop = 70f;

        /// <summary>
        /// Line types stored in Line.Type: day header, single row, group row, and a child row under
        /// an open group.
        /// </summary>
        private const byte LDay = 0, LRow = 1, LGroup = 2, LChild = 3;
        /// <summary>
        /// Entry kinds as read from Unlocks.Entry.Kind; any kind other than recipe or piece is
        /// handled as a material.
        /// </summary>
        private const byte KRecipe = 0, KPiece = 1, KMaterial = 2;

        private readonly InventoryGui _gui;
        private readonly Dialog _dlg;
        private readonly ChipBar _filters;
        private readonly SearchBox _search;
        private readonly ScrollBox _list;
        private readonly TextMeshProUGUI _empty, _emptySub, _legend;
        private readonly TextMeshProUGUI[] _cols = new TextMeshProUGUI[4];
        private readonly GoldButton _clear;
        private readonly Sprite _rowSprite, _rowOn, _rowHover, _slotSprite;
        private readonly Sprite _miniSprite, _stSprite, _childSprite;
        private readonly float _innerW;
        private readonly TextStyle _gs, _rs;

        /// <summary>
        /// Pools of row and day widgets, grown on demand by RowAt and DayAt and reused by index, so
        /// their size follows the most lines ever visible at once.
        /// </summary>
        private readonly List<RowUi> _rows = new List<RowUi>(24);
        private readonly List<DayUi> _days = new List<DayUi>(8);
        /// <summary>
        /// Laid-out lines in top-to-bottom order with ascending Y; Virtualize binary-searches it by
        /// Y.
        /// </summary>
        private readonly List<Line> _lines = new List<Line>(256);
        /// <summary>
        /// Entries passing the filter and search, newest first; every Line.From indexes into this
        /// list.
        /// </summary>
        private readonly List<Unlocks.Entry> _match = new List<Unlocks.Entry>(512);
        /// <summary>
        /// Open groups, keyed by the newest entry of their run, so a group stays open only while
        /// that same entry heads it.
        /// </summary>
        private readonly HashSet<Unlocks.Entry> _openGroups = new HashSet<Unlocks.Entry>();
        /// <summary>
        /// Name, icon and description cache per prefab key, emptied on a language change so names
        /// are localised again.
        /// </summary>
        private readonly Dictionary<string, Info> _info = new Dictionary<string, Info>(256);
        /// <summary>
        /// Index 0 counts every entry, 1 to 3 count recipes, pieces and materials, matching the
        /// chip indices and Bucket.
        /// </summary>
        private readonly int[] _counts = new int[4];
        private readonly string[] _labels = new string[4];
        /// <summary>
        /// The one single row shown at OpenH height; compared by reference, not by value.
        /// </summary>
        private Unlocks.Entry _expanded;
        private string _query = "";
        /// <summary>
        /// _ver is the last Unlocks.Version seen, starting at -1 so the first Tick rebuilds;
        /// _filter is the active chip, 0 meaning all.
        /// </summary>
        private int _ver = -1, _filter;
        /// <summary>
        /// _dirty asks Tick for a Rebuild; _bind makes the next Virtualize rebind rows even when
        /// the scroll offset has not moved.
        /// </summary>
        private bool _open, _dirty, _bind;
        /// <summary>
        /// Scroll offset at the last Virtualize; -1 never matches a real offset, so the first call
        /// always binds.
        /// </summary>
        private float _offset = -1f;
        /// <summary>
        /// Time the Clear button was first pressed, or -1 when not armed; a second press within
        /// three seconds clears the history.
        /// </summary>
        private float _clearArm = -1f;
        /// <summary>
        /// Language stamp the labels were last set for; null at start, so the first Tick sets every
        /// label.
        /// </summary>
        private string _lang;
        /// <summary>
        /// Entry index from which entries count as new, taken from Unlocks.Seen just before Open
        /// marks everything as seen.
        /// </summary>
        private int _freshFrom;

        /// <summary>
        /// True while this page's search box has keyboard focus; Tick also sets CraftView.Typing
        /// then.
        /// </summary>
        public static bool Typing;

        public bool Shown => _open;
        public int LineCount => _lines.Count;
        public int MatchCount => _match.Count;
        public double RebuildMs { get; private set; }
        public float ContentH => _list.Content.sizeDelta.y;
        /// <summary>
        /// Counts pooled rows currently active, which after Virtualize equals the non-day lines in
        /// view.
        /// </summary>
        public int LiveRows {
            get {
                int n = 0;
                for (int i = 0; i < _rows.Count; i++)
                    if (_rows[i].Root.gameObject.activeSelf) n++;
                return n;
            }
        }
        /// <summary>
        /// Counts laid-out lines of one line type whose first entry has the given kind.
        /// </summary>
        public int CountLines(byte type, byte kind) {
            int n = 0;
            for (int i = 0; i < _lines.Count; i++)
                if (_lines[i].Type == type && _match[_lines[i].From].Kind == kind) n++;
            return n;
        }
        public void SetFilter(int i) => OnFilter(i);
        public void SetSearch(string q) => _search.SetText(q);
        public void ScrollTo(float y) => _list.Content.anchoredPosition = new Vector2(0, y);

        /// <summary>
        /// Opens the first group line of the given kind and marks the view dirty so the next Tick
        /// lays the children out; false when no such group is laid out.
        /// </summary>
        public bool OpenGroup(byte kind) {
            for (int i = 0; i < _lines.Count; i++) {
                if (_lines[i].Type != LGroup || _match[_lines[i].From].Kind != kind) continue;
                _openGroups.Add(_match[_lines[i].From]);
                _dirty = true;
                return true;
            }
            return false;
        }
        /// <summary>
        /// Expands the first single row of the given kind, replacing any other expanded row; false
        /// when none is laid out.
        /// </summary>
        public bool Expand(byte kind) {
            for (int i = 0; i < _lines.Count; i++) {
                if (_lines[i].Type != LRow || _match[_lines[i].From].Kind != kind) continue;
                _expanded = _match[_lines[i].From];
                _dirty = true;
                return true;
            }
            return false;
        }
        /// <summary>
        /// Counts requirement slots shown across all active rows, which is non-zero only for
        /// expanded rows.
        /// </summary>
        public int LiveReqs {
            get {
                int n = 0;
                for (int i = 0; i < _rows.Count; i++) {
                    if (!_rows[i].Root.gameObject.activeSelf) continue;
                    for (int r = 0; r < ReqN; r++)
                        if (_rows[i].Reqs[r].Root.gameObject.activeSelf) n++;
                }
                return n;
            }
        }

        /// <summary>
        /// Builds every fixed widget once; texts stay empty until the first Tick sees a new
        /// language stamp and fills them in.
        /// </summary>
        public UnlocksView(InventoryGui gui, Transform parent) {
            _gui = gui;
            _dlg = new Dialog(parent, "unlocks", W, H, Close, true, true);
            _innerW = _dlg.InnerW;
            _gs = TextStyle.Body(13, Palette.Linen);
            _rs = TextStyle.Body(10, Palette.Rgba(140, 128, 112, 0.75f));
            _rowSprite = Skin.Sliced(64, Styles.SkillRow, -1);
            _rowOn = Skin.Sliced(64, Styles.RowOn, -1);
            _rowHover = Skin.Sliced(64, Styles.RowHover, -1);
            _slotSprite = Skin.Sliced(48, Styles.SlotHas, -1);
            _miniSprite = Skin.Sliced(28, MiniBox, -1);
            _stSprite = Skin.Sliced(28, Styles.Chip, -1);
            _childSprite = Skin.Sliced(40, ChildBox, -1);

            // Four empty chip labels; Rebuild fills them with names and counts.
            _filters = new ChipBar(_dlg.Panel, "filters", new string[4], OnFilter);
            _filters.Root.anchoredPosition = new Vector2(28f, -_dlg.ContentTop);
            _search = new SearchBox(_dlg.Panel, "search", SearchW, "search");
            _search.Root.anchoredPosition = new Vector2(W - 28f - SearchW, -(_dlg.ContentTop - 2f));
            _search.Changed += OnSearch;

            var lab = TextStyle.SemiBold(11, Palette.Label, 8f);
            // Left offsets of the first three column headers, matching the name, source and
            // station columns of a row; the time header is right-anchored instead.
            float[] x = { ListTop, ColFrom, ColSt };
            for (int c = 0; c < 3; c++) {
                _cols[c] = Ui.Label(_dlg.Panel, "col" + c, lab, 0f, 28f + x[c],
                    _dlg.ContentTop + 46f + lab.Baseline(1.3f), 200, TextAlignmentOptions.TopLeft);
                _cols[c].fontStyle = FontStyles.UpperCase;
            }
            _cols[3] = Ui.Label(_dlg.Panel, "col3", lab, 1f, -78f, _dlg.ContentTop + 46f + lab.Baseline(1.3f),
                200, TextAlignmentOptions.TopRight);
            _cols[3].fontStyle = FontStyles.UpperCase;

            // The list starts ListTop below the content top and takes the remaining height.
            _list = new ScrollBox(_dlg.Panel, "list", _innerW, 100, ListTop);
            _list.Place(28f, _dlg.ContentTop + ListTop, _innerW, _dlg.ContentH - ListTop, 8f);

            var es = TextStyles.EmptyTitle;
            var sub = TextStyles.Legend;
            // Vertical centre of the empty-state texts, 40% down the list area.
            float cy = _dlg.ContentTop + ListTop + (_dlg.ContentH - ListTop) * 0.4f;
            _empty = Ui.Label(_dlg.Panel, "empty", es, 0.5f, 0, cy + es.Baseline(1.3f), 600, TextAlignmentOptions.Top);
            _emptySub = Ui.Label(_dlg.Panel, "emptysub", sub, 0.5f, 0, cy + es.Size * 1.3f + 6 + sub.Baseline(1.3f), 640, TextAlignmentOptions.Top);
            _emptySub.textWrappingMode = TextWrappingModes.Normal;
            _emptySub.rectTransform.sizeDelta = new Vector2(640, sub.Size * 1.3f * 2 + 4);

            // Footer: the legend on the left, Clear beside Close on the right.
            const float footY = 682f;
            _legend = Ui.Label(_dlg.Panel, "legend", sub, 0, 28f, footY + (50f - sub.Size * 1.3f) * 0.5f + sub.Baseline(1.3f),
                520, TextAlignmentOptions.TopLeft);
            _legend.overflowMode = TextOverflowModes.Ellipsis;

            // Width and position are set by PlaceFooter, which runs on every label change.
            _clear = new GoldButton(_dlg.Panel, "clear", 160f, OnClear, 50, true, TextStyles.BtnDarkText);
        }

        /// <summary>
        /// Lays the footer out from the right: Close ends at x 972, Clear sits 10 to its left sized
        /// to its current label plus 64, and the legend fills what remains from x 28 with a 16 gap.
        /// </summary>
        private void PlaceFooter() {
            const float y = -682f;
            float pw = _dlg.Close.Root.sizeDelta.x;
            float cx = 972f - pw;
            _dlg.Close.Root.anchoredPosition = new Vector2(cx, y);
            // Measures whichever label Clear shows now, so the armed text gets a wider button.
            _clear.SetWidth(Ui.Measure(TmpOf(_clear), _clearArm >= 0 ? Loc.UnlockClearSure : Loc.UnlockClear).x + 64f);
            _clear.Root.anchoredPosition = new Vector2(cx - 10f - _clear.Root.sizeDelta.x, y);
            _legend.rectTransform.sizeDelta = new Vector2(cx - 10f - _clear.Root.sizeDelta.x - 16f - 28f, _legend.rectTransform.sizeDelta.y);
        }
        private static TextMeshProUGUI TmpOf(GoldButton b) => b.Root.GetComponentInChildren<TextMeshProUGUI>();

        /// <summary>
        /// Does nothing while the plugin is inactive; otherwise resets expansion and clear arming
        /// and asks for a fresh layout.
        /// </summary>
        public void Open() {
            if (!Plugin.Active) return;
            Unlocks.Ensure();
            // Captured before MarkSeen so entries that arrived since the last visit stay marked as
            // new for this whole visit.
            _freshFrom = Unlocks.Seen;
            Unlocks.MarkSeen();
            _open = true;
            _dirty = true;
            _expanded = null;
            _clearArm = -1f;
            _dlg.Show(true);
            _list.ScrollTop();
        }

        /// <summary>
        /// Safe to call twice; also drops focus and the query so the next Open starts with an empty
        /// search.
        /// </summary>
        public void Close() {
            if (!_open) return;
            _open = false;
            Typing = false;
            _dlg.Show(false);
            _search.Blur();
            _search.Clear();
            Unlocks.MarkSeen();    // leaving the page counts
        }

        /// <summary>
        /// Reselecting the current chip is ignored; a new chip collapses the expanded row and
        /// scrolls back up.
        /// </summary>
        private void OnFilter(int i) {
            if (_filter == i) return;
            _filter = i;
            _dirty = true;
            _expanded = null;
            _filters.SetOn(i);
            _list.ScrollTop();
        }

        /// <summary>
        /// The query is trimmed and lower-cased so it compares directly against Info.Lower; a
        /// change that trims to the same text is ignored.
        /// </summary>
        private void OnSearch(string text) {
            string q = text.Trim().ToLowerInvariant();
            if (q == _query) return;
            _query = q;
            _dirty = true;
            _list.ScrollTop();
        }

        /// <summary>
        /// First press only arms and relabels the button; the second press wipes the history, open
        /// groups, expansion and fresh marker.
        /// </summary>
        private void OnClear() {
            if (_clearArm < 0) { _clearArm = Time.unscaledTime; _clear.SetLabel(Loc.UnlockClearSure); PlaceFooter(); return; }
            _clearArm = -1f;
            Unlocks.Clear();
            _openGroups.Clear();
            _expanded = null;
            _freshFrom = 0;
            _dirty = true;
            _clear.SetLabel(Loc.UnlockClear);
            PlaceFooter();
        }

        // "Show in crafting" closes this page and has the craft view find the thing.
        private void ShowInCraft(RowUi r) {
            // Row.Line may be -1 on a pooled row that is bound to nothing, so it is bounds-checked
            // first.
            if (!Plugin.Active || r.Line < 0 || r.Line >= _lines.Count) return;
            Info info = Get(_match[_lines[r.Line].From].Key);
            if (info == null) return;
            Click.Play();
            // Closes this page before handing the name to the craft view, which then searches for
            // it.
            Close();
            CraftView craft = InventoryGuiPatches.Craft;
            if (craft != null) craft.Find(info.Name);
        }

        // Resolved once per key until the language changes: an item, else a piece, else a
        // crafting station. Lower is the folded name the search reads.
        private Info Get(string key) {
            // A null key yields null, which callers take as nothing to show; any other key always
            // yields an Info, falling back to the key itself as its name.
            if (key == null) return null;
            if (_info.TryGetValue(key, out Info v)) return v;
            // Name starts as the raw key so an unknown prefab still displays and searches by its
            // key.
            v = new Info { Name = key };
            ObjectDB odb = ObjectDB.instance;
            GameObject pf = odb ? odb.GetItemPrefab(key) : null;
            ItemDrop it = pf ? pf.GetComponent<ItemDrop>() : null;
            if (it) {
                ItemDrop.ItemData d = it.m_itemData;
                v.Item = true;
                v.Type = d.m_shared.m_itemType;
                v.Icon = d.GetIcon();
                v.Name = Localization.instance.Localize(d.m_shared.m_name);
                v.Desc = Localization.instance.Localize(d.m_shared.m_description);
            } else {
                ZNetScene s = ZNetScene.instance;
                GameObject pc = s ? s.GetPrefab(key) : null;
                Piece pi = pc ? pc.GetComponent<Piece>() : null;
                if (pi) {
                    v.Icon = pi.m_icon;
                    v.Name = Localization.instance.Localize(pi.m_name);
                    v.Desc = Localization.instance.Localize(pi.m_description);
                } else if (pc) {
                    CraftingStation cs = pc.GetComponent<CraftingStation>();
                    if (cs) {
                        v.Icon = cs.m_icon;
                        v.Name = Localization.instance.Localize(cs.m_name);
                    }
                }
            }
            // Computed once here so Match never lower-cases per frame.
            v.Lower = v.Name.ToLowerInvariant();
            _info[key] = v;
            return v;
        }

        /// <summary>
        /// Maps a kind to its chip index: recipe 1, piece 2, anything else 3.
        /// </summary>
        private static int Bucket(Unlocks.Entry e) {
            return e.Kind == KRecipe ? 1 : e.Kind == KPiece ? 2 : 3;
        }

        /// <summary>
        /// Passes when the chip allows the bucket and the query is empty or appears in the
        /// localised name of the entry, its cause, its station or its tool, in that order.
        /// </summary>
        private bool Match(Unlocks.Entry e) {
            int b = Bucket(e);
            if (_filter != 0 && b != _filter) return false;
            if (_query.Length == 0) return true;
            Info v;
            if ((v = Get(e.Key)) != null && v.Lower.Contains(_query)) return true;
            if ((v = Get(e.Cause)) != null && v.Lower.Contains(_query)) return true;
            if ((v = Get(e.Station)) != null && v.Lower.Contains(_query)) return true;
            if ((v = Get(e.Tool)) != null && v.Lower.Contains(_query)) return true;
            return false;
        }

        /// <summary>
        /// Recomputes counts, chip labels, the matching entries and the full line layout, then sets
        /// _bind so Virtualize rebinds; the elapsed time goes to RebuildMs.
        /// </summary>
        private void Rebuild() {
            long t0 = Stopwatch.GetTimestamp();
            List<Unlocks.Entry> all = Unlocks.All;
            for (int i = 0; i < _counts.Length; i++) _counts[i] = 0;
            _match.Clear();
            // Unlocks.All is walked backwards so _match comes out newest first.
            for (int i = all.Count - 1; i >= 0; i--) {
                Unlocks.Entry e = all[i];
                int b = Bucket(e);
                // Counts ignore the filter and the query, so every chip always shows its full
                // total.
                _counts[b]++;
                _counts[0]++;
                if (Match(e)) _match.Add(e);
            }

            // Counts on the tabs, so nothing has to be opened to find out a tab is empty.
            _labels[0] = $"{Loc.UnlockAll}  {_counts[0]}";
            _labels[1] = $"{Loc.UnlockRecipes}  {_counts[1]}";
            _labels[2] = $"{Loc.UnlockPieces}  {_counts[2]}";
            _labels[3] = $"{Loc.UnlockMaterials}  {_counts[3]}";
            _filters.SetLabels(_labels);
            _filters.SetOn(_filter);

            // The dialog's right-hand text shows the overall total.
            _dlg.Right.gameObject.SetActive(true);
            _dlg.Right.text = string.Format(Loc.UnlockCount, _counts[0]);

            // The lines: a day header whenever the day changes, then runs of one kind close
            // together in time fold into a group. A search shows every match on its own line.
            _lines.Clear();
            float y = 0;
            int curDay = int.MinValue;
            bool searching = _query.Length > 0;
            int mi = 0;
            // Each pass lays out one single row or one whole group; curDay starts at int.MinValue
            // so the first entry always gets a day header.
            while (mi < _match.Count) {
                Unlocks.Entry head = _match[mi];
                if (head.Day != curDay) {
                    curDay = head.Day;
                    _lines.Add(new Line { Type = LDay, From = mi, Y = y, H = DayH });
                    y += DayH;
                }
                int end = mi;
                // A run grows while the next entry has the same kind and day and is at most
                // GroupTicks older than the previous one, so with gaps of 5 and 7 minutes three
                // entries join one run spanning 12 minutes.
                if (!searching)
                    while (end + 1 < _match.Count && _match[end + 1].Kind == head.Kind && _match[end + 1].Day == head.Day
                        && _match[end].Real - _match[end + 1].Real <= GroupTicks) end++;
                int n = end - mi + 1;
                // Runs of one or two entries, and every entry while searching, fall through to
                // single rows.
                if (n >= GroupMin) {
                    bool open = _openGroups.Contains(head);
                    _lines.Add(new Line { Type = LGroup, From = mi, Count = n, Y = y, H = RowH });
                    // A closed group takes 64 plus a 6 gap; open, the gap is 4 and each child adds
                    // 44, plus 2 after the last, so an open group of three is 68 + 132 + 2 = 202.
                    y += RowH + (open ? 4 : 6);
                    if (open) {
                        for (int j = 0; j < n; j++) { _lines.Add(new Line { Type = LChild, From = mi + j, Count = 1, Y = y, H = ChildH }); y += ChildH + 4; }
                        y += 2;
                    }
                    mi = end + 1;
                } else {
                    float h = (object)head == (object)_expanded ? OpenH : RowH;
                    _lines.Add(new Line { Type = LRow, From = mi, Count = 1, Y = y, H = h });
                    y += h + Gap;
                    mi++;
                }
            }
            // The total y becomes the scroll content height, so the scrollbar covers exactly the
            // laid-out lines.
            _list.SetContentHeight(y);

            bool none = _match.Count == 0;
            _empty.gameObject.SetActive(none);
            _emptySub.gameObject.SetActive(none);
            if (none) {
                bool noneAtAll = all.Count == 0;
                _empty.text = noneAtAll ? Loc.UnlockEmpty : Loc.UnlockNoMatch;
                _emptySub.text = noneAtAll ? Loc.UnlockEmptyHint : "";
            }

            // Forces the next Virtualize to rebind even if the scroll offset is unchanged.
            _bind = true;
            RebuildMs = (Stopwatch.GetTimestamp() - t0) * 1000.0 / Stopwatch.Frequency;
        }

        /// <summary>
        /// Returns pooled day header i, creating it under the list content the first time and
        /// reactivating it if Virtualize hid it.
        /// </summary>
        private DayUi DayAt(int i) {
            if (i < _days.Count) {
                DayUi d = _days[i];
                if (!d.Root.gameObject.activeSelf) d.Root.gameObject.SetActive(true);
                return d;
            }
            var v = new DayUi();
            var s = TextStyle.SemiBold(11, Palette.Label, 8f);
            v.Root = Ui.TL(_list.Content, "day" + i, 0, 0, _innerW, DayH);
            v.Text = Ui.Label(v.Root, "t", s, 0, 0, s.Baseline(1.3f), 200, TextAlignmentOptions.TopLeft);
            v.Text.fontStyle = FontStyles.UpperCase;
            v.Rule = Ui.TL(v.Root, "rule", 0, s.Size * .65f, 10, 1);
            Ui.Img(v.Rule, null, Palette.BrassLine14);
            _days.Add(v);
            return v;
        }

        /// <summary>
        /// Returns pooled row i, building all its child widgets the first time; each row carries
        /// every part any line type needs, and Bind shows or hides them.
        /// </summary>
        private RowUi RowAt(int i) {
            if (i < _rows.Count) {
                RowUi r = _rows[i];
                if (!r.Root.gameObject.activeSelf) r.Root.gameObject.SetActive(true);
                return r;
            }
            var v = new RowUi();
            v.Root = Ui.TL(_list.Content, "row" + i, 0, 0, _innerW, RowH);
            v.Bg = Ui.Skinned(v.Root, _rowSprite, Styles.SkillRow.Pad, true);

            // A transparent image makes the whole row hit-testable, not only its visible parts.
            Ui.Img(v.Root, null, Palette.Clear).raycastTarget = true;
            UIInputHandler h = v.Root.gameObject.AddComponent<UIInputHandler>();
            // Handlers capture the row object, not a line, so they act on whatever line the row is
            // bound to at the time via row.Line.
            h.m_onPointerEnter += x => { v.Hover = true; PaintBg(v); };
            h.m_onPointerExit += x => { v.Hover = false; PaintBg(v); };
            h.m_onLeftClick += x => OnRow(v);
            Tooltip.Bind(h, v.Root, () => RowTip(v), false);

            v.Back = Ui.TL(v.Root, "back", 14, 8, 42, 42);
            Ui.Skinned(v.Back, _slotSprite, Styles.SlotHas.Pad, true);
            v.BackIcon = Ui.Icon(v.Back, "i", null, Color.white, 0.5f, 0.5f, 0f, 0f, 24f);
            v.BackIcon.preserveAspect = true;
            v.Slot = Ui.TL(v.Root, "slot", 8, 8, 48, 48);
            Ui.Skinned(v.Slot, _slotSprite, Styles.SlotHas.Pad, true);
            v.Icon = Ui.Icon(v.Slot, "i", null, Color.white, 0.5f, 0.5f, 0f, 0f, 30f);
            v.Icon.preserveAspect = true;
            v.Dot = Ui.TL(v.Root, "dot", 48, 6, 8, 8);
            Ui.Img(v.Dot, Skin.Circle(8, DotBox, -1), Color.white);
            v.Badge = Ui.TL(v.Root, "badge", 40, 40, DayH, 18);
            Ui.Skinned(v.Badge, Skin.Sliced(18, Styles.BadgeAmber, -1), Styles.BadgeAmber.Pad, true);
            var bs = TextStyle.Bold(11, Palette.Hex(0x241B12, 1f));
            v.BadgeText = Ui.Label(v.Badge, "t", bs, 0.5f, 0, (18 - bs.Size * 1.3f) * 0.5f + bs.Baseline(1.3f), DayH, TextAlignmentOptions.Top);

            var nm = TextStyles.RowName;
            v.Name = Ui.Label(v.Root, "n", nm, 0, ListTop, 9 + nm.Baseline(1.3f), 294, TextAlignmentOptions.TopLeft);
            v.Name.overflowMode = TextOverflowModes.Ellipsis;
            var fs = TextStyle.SemiBold(11, Palette.Gold, 8f);
            v.Fresh = Ui.Label(v.Root, "fresh", fs, 0, 0, 9 + (nm.Size * 1.3f - fs.Size * 1.3f) * 0.5f + fs.Baseline(1.3f), 80, TextAlignmentOptions.TopLeft);
            v.Fresh.fontStyle = FontStyles.UpperCase;
            var cs = TextStyle.Medium(11, Palette.Ash);
            var ts = TextStyles.ChipText;
            v.Kind = new Tag(v.Root, "kind", 20, false, false, Styles.ChipOff, null, cs);
            v.Kind.At(ListTop, 34);
            v.From = new Tag(v.Root, "from", 28, true, false, Styles.Chip, Styles.ChipOff, ts);
            v.Station = new Tag(v.Root, "st", 28, true, false, Styles.Chip, Styles.ChipOff, ts);

            // Five preview tiles 32 apart from the source column; the More label after them counts
            // what does not fit.
            for (int m = 0; m < MiniN; m++) {
                v.Minis[m] = Ui.TL(v.Root, "mini" + m, ColFrom + m * 32, 18, 28, 28);
                Ui.Skinned(v.Minis[m], _miniSprite, MiniBox.Pad, true);
                v.MiniIcons[m] = Ui.Icon(v.Minis[m], "i", null, Color.white, 0.5f, 0.5f, 0f, 0f, 20f);
                v.MiniIcons[m].preserveAspect = true;
            }
            var ms = TextStyle.Medium(13, Palette.Ash);
            v.More = Ui.Label(v.Root, "more", ms, 0, ColFrom + MiniN * 32 + 2, (RowH - ms.Size * 1.3f) * 0.5f + ms.Baseline(1.3f),
                    60, TextAlignmentOptions.TopLeft);
            // Station icon tiles for group rows start at the station column.
            for (int s = 0; s < StN; s++) {
                v.Sts[s] = Ui.TL(v.Root, "sti" + s, ColSt + s * 32, 18, 28, 28);
                Ui.Skinned(v.Sts[s], _stSprite, Styles.Chip.Pad, true);
                v.StIcons[s] = Ui.Icon(v.Sts[s], "i", null, Palette.Brass, 0.5f, 0.5f, 0f, 0f, 16f);
                v.StIcons[s].preserveAspect = true;
            }

            // Game time above real time, both right-anchored; SetTime places their baselines per
            // row height.
            v.Game = Ui.Label(v.Root, "game", _gs, 1, -TimeR, 0, 220, TextAlignmentOptions.TopRight);
            v.Real = Ui.Label(v.Root, "real", _rs, 1, -TimeR, 0, 220, TextAlignmentOptions.TopRight);
            v.Caret = Ui.TR(v.Root, "caret", 16, 20, 24, 24);
            Ui.Skinned(v.Caret, Skin.Sliced(24, MiniBox, -1), MiniBox.Pad, true);
            v.CaretIcon = Ui.Icon(v.Caret, "i", Icons.Get("chevr"), Palette.Brass, 0.5f, 0.5f, 0, 0, 14f);
            v.CaretIcon.preserveAspect = true;

            // An expanded line's requirements, each part as a resource slot.
            var ns = TextStyle.SemiBold(11, Palette.Label, 8f);
            v.Need = Ui.Label(v.Root, "need", ns, 0, ListTop, 68 + (30 - ns.Size * 1.3f) * 0.5f + ns.Baseline(1.3f), 100,
                    TextAlignmentOptions.TopLeft);
            v.Need.fontStyle = FontStyles.UpperCase;
            for (int n = 0; n < ReqN; n++)
                v.Reqs[n] = new Tag(v.Root, "req" + n, 30, true, true, Styles.ReqSlot, null, TextStyle.Medium(13, Palette.Parchment));

            v.Craft = new Tag(v.Root, "craft", 28, true, false, Styles.Chip, null, ts);
            UIInputHandler ch = v.Craft.Root.gameObject.AddComponent<UIInputHandler>();
            Ui.Img(Ui.Stretch(v.Craft.Root, "hit", 0), null, Palette.Clear).raycastTarget = true;
            ch.m_onLeftClick += x => ShowInCraft(v);

            _rows.Add(v);
            return v;
        }

        /// <summary>
        /// Child rows use their own background and ignore selection; others show the selected
        /// sprite for the expanded row or an open group, else hover, else plain.
        /// </summary>
        private void PaintBg(RowUi r) {
            if (r.Line < 0 || r.Line >= _lines.Count) return;
            Line l = _lines[r.Line];
            Unlocks.Entry e = _match[l.From];
            if (l.Type == LChild) { r.Bg.sprite = r.Hover ? _rowHover : _childSprite; r.Bg.color = Color.white; return; }
            // && binds tighter than ||, so this is true for an expanded single row or for an open
            // group.
            bool sel = l.Type == LRow && (object)e == (object)_expanded || l.Type == LGroup && _openGroups.Contains(e);
            r.Bg.sprite = sel ? _rowOn : r.Hover ? _rowHover : _rowSprite;
        }

        /// <summary>
        /// Group rows have no tooltip; single and child rows show the name and description when a
        /// description exists.
        /// </summary>
        private Tip RowTip(RowUi r) {
            if (r.Line < 0 || r.Line >= _lines.Count) return null;
            Line l = _lines[r.Line];
            if (l.Type == LGroup) return null;
            Info v = Get(_match[l.From].Key);
            if (v != null && !string.IsNullOrEmpty(v.Desc)) return Tips.Text(r.Tip, v.Name, v.Desc);
            return null;
        }

        /// <summary>
        /// A group toggles open and shut; a recipe or piece row toggles expansion, collapsing any
        /// other; child and material rows ignore the click.
        /// </summary>
        private void OnRow(RowUi r) {
            if (!Plugin.Active || r.Line < 0 || r.Line >= _lines.Count) return;
            Line l = _lines[r.Line];
            Unlocks.Entry e = _match[l.From];
            if (l.Type == LGroup) {
                // Remove returns false when the group was not open, and it is then added instead.
                if (!_openGroups.Remove(e)) _openGroups.Add(e);
            } else if (l.Type == LRow && (e.Kind == KRecipe || e.Kind == KPiece)) {
                _expanded = (object)_expanded == (object)e ? null : e;
            } else {
                return;     // a child row or a material: nothing to expand
            }
            Click.Play();
            _dirty = true;
        }

        // HH:MM of an in-game minute of the day.
        private static string Clock(int minute) => (minute / 60).ToString("00") + ":" + (minute % 60).ToString("00");
        /// <summary>
        /// Stored ticks are read as UTC and shown in the machine's local time.
        /// </summary>
        private static DateTime Local(long ticks) => new DateTime(ticks, DateTimeKind.Utc).ToLocalTime();

        /// <summary>
        /// Positions the game and real time texts as a two-line block centred in height h.
        /// </summary>
        private void SetTime(RowUi r, string game, string real, float h) {
            // 29.9 is the two lines' height, 13 × 1.3 + 10 × 1.3; for a 64 row the block starts at
            // 17.05, and the second line starts 16.9 lower.
            float top = (h - 29.9f) * 0.5f;
            r.Game.text = game;
            r.Real.text = real;
            Baseline(r.Game, _gs, top + _gs.Baseline(1.3f));
            Baseline(r.Real, _rs, top + 16.9f + _rs.Baseline(1.3f));
        }

        /// <summary>
        /// Moves a text vertically so its baseline lands baselineTop below the parent top, by
        /// taking away the font's ascent at its size.
        /// </summary>
        private static void Baseline(TextMeshProUGUI t, TextStyle s, float baselineTop) {
            RectTransform rt = t.rectTransform;
            rt.anchoredPosition = new Vector2(rt.anchoredPosition.x, -(baselineTop - s.Asc * s.Size));
        }

        /// <summary>
        /// Recipes and pieces have a fixed label; others read the item type, with an unknown key or
        /// a Material type labelled material and a Trophy type labelled trophy.
        /// </summary>
        private string KindName(Unlocks.Entry e) {
            if (e.Kind == KRecipe) return Loc.UnlockKindRecipe;
            if (e.Kind == KPiece) return Loc.UnlockKindPiece;
            Info v = Get(e.Key);
            if (v == null || v.Type == ItemDrop.ItemData.ItemType.Material) return Loc.UnlockKindMaterial;
            return v.Type == ItemDrop.ItemData.ItemType.Trophy ? Loc.UnlockKindTrophy : Loc.UnlockKindItem;
        }

        /// <summary>
        /// Materials show no station tag; the no-station fallback is drawn in the unselected chip
        /// style.
        /// </summary>
        private void StationTag(Tag t, Unlocks.Entry e, float x, float y) {
            if (e.Kind == KMaterial) { t.Hide(); return; }
            Info st = Get(e.Station), tl = Get(e.Tool);
            // A piece names the tool that built it, and the station it stood near if any.
            if (e.Kind == KPiece && tl != null)
                t.Set(tl.Icon, Palette.Brass, st != null ? string.Format(Loc.UnlockNear, tl.Name, st.Name) : tl.Name, null, true);
            else if (st != null) t.Set(st.Icon, Palette.Brass, e.Level > 1 ? string.Format(Loc.StationLvl, st.Name, e.Level) : st.Name, null, true);
            else t.Set(null, Palette.Brass, Loc.UnlockNoStation, null, false);
            t.At(x, y);
        }

        /// <summary>
        /// Hidden when the entry has no cause; otherwise shows its icon and name.
        /// </summary>
        private void FromTag(Tag t, Unlocks.Entry e, float x, float y) {
            Info c = Get(e.Cause);
            if (c == null) { t.Hide(); return; }
            t.Set(c.Icon, Color.white, c.Name, null, false);
            t.At(x, y);
        }

        /// <summary>
        /// Fits one pooled row to line li: position and size, which parts show, texts, tags, times,
        /// requirements, fresh marker and background.
        /// </summary>
        private void Bind(RowUi r, int li) {
            Line l = _lines[li];
            Unlocks.Entry e = _match[l.From];
            bool deep = l.Type == LChild;
            bool grp = l.Type == LGroup;
            float x = deep ? ChildX : 0;
            float width = _innerW - x;
            // Rebinding a hovered row to another line clears hover and closes the tooltip it
            // showed for the old line.
            if (r.Line != li && r.Hover) { r.Hover = false; Tooltip.Exit(r.Root); }
            r.Line = li;
            r.Root.anchoredPosition = new Vector2(x, -l.Y);
            r.Root.sizeDelta = new Vector2(width, l.H);

            Info v = Get(e.Key);
            // Fresh when the entry arrived after the index recorded by Open.
            bool fresh = e.Index >= _freshFrom;
            r.Back.gameObject.SetActive(grp);
            r.Badge.gameObject.SetActive(grp);
            r.Caret.gameObject.SetActive(grp);

            // Icon slot is 32 for a child, 42 for a group (with the Back slot behind it) and 48
            // for a single row.
            float size = deep ? 32 : grp ? 42 : 48;
            r.Slot.sizeDelta = new Vector2(size, size);
            r.Slot.anchoredPosition = deep ? new Vector2(4, -4) : grp ? new Vector2(8, -14) : new Vector2(8, -8);
            r.Icon.rectTransform.sizeDelta = deep ? new Vector2(22, 22) : grp ? new Vector2(DayH, DayH) : new Vector2(30, 30);
            r.Icon.sprite = v != null ? v.Icon : null;
            r.Icon.enabled = r.Icon.sprite != null;

            float nx = deep ? 46 : ListTop;
            float ny = deep ? 10.25f : 9;
            Baseline(r.Name, TextStyles.RowName, ny + TextStyles.RowName.Baseline(1.3f));
            r.Name.rectTransform.anchoredPosition = new Vector2(nx, r.Name.rectTransform.anchoredPosition.y);

            foreach (Tag q in r.Reqs) q.Hide();
            r.Craft.Hide();
            r.Need.gameObject.SetActive(false);

            if (grp) {
                // _match is newest first, so the last entry of the run is the oldest and gives the
                // start time.
                Unlocks.Entry first = _match[l.From + l.Count - 1];
                // The second entry's icon fills the slot behind; a group always has at least three
                // entries, so From + 1 exists.
                Info ci = Get(_match[l.From + 1].Key);
                r.BackIcon.sprite = ci != null ? ci.Icon : null;
                r.BackIcon.enabled = r.BackIcon.sprite != null;
                r.BadgeText.text = l.Count.ToString();
                r.Name.text = string.Format(GroupTitle(e.Kind), l.Count);
                r.Kind.Set(null, Color.white, BucketName(e.Kind), null, false);
                r.Kind.At(ListTop, 34);
                r.From.Hide();
                r.Station.Hide();

                // Up to five preview icons from the newest entries; with 8 entries, five show and
                // More reads +3.
                int show = Mathf.Min(MiniN, l.Count);
                for (int m = 0; m < MiniN; m++) {
                    bool on = m < show;
                    r.Minis[m].gameObject.SetActive(on);
                    if (on) {
                        Info mi = Get(_match[l.From + m].Key);
                        r.MiniIcons[m].sprite = mi != null ? mi.Icon : null;
                        r.MiniIcons[m].enabled = r.MiniIcons[m].sprite != null;
                    }
                }
                r.More.gameObject.SetActive(l.Count > MiniN);
                if (l.Count > MiniN) r.More.text = "+" + (l.Count - MiniN);

                // While closed, a recipe or piece group shows up to three distinct station icons,
                // taking a piece's tool in place of its station when it has one.
                int sn = 0;
                bool open = _openGroups.Contains(e);
                // Open groups skip the station icons, so sn stays 0 and the loop below hides all
                // three tiles.
                if (!open && (e.Kind == KRecipe || e.Kind == KPiece))
                    for (int j = 0; j < l.Count && sn < StN; j++) {
                        Unlocks.Entry m = _match[l.From + j];
                        string sk = e.Kind == KPiece && m.Tool != null ? m.Tool : m.Station;
                        if (sk == null) continue;
                        Info s = Get(sk);
                        if (s == null || s.Icon == null) continue;
                        bool dup = false;
                        for (int k = 0; k < sn; k++) if (r.StIcons[k].sprite == s.Icon) { dup = true; break; }
                        if (dup) continue;
                        r.StIcons[sn].sprite = s.Icon;
                        sn++;
                    }
                for (int s = 0; s < StN; s++) r.Sts[s].gameObject.SetActive(s < sn);
                r.CaretIcon.sprite = Icons.Get(open ? "chev" : "chevr");

                // Times read oldest to newest; the real date comes from the oldest entry.
                var f = Local(first.Real);
                var nn = Local(e.Real);
                SetTime(r, Clock(first.Minute) + " \u2013 " + Clock(e.Minute),
                    f.ToString("dd.MM.yyyy") + " \u00b7 " + f.ToString("HH:mm") + " \u2013 " + nn.ToString("HH:mm"), RowH);
                // A group counts as new if any of its entries is new.
                fresh = false;
                for (int m = 0; m < l.Count; m++) if (_match[l.From + m].Index >= _freshFrom) fresh = true;
            } else {
                // Falls back to the raw key when no Info is cached.
                r.Name.text = v != null ? v.Name : e.Key;
                for (int m = 0; m < MiniN; m++) r.Minis[m].gameObject.SetActive(false);
                for (int s = 0; s < StN; s++) r.Sts[s].gameObject.SetActive(false);
                r.More.gameObject.SetActive(false);
                if (deep) r.Kind.Hide();
                else { r.Kind.Set(null, Color.white, KindName(e), null, false); r.Kind.At(ListTop, 34); }
                // Child rows are shorter, so their tags sit at y 6 rather than 18, shifted left by
                // the child indent.
                float fy = deep ? 6 : 18;
                FromTag(r.From, e, ColFrom - x, fy);
                StationTag(r.Station, e, ColSt - x, fy);
                var rc = Local(e.Real);
                SetTime(r, Clock(e.Minute), rc.ToString("dd.MM.yyyy") + " \u00b7 " + rc.ToString("HH:mm"), deep ? ChildH : RowH);
                // Only an expanded line is taller than RowH, so only it gets requirement slots.
                if (l.H > RowH) BindReqs(r, e);
            }

            // Child rows never show the dot or the NEW label, even when fresh.
            r.Dot.gameObject.SetActive(fresh && !deep);
            r.Fresh.gameObject.SetActive(fresh && !deep);
            if (fresh && !deep) {
                r.Fresh.text = Loc.UnlockNew;
                // The NEW label follows the name's measured width, capped at 234, plus 10.
                r.Fresh.rectTransform.anchoredPosition = new Vector2(ListTop + Mathf.Min(Ui.Measure(r.Name, r.Name.text).x, 234) + 10, r.Fresh.rectTransform.anchoredPosition.y);
            }
            PaintBg(r);
        }

        // An expanded line: what it costs, and for a recipe the way into crafting.
        private void BindReqs(RowUi r, Unlocks.Entry e) {
            // Reads the resource list from the recipe for an item key or from the piece prefab; a
            // material or an unresolved key leaves it null and only the label shows.
            Piece.Requirement[] reqs = null;
            if (e.Kind == KRecipe) {
                ObjectDB odb = ObjectDB.instance;
                GameObject pf = odb ? odb.GetItemPrefab(e.Key) : null;
                ItemDrop it = pf ? pf.GetComponent<ItemDrop>() : null;
                Recipe rec = it ? odb.GetRecipe(it.m_itemData) : null;
                if (rec != null) reqs = rec.m_resources;
            } else if (e.Kind == KPiece) {
                ZNetScene s = ZNetScene.instance;
                GameObject pf = s ? s.GetPrefab(e.Key) : null;
                Piece pc = pf ? pf.GetComponent<Piece>() : null;
                if (pc) reqs = pc.m_resources;
            }

            r.Need.gameObject.SetActive(true);
            r.Need.text = Loc.UnlockNeed;
            // Slots start 14 after the measured label.
            float rx = ListTop + Ui.Measure(r.Need, r.Need.text).x + 14;
            int used = 0;
            // For a recipe, 200 is kept free at the right end for the Show in crafting chip.
            float reserve = e.Kind == KRecipe ? 200 : 0;
            if (reqs != null) {
                for (int i = 0; i < reqs.Length && used < ReqN; i++) {
                    Piece.Requirement n = reqs[i];
                    // Empty, item-less or zero-amount requirements take no slot.
                    if (n == null || !n.m_resItem || n.m_amount <= 0) continue;
                    ItemDrop.ItemData d = n.m_resItem.m_itemData;
                    Tag t = r.Reqs[used++];
                    float w = t.Set(d.GetIcon(), Color.white, Localization.instance.Localize(d.m_shared.m_name), n.m_amount.ToString(), false);
                    // The first slot that would cross the right limit is taken back and the rest
                    // are dropped, so slots never wrap.
                    if (rx + w > _innerW - 16 - reserve) {
                        t.Hide();
                        used--;
                        break;
                    }
                    t.At(rx, 68);
                    rx += w + 8;
                }
            }

            if (e.Kind == KRecipe) {
                // The chip is right-aligned 16 in from the row's inner edge, using the width Set
                // returned.
                float cw = r.Craft.Set(Icons.Get("hammer"), Palette.Brass, Loc.UnlockShowCraft, null, true);
                r.Craft.At(_innerW - 16 - cw, 69);
            }
        }

        private static string GroupTitle(byte kind) {
            if (kind == KPiece) return Loc.UnlockGroupPieces;
            if (kind == KRecipe) return Loc.UnlockGroupRecipes;
            return Loc.UnlockGroupMaterials;
        }

        private static string BucketName(byte kind) {
            if (kind == KPiece) return Loc.UnlockPieces;
            if (kind == KRecipe) return Loc.UnlockRecipes;
            return Loc.UnlockMaterials;
        }

        // Only the lines in view get a pooled row or day header.
        private void Virtualize() {
            // Finds the first line whose bottom reaches the scroll offset and binds lines until
            // one starts below the viewport, then hides every pooled widget left over.
            float f = _list.Offset;
            // Skips all work when neither a rebuild nor a scroll happened since the last call.
            if (!_bind && f == _offset) return;
            _bind = false;
            _offset = f;

            float view = _list.Root.sizeDelta.y;
            int lo = 0, hi = _lines.Count;
            // Lower-bound search over lines ordered by Y: lo ends at the first line whose Y + H is
            // not above the offset.
            while (lo < hi) { int mid = (lo + hi) >> 1; if (_lines[mid].Y + _lines[mid].H < f) lo = mid + 1; else hi = mid; }

            int use = 0, using_ = 0;
            // Day headers and rows come from separate pools with separate counters, each reused
            // from index 0 every pass.
            for (int li = lo; li < _lines.Count; li++) {
                Line l = _lines[li];
                if (l.Y > f + view) break;
                if (l.Type == LDay) {
                    DayUi d = DayAt(using_++);
                    Unlocks.Entry e = _match[l.From];
                    d.Root.anchoredPosition = new Vector2(0, -l.Y);
                    d.Text.text = string.Format(Loc.UnlockDay, e.Day);
                    float w = Ui.Measure(d.Text, d.Text.text).x;
                    d.Rule.anchoredPosition = new Vector2(w + 14, d.Rule.anchoredPosition.y);
                    d.Rule.sizeDelta = new Vector2(_innerW - w - 14, 1);
                } else {
                    Bind(RowAt(use++), li);
                }
            }
            // Unused rows are hidden and unbound so their click and paint handlers ignore them.
            for (int i = use; i < _rows.Count; i++) if (_rows[i].Root.gameObject.activeSelf) { _rows[i].Root.gameObject.SetActive(false); _rows[i].Line = -1; }
            for (int i = using_; i < _days.Count; i++) if (_days[i].Root.gameObject.activeSelf) _days[i].Root.gameObject.SetActive(false);
        }

        /// <summary>
        /// Called every frame; order matters: labels and clear timeout first, then rebuild if
        /// dirty, then the list scroll, then Virtualize against the new offset.
        /// </summary>
        public void Tick() {
            // After Close the dialog may still be shown while it hides, so it is ticked until it
            // is gone.
            if (!_open && !_dlg.Shown) return;
            _dlg.Tick();
            if (!_open) return;
            // Closing the inventory or turning the plugin off closes this page too.
            if (!HudRoot.InventoryOpen || !Plugin.Active) { Close(); return; }

            string lang = Loc.Stamp;
            // Any language change reloads every label, empties the name cache and forces a
            // rebuild.
            if (lang != _lang) {
                _lang = lang;
                _info.Clear();
                _dlg.SetTitle(Loc.Unlocks, Loc.CloseBtn);
                _clear.SetLabel(_clearArm >= 0 ? Loc.UnlockClearSure : Loc.UnlockClear);
                _search.SetPlaceholder(Loc.UnlockSearch);
                TextMeshProUGUI l = _cols[0];
                l.text = Loc.UnlockColWhat;
                l = _cols[1];
                l.text = Loc.UnlockColFrom;
                l = _cols[2];
                l.text = Loc.UnlockColStation;
                l = _cols[3];
                l.text = Loc.UnlockColTime;
                _legend.text = Loc.UnlockLegend;
                _dirty = true;
                PlaceFooter();
            }
            // An armed Clear drops back to its normal label after three seconds without a second
            // press.
            if (_clearArm >= 0 && Time.unscaledTime - _clearArm > 3f) {
                _clearArm = -1f;
                _clear.SetLabel(Loc.UnlockClear);
                PlaceFooter();
            }
            // New unlocks bump Unlocks.Version, which triggers a rebuild.
            if (Unlocks.Version != _ver) {
                _ver = Unlocks.Version;
                _dirty = true;
            }
            if (_dirty) {
                _dirty = false;
                Rebuild();
            }

            // The list updates its scrolling before Virtualize reads the offset, so rows follow in
            // the same frame.
            _list.Tick(_gui);
            Virtualize();

            // Any click, Escape or Enter is passed to the search box, which uses it to decide
            // focus.
            bool any = ZInput.GetMouseButtonDown(0) || ZInput.GetMouseButtonDown(1)
                || ZInput.GetKeyDown(KeyCode.Escape, true) || ZInput.GetKeyDown(KeyCode.Return, true)
                || ZInput.GetKeyDown(KeyCode.KeypadEnter, true);
            _search.Tick(any);
            Typing = _search.Focused;
            // Only ever sets the craft flag to true here; this page never resets it.
            if (Typing) CraftView.Typing = true;
        }

        /// <summary>
        /// Cached display data for one prefab key; Item and Type are set only when the key resolved
        /// to an item.
        /// </summary>
        private sealed class Info {
            public Sprite Icon;
            public string Name, Lower, Desc;
            public ItemDrop.ItemData.ItemType Type;
            public bool Item;
        }

        // An icon, a label and an optional count on a chip background, sized to its content.
        private sealed class Tag {
            public RectTransform Root;
            public Image Bg, Icon;
            public TextMeshProUGUI Text;
            public TextMeshProUGUI Count;
            public Sprite On, Off;
            public float H;

            /// <summary>
            /// Builds the chip with a sprite for each state; when no off style is given, both
            /// states use the on sprite.
            /// </summary>
            public Tag(Transform parent, string name, float h, bool icon, bool count, BoxStyle on, BoxStyle off, TextStyle ts) {
                H = h;
                On = Skin.Sliced((int)h, on, -1);
                // Sliced sprites are made at the chip height, so each height gets its own sprite.
                Off = off != null ? Skin.Sliced((int)h, off, -1) : On;
                Root = Ui.TL(parent, name, 0, 0, 60, h);
                Bg = Ui.Skinned(Root, Off, on.Pad, true);
                if (icon) {
                    // Tall chips (over 28) get a 20 icon at 7 from the left; short ones a 14 icon
                    // at 9.
                    Icon = Ui.Icon(Root, "i", null, Palette.Brass, 0f, .5f, h > 28 ? 7f : 9f, 0, h > 28 ? 20f : 14f);
                    Icon.preserveAspect = true;
                }
                Text = Ui.Label(Root, "t", ts, 0f, 0f, (h - ts.Size * 1.3f) * .5f + ts.Baseline(1.3f), 300, TextAlignmentOptions.TopLeft);
                if (count) {
                    var cs = TextStyle.Display(15, Palette.Gold, 0f);
                    Count = Ui.Label(Root, "c", cs, 0f, 0f, (h - cs.Size * 1.3f) * .5f + cs.Baseline(1.3f), 80, TextAlignmentOptions.TopLeft);
                }
            }

            /// <summary>
            /// Sets the content and resizes the chip to fit, returning its width.
            /// </summary>
            public float Set(Sprite icon, Color tint, string text, string count, bool on) {
                Bg.sprite = on ? On : Off;
                // Text starts at 35 after a tall icon, 29 after a short one, or 11 with no icon; a
                // short chip with an icon and 50 of text ends at ceil(29 + 50 + 12) = 91.
                float pad = Icon != null && icon != null ? H > 28 ? 35 : 29 : 11;
                if (Icon != null) {
                    Icon.sprite = icon;
                    Icon.color = tint;
                    Icon.enabled = icon != null;
                }
                Text.text = text;
                float w = Ui.Measure(Text, text).x;
                Text.rectTransform.anchoredPosition = new Vector2(pad, Text.rectTransform.anchoredPosition.y);
                pad += w;
                if (Count != null) {
                    Count.gameObject.SetActive(count != null);
                    if (count != null) { Count.text = count; pad += 8; Count.rectTransform.anchoredPosition = new Vector2(pad, Count.rectTransform.anchoredPosition.y); pad += Ui.Measure(Count, count).x; }
                }
                // 12 of right padding, rounded up so chips line up on whole pixels.
                pad = Mathf.Ceil(pad + 12);
                Root.sizeDelta = new Vector2(pad, H);
                if (!Root.gameObject.activeSelf) Root.gameObject.SetActive(true);
                return pad;
            }

            public void Hide() { if (Root.gameObject.activeSelf) Root.gameObject.SetActive(false); }
            public void At(float x, float y) => Root.anchoredPosition = new Vector2(x, -y);
        }

        /// <summary>
        /// One pooled row holding every widget any line type needs; Line is the index it shows in
        /// _lines, -1 when unbound.
        /// </summary>
        private sealed class RowUi {
            public RectTransform Root, Slot, Back, Dot, Badge, Caret;
            public Image Bg, Icon, BackIcon, CaretIcon;
            public TextMeshProUGUI BadgeText;
            public TextMeshProUGUI Name, Fresh, More, Game, Real;
            public TextMeshProUGUI Need;
            public Tag Kind, From, Station, Craft;
            public bool Hover;
            public RectTransform[] Minis = new RectTransform[MiniN];
            public Image[] MiniIcons = new Image[MiniN];
            public RectTransform[] Sts = new RectTransform[StN];
            public Image[] StIcons = new Image[StN];
            public Tag[] Reqs = new Tag[ReqN];
            /// <summary>
            /// -1 means unbound, which the click, paint and tooltip handlers check before reading
            /// _lines.
            /// </summary>
            public int Line = -1;
            public Tip Tip = new Tip();
        }

        private sealed class DayUi {
            public RectTransform Root, Rule;
            public TextMeshProUGUI Text;
        }

        /// <summary>
        /// One laid-out line: From is its first index into _match, Count the entries it covers, Y
        /// its top in content space and H its height.
        /// </summary>
        private struct Line {
            public byte Type;
            public int From, Count;
            public float Y, H;
        }
    }
}
