/*
 * Builds and maintains a scrolling statistics page inside a ScrollBox. Rebuild flattens the
 * profile's stats into a list of RowData entries, each holding a position and preformatted text.
 * Virtualize then maps only the entries near the viewport onto pooled Cell and Head objects, so
 * scrolling moves rects without rebuilding. The pinned-card deck and the optional detail chart sit
 * above the groups, and the running cursor y pushes everything below them down. Pins persist
 * through Plugin.StatsPinned, while the focused stat lives only in the focus field; clicks on rows
 * and cards route back into TogglePin and Focus, which both end in Rebuild.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using LanlaNia.Components;
using LanlaNia.Core;
using LanlaNia.Theme;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace LanlaNia.Inv
{
    // Lists the player's lifetime statistics by group, with a deck of pinned cards on top and an optional
    // chart for one selected stat.  Rows are virtualised - only those scrolled into view exist as UI - and
    // the layout table behind them is rebuilt only when the panel is refreshed, a stat is focused or pinned.
    public sealed class StatsPanel
    {
        public StatsPanel(Transform parent, float x, float y, float w, float h)
        {
            // colW splits the width into two equal columns with ColGap between them, and valW is
            // the right-aligned value slot inside each column.
            this.w = w;
            colW = (w - ColGap) / 2f;
            valW = 96f;

            // The panel starts hidden; Show toggles the box and Tick does nothing until then.
            box = new ScrollBox(parent, "stats", w, h, 120f);
            box.Place(x, y, w, h, 6f);
            box.SetActive(false);
            // Cards switch between these two sprites on pointer enter and exit.
            cardBg = Skin.Sliced(40, Styles.RowHover, -1);
            cardOn = Skin.Sliced(40, Styles.RowOn, -1);
        }

        private const float RowH = 28f;
        private const float ColGap = 32f;
        private const float HeadH = 44f;
        private const float SectionGap = 12f;
        private const float CardH = 76f;
        private const float CardGap = 12f;
        private const float DetH = 276f;
        /// <summary>
        /// Besides capping each pair group, Span also divides minutes by this value to get hours,
        /// so it must stay 60 while Span uses it.
        /// </summary>
        private const int Cap = 60;      // keep this many rather than everything ever met
        private const int MaxPins = 8;   // two rows of four
        private const int MaxPoints = 90; // most samples drawn in the chart
        private readonly ScrollBox box;
        private readonly float w;
        private readonly float colW;
        private readonly float valW;
        private readonly Sprite cardBg;
        private readonly Sprite cardOn;

        // The deck shows pinned stats four cards across; picking a stat opens a line chart with its gains
        // over the last hour, day, week and since the first record.  Right-click a row or card to pin or
        // unpin it.
        private RectTransform det;
        private TextMeshProUGUI detTitle;
        private TextMeshProUGUI detNow;
        private TextMeshProUGUI axMax;
        private TextMeshProUGUI axMin;
        private TextMeshProUGUI axFirst;
        private TextMeshProUGUI axNow;
        private TextMeshProUGUI detInfo;
        private TextMeshProUGUI detEmpty;
        private TextMeshProUGUI hint;
        private LineGraph graph;
        /// <summary>
        /// Running layout cursor while Rebuild and Section append entries; it ends as the total
        /// content height plus one trailing SectionGap.
        /// </summary>
        private float y;
        /// <summary>
        /// detTop and detBottom record where Detail placed the chart so Rebuild can scroll it into
        /// view.
        /// </summary>
        private float detTop;
        private float detBottom;
        private bool shown;

        // The detail rows are a pool of cells; only the ones near the view are ever instantiated.
        // Scrolling just slides the viewport over the cells that are already there.
        private readonly List<Cell> cells = new List<Cell>(128);
        private readonly List<Head> heads = new List<Head>(16);
        private readonly List<Card> cards = new List<Card>(8);
        private readonly List<Pair> pairs = new List<Pair>(64);
        private readonly List<RowData> data = new List<RowData>(256);
        private readonly Stack<Cell> freeCells = new Stack<Cell>(64);
        private readonly Stack<Head> freeHeads = new Stack<Head>(16);
        /// <summary>
        /// Parallel to data by index: the live Cell or Head showing entry i, or null while it is
        /// off screen. Rebuild reallocates both arrays to data.Count.
        /// </summary>
        private Cell[] cellOf = new Cell[0];
        private Head[] headOf = new Head[0];
        /// <summary>
        /// A height of -1 never matches a real viewport height, so the first unforced Virtualize
        /// cannot be skipped.
        /// </summary>
        private float vTop = -1f;
        private float vH = -1f;

        private readonly List<PlayerStatType> pins = new List<PlayerStatType>(MaxPins);
        private readonly List<Vector2> pts = new List<Vector2>(MaxPoints + 2);
        private readonly TextMeshProUGUI[] chipName = new TextMeshProUGUI[4];
        private readonly TextMeshProUGUI[] chipValue = new TextMeshProUGUI[4];
        /// <summary>
        /// Holds the focused PlayerStatType as an int, or -1 when no detail chart is open.
        /// </summary>
        private int focus = -1;

        // A flat layout entry.  No GameObject, no handlers, no text - just enough to place and read one.
        private sealed class RowData
        {
            public bool Head;
            public float X;            // column offset
            public float Y;            // from the top of the content area, growing down
            public string Name;
            public string Value;       // already formatted
            public PlayerStatType Stat;
            public bool Has;
            public bool Pinned;
            public bool Focused;
        }

        // One named counter from a dictionary of the player's stats.
        private sealed class Pair
        {
            public string Name;
            public float Value;
        }

        public bool Shown
        {
            get { return shown; }
        }

        public void Show(bool on)
        {
            // Skips redundant SetActive calls when the state is unchanged.
            if (shown == on)
                return;
            shown = on;
            box.SetActive(on);
        }

        public void Tick(InventoryGui gui)
        {
            if (!shown)
                return;
            // The box ticks first so Virtualize sees this frame's scroll offset and viewport size.
            box.Tick(gui);
            Virtualize();
        }

        // Only the rows the viewport can show get a GameObject; everything else is recycled as it scrolls
        // past.  Moving a row is a write to its rect and nothing else.
        private void Virtualize(bool force = false)
        {
            // Unless forced, this returns at once when neither the scroll offset nor the viewport
            // height has moved since the last pass.
            float top = box.Offset;
            float height = box.Root.sizeDelta.y;
            if (!force && top == vTop && height == vH)
                return;
            vTop = top;
            vH = height;
            float lo = top - 140f;
            float hi = top + height + 140f; // a margin each way, so a wheel click finds rows laid out
            for (int i = 0; i < data.Count; i++)
            {
                RowData d = data[i];
                // An entry is kept when any part of it overlaps the widened window. With top 300
                // and height 400 the window is 160 to 840, so a row at Y 150 (ending at 178) stays
                // while one at Y 120 (ending at 148) is recycled.
                bool show = d.Y + (d.Head ? HeadH : RowH) >= lo && d.Y <= hi;
                if (d.Head)
                {
                    Head h = headOf[i];
                    if (!show)
                    {
                        if (h != null)
                        {
                            h.Root.gameObject.SetActive(false);
                            freeHeads.Push(h);
                            headOf[i] = null;
                        }

                        continue;
                    }

                    if (h == null)
                    {
                        // Reuse a pooled header if one is free; otherwise a new one is built and
                        // added to heads.
                        h = freeHeads.Count > 0 ? freeHeads.Pop() : NewHead();
                        headOf[i] = h;
                        h.Root.gameObject.SetActive(true);
                    }

                    h.Root.anchoredPosition = new Vector2(0f, -d.Y);
                    // Text and colour are only written when they differ, which avoids a
                    // TextMeshPro re-layout for rows that merely moved.
                    if (h.Name.text != d.Name)
                        h.Name.text = d.Name;
                    continue;
                }

                Cell c = cellOf[i];
                if (!show)
                {
                    if (c != null)
                    {
                        c.Root.gameObject.SetActive(false);
                        // Hover is cleared before pooling so a reused cell does not show a stale
                        // highlight.
                        c.Hover = false;
                        freeCells.Push(c);
                        cellOf[i] = null;
                    }

                    continue;
                }

                if (c == null)
                {
                    c = freeCells.Count > 0 ? freeCells.Pop() : NewCell();
                    cellOf[i] = c;
                    c.Root.gameObject.SetActive(true);
                }

                c.Root.anchoredPosition = new Vector2(d.X, -d.Y);
                // Has and Stat travel with the cell because the click handlers read them from the
                // cell rather than from data.
                c.Has = d.Has;
                c.Stat = d.Stat;
                if (c.Name.text != d.Name)
                    c.Name.text = d.Name;
                Color col = d.Focused ? Palette.Gold : TextStyles.StatLabel.Color;
                if (c.Name.color != col)
                    c.Name.color = col;
                if (c.Value.text != d.Value)
                    c.Value.text = d.Value;
                if (c.Mark.enabled != d.Pinned)
                    c.Mark.enabled = d.Pinned;
                PaintCell(c);
            }
        }

        // Numbers use the current culture's group separator.
        private static string Num(float v)
        {
            // Values within 0.005 of a whole number print with no decimals, for example 12.003
            // gives "12". Otherwise one decimal is kept, so 12.34 gives "12.3" in an English
            // culture.
            CultureInfo ic = CultureInfo.CurrentCulture;
            return Mathf.Abs(v - Mathf.Round(v)) < 0.005f ? Mathf.Round(v).ToString("#,0", ic) : v.ToString("#,0.#", ic);
        }

        // Distances are recorded in metres; from a thousand on they are shown in kilometres.
        private static string Dist(float m)
        {
            // Below 1000 the metres are rounded, so 999.6 shows as "1,000 m". From 1000 on the
            // value is divided, so 1500 shows as "1.5 km".
            var ic = CultureInfo.CurrentCulture;
            return m < 1000f
                ? Mathf.Round(m).ToString("#,0", ic) + " " + Loc.StatUnitM
                : (m / 1000f).ToString("#,0.#", ic) + " " + Loc.StatUnitKm;
        }

        /// <summary>
        /// Seconds become whole minutes, then hours and remaining minutes. 3725 s gives 62 min,
        /// hence "1 h 2 min"; 600 s has zero hours and prints just "10 min".
        /// </summary>
        private static string Span(float sec)
        {
            int min = Mathf.FloorToInt(sec / 60f);
            int hours = min / Cap;
            if (hours <= 0)
                return min + " " + Loc.StatUnitMin;
            return hours.ToString("#,0", CultureInfo.CurrentCulture) + " " + Loc.StatUnitH + " " + (min % Cap) + " " + Loc.StatUnitMin;
        }

        /// <summary>
        /// The kind letter comes from StatsTable: 'd' distance, 't' duration in seconds, 'h' a
        /// plain number suffixed with the metre unit, and anything else a plain number.
        /// </summary>
        private static string Format(float v, char kind)
        {
            switch (kind)
            {
                case 'd':
                    return Dist(v);
                case 't':
                    return Span(v);
                case 'h':
                    return Num(v) + " " + Loc.StatUnitM;
                default:
                    return Num(v);
            }
        }

        private static string Local(long ticks)
        {
            // The ticks are read as UTC and shown as local short date and time ("g").
            var dt = new DateTime(ticks, DateTimeKind.Utc).ToLocalTime();
            return dt.ToString("g", CultureInfo.CurrentCulture);
        }

        // A cell is one fixed slot that gets retargeted to whatever row index the scroll has put under it,
        // the way an item slot is retargeted to whatever item is there - it is not that row.
        private sealed class Cell
        {
            public RectTransform Root;
            public TextMeshProUGUI Name;
            public TextMeshProUGUI Value;
            public RectTransform Line;
            public Image Mark;
            public Image Band;
            public PlayerStatType Stat;
            public bool Has;
            public bool Hover;
        }

        // The deck is a persisted list of what to watch, capped so the row stays a row: right-clicking a
        // detail row pins it, right-clicking a card un-pins it.
        private void LoadPins()
        {
            // The setting string is comma-separated enum names. Entries that fail to parse, have a
            // numeric value of 205 or more, or repeat an earlier entry are dropped, and reading
            // stops at MaxPins.
            pins.Clear();
            string[] raw = Plugin.StatsPinned.Value.Split(',');
            for (int i = 0; i < raw.Length && pins.Count < MaxPins; i++)
                if (Enum.TryParse(raw[i].Trim(), out PlayerStatType s) && (int)s < 205 && !pins.Contains(s))
                    pins.Add(s);
        }

        public void TogglePin(PlayerStatType stat)
        {
            // Pins are re-read from the setting first so the toggle works on the persisted list,
            // not on whatever the last Rebuild left.
            LoadPins();
            // Remove succeeding means the stat was pinned and is now unpinned; otherwise it is
            // appended at the end as the newest card.
            if (!pins.Remove(stat))
            {
                if (pins.Count >= MaxPins)
                    pins.RemoveAt(0); // a full deck retires its oldest card
                pins.Add(stat);
            }

            var sb = new string[pins.Count];
            for (int i = 0; i < sb.Length; i++)
                sb[i] = pins[i].ToString();
            // Writing the setting persists the new order; Rebuild with keep then redraws without
            // jumping to the top.
            Plugin.StatsPinned.Value = string.Join(",", sb);
            Rebuild(keep: true);
        }

        public void Focus(PlayerStatType stat)
        {
            // Focusing the already focused stat clears it, so the same call opens and closes the
            // chart. The chart is revealed only when this leaves one open.
            focus = focus == (int)stat ? -1 : (int)stat;
            Rebuild(keep: true, reveal: focus >= 0);
        }

        // The current detail selection, the deck size and the size of the rendered series.
        public int FocusStat { get { return focus; } }
        public int PinCount { get { return pins.Count; } }
        /// <summary>
        /// Reports 0 while the detail panel has never been built.
        /// </summary>
        public int GraphPoints { get { return graph ? graph.Count : 0; } }

        private Head NewHead()
        {
            var n = new Head();
            TextStyle h = TextStyles.Heading;
            // Headers span the full width; the thin line near the bottom edge is their divider.
            n.Root = Ui.TL(box.Content, "h" + heads.Count, 0f, 0f, w, HeadH);
            n.Name = Ui.Label(n.Root, "n", h, 0f, 0f, 8f + h.Baseline(1.2f), w, TextAlignmentOptions.Left);
            Ui.Img(Ui.TL(n.Root, "l", 0f, HeadH - 8f, w, 1f), null, Palette.Rgba(214, 178, 110, 0.22f));
            heads.Add(n);
            return n;
        }

        private Cell NewCell()
        {
            var c = new Cell();
            TextStyle label = TextStyles.StatLabel;
            TextStyle value = TextStyles.StatValue;
            // The name gets what is left of the column after the value slot and an 18-unit margin,
            // and is ellipsised beyond that.
            float nameW = colW - valW - 18f;

            c.Root = Ui.TL(box.Content, "c" + cells.Count, 0f, 0f, colW, RowH);
            c.Band = Ui.Img(Ui.Stretch(c.Root, "band", 0f), null, Palette.Clear);
            c.Band.raycastTarget = true; // the band carries the pointer; the column under it does not
            // Both labels are centred vertically in RowH using their size at 1.3 line height plus
            // the style's baseline.
            c.Name = Ui.Label(c.Root, "n", label, 0f, 14f, (RowH - label.Size * 1.3f) * 0.5f + label.Baseline(1.3f), nameW, TextAlignmentOptions.Left);
            c.Name.overflowMode = TextOverflowModes.Ellipsis;
            c.Value = Ui.Label(c.Root, "v", value, 0f, colW - valW - 6f, (RowH - value.Size * 1.3f) * 0.5f + value.Baseline(1.3f), valW, TextAlignmentOptions.Right);
            c.Line = Ui.TL(c.Root, "l", 6f, RowH - 1f, colW - 12f, 1f);
            c.Mark = Ui.Img(Ui.TL(c.Root, "mark", 5f, 6f, 3f, 16f), null, Palette.Gold);
            c.Mark.raycastTarget = false;
            Ui.Img(c.Line, null, Palette.Rgba(214, 178, 110, 0.08f)).raycastTarget = false;

            var h = c.Root.gameObject.AddComponent<UIInputHandler>();
            // Handlers capture the cell object, not a row index, so they act on whatever stat the
            // cell currently shows. Only group rows set Has, so rows from the pair groups
            // (enemies, pickups and the like) cannot be focused or pinned.
            Cell cc = c;
            h.m_onPointerEnter = _ => { cc.Hover = true; PaintCell(cc); };
            h.m_onPointerExit = _ => { cc.Hover = false; PaintCell(cc); };
            h.m_onLeftClick = _ => { if (cc.Has && Plugin.Active) Focus(cc.Stat); };
            h.m_onRightClick = _ => { if (cc.Has && Plugin.Active) TogglePin(cc.Stat); };
            cells.Add(c);
            return c;
        }

        private void PaintCell(Cell c)
        {
            // The faint band appears only while hovered and only on rows that can be clicked.
            float a = c.Hover && c.Has ? 0.07f : 0f;
            var b = new Color(0.85f, 0.72f, 0.43f, a);
            if (c.Band.color != b)
                c.Band.color = b;
        }

        private Card GetCard(int i)
        {
            // Cards are created lazily on first need and never destroyed; Rebuild hides the
            // surplus and sets real widths, since the 100 here is only an initial size.
            if (i < cards.Count)
                return cards[i];

            var c = new Card();
            TextStyle big = TextStyles.SkillLevel;
            TextStyle lab = TextStyles.CardLabel;

            c.Root = Ui.TL(box.Content, "card" + i, 0f, 0f, 100f, CardH);
            c.Bg = Ui.Img(c.Root, cardBg, Color.white);
            c.Bg.type = Image.Type.Sliced;
            c.Value = Ui.Label(c.Root, "v", big, 0f, 14f, 10f + big.Baseline(1.1f), 100f, TextAlignmentOptions.Left);
            c.Value.overflowMode = TextOverflowModes.Ellipsis;
            c.Name = Ui.Label(c.Root, "n", lab, 0f, 14f, 64f - lab.Size * 1.2f + lab.Baseline(1.2f), 100f, TextAlignmentOptions.Left);
            c.Name.overflowMode = TextOverflowModes.Ellipsis;

            var h = c.Root.gameObject.AddComponent<UIInputHandler>();
            Card cc = c;
            h.m_onPointerEnter = _ => { cc.Hover = true; cc.Bg.sprite = cardOn; };
            h.m_onPointerExit = _ => { cc.Hover = false; cc.Bg.sprite = cardBg; };
            // Unlike cells, cards need no Has check because every card comes from a pin.
            h.m_onLeftClick = _ => { if (Plugin.Active) Focus(cc.Stat); };
            h.m_onRightClick = _ => { if (Plugin.Active) TogglePin(cc.Stat); };
            cards.Add(c);
            return c;
        }

        private void Section(string title, int count, Action<int, RowData> fill)
        {
            // Empty groups add neither a header nor spacing.
            if (count <= 0)
                return;

            data.Add(new RowData { Head = true, Y = y, Name = title });
            y += HeadH;
            for (int i = 0; i < count; i++)
            {
                // Items fill two columns left to right. For count 5, items land on rows 0, 0, 1, 1
                // and 2, and y then advances by three rows of RowH plus SectionGap.
                var d = new RowData { X = (i % 2) * (colW + ColGap), Y = y + (i / 2) * RowH };
                // The callback fills the name, value and flags; this method only sets position.
                fill(i, d);
                data.Add(d);
            }
            y += ((count + 1) / 2) * RowH + SectionGap;
        }

        // Collects the positive entries of a stat dictionary, largest first, capped at Cap.  Keys are
        // localised where they are game tokens.
        private void Pairs(Dictionary<string, float> src, bool localize)
        {
            // A null dictionary leaves the list empty, so the following Section draws nothing.
            pairs.Clear();
            if (src == null)
                return;
            foreach (var p in src)
            {
                // Zero and negative counters are skipped, matching the fixed groups, which also
                // hide non-positive stats.
                if (p.Value <= 0f)
                    continue;
                pairs.Add(new Pair { Name = localize ? Localization.instance.Localize(p.Key) : p.Key, Value = p.Value });
            }

            pairs.Sort((a, b) => b.Value.CompareTo(a.Value));
            if (pairs.Count > Cap)
                pairs.RemoveRange(Cap, pairs.Count - Cap);
        }

        private void FillPairs(string title, Dictionary<string, float> src, bool localize, bool time = false)
        {
            Pairs(src, localize);
            // The lambda reads the shared pairs list, which is safe only because Section runs it
            // before the next FillPairs clears the list.
            Section(title, pairs.Count, (i, d) => { d.Name = pairs[i].Name; d.Value = time ? Span(pairs[i].Value) : Num(pairs[i].Value); });
        }

        // One fixed detail panel, built once and filled in: a title, four gain chips, and a chart with its
        // axis labels or an empty note beneath it.
        private void EnsureDetail()
        {
            // The panel is built once and reused; the Unity object test also treats a destroyed
            // det as missing.
            if (det)
                return;
            TextStyle caption = TextStyles.CardLabel;
            TextStyle small = TextStyles.Legend;
            // The inner width leaves 14 units of padding on each side.
            float innerW = w - RowH;

            det = Ui.TL(box.Content, "detail", 0f, 0f, w, DetH);
            Ui.Img(det, cardBg, Color.white).type = Image.Type.Sliced;
            detTitle = Ui.Label(det, "t", TextStyles.Heading, 0f, 14f, 10f + TextStyles.Heading.Baseline(1.2f), innerW - 260f, TextAlignmentOptions.Left);
            detTitle.overflowMode = TextOverflowModes.Ellipsis;
            detNow = Ui.Label(det, "now", TextStyles.StatValue, 1f, -46f, 12f + TextStyles.StatValue.Baseline(1.2f), 240f, TextAlignmentOptions.Right);

            RectTransform x = Ui.TR(det, "x", 10f, 8f, RowH, RowH);
            Ui.Img(x, null, Palette.Clear).raycastTarget = true;
            Ui.Icon(x, "i", Icons.Get("x"), Palette.Ash, 0.5f, 0.5f, 0f, 0f, 12f);
            // The close button passes the current focus back to Focus, which toggles it off.
            x.gameObject.AddComponent<UIInputHandler>().m_onLeftClick = _ => { if (Plugin.Active) Focus((PlayerStatType)focus); };

            // Four chips share the inner width with three 10-unit gaps, which is the 30 subtracted
            // here.
            float chipW = (innerW - 30f) / 4f;
            for (int i = 0; i < 4; i++)
            {
                float gx = 14f + i * (chipW + 10f);
                chipName[i] = Ui.Label(det, "cn" + i, caption, 0f, gx, 46f + caption.Baseline(1.2f), chipW, TextAlignmentOptions.Left);
                chipName[i].overflowMode = TextOverflowModes.Ellipsis;
                chipValue[i] = Ui.Label(det, "cv" + i, TextStyles.TipTitle, 0f, gx, 66f + TextStyles.TipTitle.Baseline(1.2f), chipW, TextAlignmentOptions.Left);
                chipValue[i].overflowMode = TextOverflowModes.Ellipsis;
            }

            var graphRect = Ui.TL(det, "graph", 14f, 112f, innerW, 120f);
            graph = graphRect.gameObject.AddComponent<LineGraph>();
            graph.color = Palette.Gold;
            graph.raycastTarget = false;
            axMax = Ui.Label(det, "amax", small, 0f, 20f, 114f + small.Baseline(1.1f), 200f, TextAlignmentOptions.Left);
            axMin = Ui.Label(det, "amin", small, 0f, 20f, 232f - small.Size * 1.2f + small.Baseline(1.1f), 200f, TextAlignmentOptions.Left);
            axFirst = Ui.Label(det, "afirst", small, 0f, 14f, 238f + small.Baseline(1.1f), innerW * 0.5f, TextAlignmentOptions.Left);
            axNow = Ui.Label(det, "anow", small, 1f, -14f, 238f + small.Baseline(1.1f), innerW * 0.5f, TextAlignmentOptions.Right);

            detInfo = Ui.Label(det, "info", small, 0f, 14f, 256f + small.Baseline(1.1f), innerW, TextAlignmentOptions.Left);
            detEmpty = Ui.Label(det, "empty", small, 0f, 14f, 160f + small.Baseline(1.1f), innerW, TextAlignmentOptions.Center);
            foreach (TextMeshProUGUI t in new[] { axMax, axMin, axFirst, axNow, detInfo, detEmpty })
                t.color = Palette.Ash;
        }

        private void Detail(PlayerStatType stat)
        {
            EnsureDetail();
            int i = (int)stat;
            // i indexes each history sample's V array for this stat.
            char kind = StatsTable.KindOf(stat);
            float now = StatHistory.Current(stat);
            // DateTime ticks are 100 ns, so 10^7 per second times 3600 gives one hour.
            const long Hour = 60L * 60L * 10000000L;

            det.gameObject.SetActive(true);
            // The panel is placed at the current cursor, under the deck and hint.
            det.anchoredPosition = new Vector2(0f, -y);
            detTop = y;
            detBottom = y + DetH;
            detTitle.text = Loc.StatProgress + ": " + Loc.StatName(stat);
            detNow.text = Format(now, kind);

            {
                long[] ranges = { Hour, 24L * Hour, 168L * Hour, 0L };
                string[] caps = { Loc.StatLast1h, Loc.StatLast24h, Loc.StatLast7d, Loc.StatSinceFirst };
                for (int k = 0; k < 4; k++)
                {
                    chipName[k].text = caps[k].ToUpperInvariant();
                    // A range of 0 stands for since-first and is widened to a span no history can
                    // exceed.
                    long span = ranges[k] == 0L ? long.MaxValue / 2 : ranges[k];
                    float d = StatHistory.Delta(stat, span, out _);
                    // With no history at all the chip shows "-". A positive gain gets a leading
                    // "+", and anything else shows a formatted zero in grey.
                    chipValue[k].text = StatHistory.All.Count == 0 ? "-" : d > 0f ? "+" + Format(d, kind) : Format(0f, kind);
                    chipValue[k].color = d > 0f ? Palette.Gold : Palette.Ash;
                }
            }

            var all = StatHistory.All;
            int n = all.Count;
            long now_ = DateTime.UtcNow.Ticks;
            long first = n > 0 ? all[0].Real : now_;
            // The range starts at the live value so the final point at the present always fits
            // between lo and hi.
            float lo = now;
            float hi = now;
            for (int k = 0; k < n; k++)
            {
                lo = Mathf.Min(lo, all[k].V[i]);
                hi = Mathf.Max(hi, all[k].V[i]);
            }

            if (hi - lo < 0.0001f)
                hi = lo + 1f; // flat line: avoid a zero divide
            // Time is normalised from the first sample to now; the Max keeps the divisor at least
            // 1 tick.
            long span2 = Math.Max(1L, now_ - first);

            // At most MaxPoints samples are drawn; longer histories are decimated, keeping the last sample.
            int step = Mathf.Max(1, Mathf.CeilToInt(n / (float)MaxPoints));
            pts.Clear();
            for (int k = 0; k < n; k += step)
                pts.Add(new Vector2((float)(all[k].Real - first) / span2, (all[k].V[i] - lo) / (hi - lo)));
            if (n > 0 && (n - 1) % step != 0)
                pts.Add(new Vector2((float)(all[n - 1].Real - first) / span2, (all[n - 1].V[i] - lo) / (hi - lo)));
            pts.Add(new Vector2(1f, (now - lo) / (hi - lo))); // always run to the present value

            bool any = n >= 1;
            // Without history the graph is cleared and the empty note shows instead of the axis
            // labels.
            graph.Set(any ? pts : new List<Vector2>());
            detEmpty.text = any ? "" : Loc.StatNoHistory;
            axMax.text = any ? Format(hi, kind) : "";
            axMin.text = any ? Format(lo, kind) : "";
            axFirst.text = any ? Local(first) : "";
            axNow.text = any ? Loc.StatNow : "";
            detInfo.text = string.Format(Loc.StatRecords, n, n > 0 ? Local(first) : "-");
            // Advancing the cursor makes the groups start below the chart.
            y += DetH + SectionGap;
        }

        // Rebuilds the layout and returns to the top.
        public void Refresh()
        {
            // Unlike pin and focus changes, this does not keep the scroll position.
            Rebuild(keep: false);
        }

        // The panel is one axis, so only the Y coordinate remembers the view - but a freshly refreshed
        // panel returns to the top rather than to coordinates that belonged to an older layout.
        private void Rebuild(bool keep, bool reveal = false)
        {
            // The old offset is saved before the layout is cleared so a kept view can be restored
            // and clamped to the new height.
            float mem = box.Offset;
            data.Clear();
            y = 0f;
            LoadPins();
            // The history calls come before Detail, which reads StatHistory.
            StatHistory.Ensure();
            StatHistory.Take(false);
            if (hint == null)
            {
                TextStyle legend = TextStyles.Legend;
                hint = Ui.Label(box.Content, "hint", legend, 0f, 2f, legend.Baseline(1.2f), w, TextAlignmentOptions.Left);
                hint.color = Palette.Ash;
            }

            // Without a game instance or profile only the deck is hidden and the layout stays
            // empty.
            PlayerProfile player = Game.instance ? Game.instance.GetPlayerProfile() : null;
            if (det)
                det.gameObject.SetActive(false);

            if (player != null)
            {
                PlayerProfile.PlayerStats s = player.m_playerStats[0];

                // First the deck.  The values are read now, so a pinned card follows its live counter.
                float CW = (w - 36f) / 4f;
                // Cards left over from a larger deck are hidden before the current pins are laid
                // out.
                for (int k = 0; k < cards.Count; k++)
                    cards[k].Root.gameObject.SetActive(k < pins.Count);
                for (int k = 0; k < pins.Count; k++)
                {
                    Card c = GetCard(k);
                    PlayerStatType stat = pins[k];
                    char kind = StatsTable.KindOf(stat);
                    float v = s.m_stats.TryGetValue(stat, out float t) ? t : 0f;
                    c.Stat = stat;
                    c.Root.gameObject.SetActive(true);
                    c.Root.anchoredPosition = new Vector2((k % 4) * (CW + StatsPanel.CardGap), -(k / 4) * (StatsPanel.CardH + StatsPanel.CardGap));
                    c.Root.sizeDelta = new Vector2(CW, StatsPanel.CardH);
                    c.Value.rectTransform.sizeDelta = new Vector2(CW - RowH, c.Value.rectTransform.sizeDelta.y);
                    c.Name.rectTransform.sizeDelta = new Vector2(CW - RowH, c.Name.rectTransform.sizeDelta.y);
                    c.Value.text = Format(v, kind);
                    c.Name.text = Loc.StatName(stat).ToUpperInvariant();
                    // The focused stat's card gets a warm tint instead of plain white.
                    c.Bg.color = focus == (int)stat ? new Color(1f, 0.92f, 0.7f, 1f) : Color.white;
                }

                // Rows are rounded up, so 5 pins take two rows; with no pins the deck adds no
                // height.
                int rows = (pins.Count + 3) / 4;
                y = rows * (StatsPanel.CardH + StatsPanel.CardGap);
                // The hint sits just above the cursor, and the 24 added below reserves its line.
                hint.rectTransform.anchoredPosition = new Vector2(2f, -(y - 6f + 2f));
                hint.text = Loc.StatHint;
                y += 24f;

                if (focus >= 0)
                    Detail((PlayerStatType)focus);

                // The fixed stats, in StatsTable's group order, skipping those still at zero.
                StatsTable.Group[] groups = StatsTable.Groups;
                for (int g = 0; g < groups.Length; g++)
                {
                    var cat = groups[g];
                    int count = 0;
                    // This counting pass and the fill lambda use the same test (present and
                    // positive), so index i in the lambda matches the count.
                    for (int n = 0; n < cat.Stats.Length; n++)
                        if (s.m_stats.TryGetValue(cat.Stats[n], out float v) && v > 0f)
                            count++;
                    StatsTable.Group local = cat;
                    Section(Loc.StatGroup(cat.Key), count, (i, d) =>
                    {
                        // Each entry rescans the group and takes the i-th stat that passes the
                        // filter.
                        int seen = 0;
                        for (int n = 0; n < local.Stats.Length; n++)
                        {
                            if (!s.m_stats.TryGetValue(local.Stats[n], out float v) || v <= 0f)
                                continue;
                            if (seen++ != i)
                                continue;
                            d.Has = true;
                            d.Stat = local.Stats[n];
                            d.Name = Loc.StatName(local.Stats[n]);
                            d.Focused = focus == (int)local.Stats[n];
                            d.Value = Format(v, local.Kinds[n]);
                            d.Pinned = pins.Contains(local.Stats[n]);
                            break;
                        }
                    });
                }

                FillPairs(Loc.StatGroupEnemies, s.m_enemyStats[0], localize: true);
                FillPairs(Loc.StatGroupPickups, s.m_itemPickupStats, localize: true);
                FillPairs(Loc.StatGroupCrafted, s.m_itemCraftStats, localize: true);
                FillPairs(Loc.StatGroupPickables, s.m_pickableStats, localize: true);
                FillPairs(Loc.StatGroupWorlds, s.m_knownWorlds, localize: false, time: true);
            }
            else
                for (int k = 0; k < cards.Count; k++)
                    cards[k].Root.gameObject.SetActive(false);

            // Every live object goes back to its pool before the index arrays are replaced,
            // because old indices no longer match the new data.
            for (int i = 0; i < cellOf.Length; i++)
                if (cellOf[i] != null)
                {
                    cellOf[i].Root.gameObject.SetActive(false);
                    freeCells.Push(cellOf[i]);
                }

            for (int i = 0; i < headOf.Length; i++)
                if (headOf[i] != null)
                {
                    headOf[i].Root.gameObject.SetActive(false);
                    freeHeads.Push(headOf[i]);
                }

            cellOf = new Cell[data.Count];
            headOf = new Head[data.Count];
            // The trailing SectionGap from the last section is not counted in the content height.
            box.SetContentHeight(Mathf.Max(0f, y - SectionGap));
            if (!keep)
                box.ScrollTop();
            else
            {
                // The restored offset is clamped to the new maximum. With y 1012 and a 400-high
                // view the maximum is 600, so a saved 800 becomes 600.
                box.Content.anchoredPosition = new Vector2(0f, Mathf.Min(mem, Mathf.Max(0f, y - SectionGap - box.Root.sizeDelta.y)));
                // After a focus change the chart is scrolled into view with an 8-unit margin.
                if (reveal && focus >= 0)
                    box.Reveal(detTop, detBottom, 8f);
            }

            // Forced, because the data changed even if the scroll offset did not.
            Virtualize(true);
        }

        /// <summary>
        /// A pooled section header: a title label plus a divider line.
        /// </summary>
        private sealed class Head
        {
            public RectTransform Root;
            public TextMeshProUGUI Name;
        }

        /// <summary>
        /// A pinned-stat tile; Stat is reassigned on each Rebuild and read by its click handlers.
        /// </summary>
        private sealed class Card
        {
            public RectTransform Root;
            public TextMeshProUGUI Value;
            public TextMeshProUGUI Name;
            public Image Bg;
            public PlayerStatType Stat;
            public bool Hover;
        }
    }
}
