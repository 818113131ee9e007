/*
 * Draws the in-game hover tooltip and, under it, an optional preview grid of the hovered
 * container's or smelter's contents. Tick runs every frame: it compares the hover text and source
 * label with the last ones and calls Build only on a change, so an unchanged hover costs no layout
 * work. Build splits the text into a name row, action rows (BuildLine turns keycap markup into
 * Keycap widgets) and "N Name" requirement chips, which LayoutReqs flows. The preview is laid out
 * by Layout, LayoutGrave or RefreshSmelter and refilled every eighth frame; FillPreview needs
 * Layout to have run first, since it reads _cols, _rows, _grave, _pack and the pooled cells. Rows,
 * texts, keys, chips and preview cells are pooled: unused ones are deactivated, not destroyed, and
 * idle frames pre-build more through WarmUp.
 */
using System;
using UnityEngine;
using UnityEngine.UI;
using TMPro;
using LanlaNia.Components;
using LanlaNia.Theme;
using LanlaNia.Inv;
using LanlaNia.Mods;
using LanlaNia.Core;
using LanlaNia.Net;
using System.Collections.Generic;
using HarmonyLib;
using System.Reflection;

namespace LanlaNia.Hud
{
    /// <summary>
    /// The in-game hover tooltip. The first line is the name; every further line is laid out on its own
    /// row, with keys coloured "[<color=yellow>…]" presented as keycaps and "N Name" lines as requirement chips.
    /// </summary>
    public sealed class HoverView
    {
        /// <summary>
        /// X and Y are passed as the root's offset, and Y also enters the available-height check in
        /// LayoutGrave. NameH and LineH are row heights, so action row i sits at NameH + i * LineH;
        /// for example, the third row (i = 2) sits at 24 + 2 * 24 = 72.
        /// </summary>
        private const float X = 22f, Y = 11f, NameH = 24f, LineH = 24f;
        private const int KeyH = 20;   // physical height, pre-scale (real pixels, like a button)
        private const float Gap = 6f;
        /// <summary>
        /// The preview grid pitch is SlotSize + SlotGap = 44, so n cells span n * 40 + (n - 1) * 4
        /// plus Pad on each side; eight columns give 20 + 320 + 28 = 368.
        /// </summary>
        private const int SlotSize = 40;
        private const float SlotGap = 4f;
        private const float Pad = 10f;
        /// <summary>
        /// PanelX and PanelY are the glass panel's margins around the text block: Build sizes the
        /// panel to the block plus twice each margin, and the preview shifts left by PanelX while
        /// the panel is on.
        /// </summary>
        private const float PanelX = 14f, PanelY = 9f, PanelGap = 8f;
        /// <summary>
        /// Both tag orders of the keycap markup are accepted. BuildLine takes whichever opener
        /// comes first in the rest of the line and then looks only for the closer of the same pair.
        /// </summary>
        private const string KeyOpen = "[<color=yellow><b>", KeyClose = "</b></color>]";
        private const string KeyOpen2 = "[<b><color=yellow>", KeyClose2 = "</color></b>]";

        /// <summary>Requirement chip height and the gap between chips.</summary>
        private const float ReqH = 26f, ReqGap = 6f;
        /// <summary>Row width after which requirement chips wrap to a new row.</summary>
        private const float ReqWrap = 420f;
        /// <summary>
        /// WarmSlots is how many preview cells WarmUp pre-builds; WarmRows bounds the row counts
        /// whose backgrounds it requests after that. CapH is the vertical space each grave caption
        /// takes before its cells.
        /// </summary>
        private const int WarmSlots = 168, WarmRows = 10;
        private const float CapH = 16f, SecGap = 8f;

        /// <summary>Localized item name -> first sprite of its icon set; rebuilt when the language changes.</summary>
        private static readonly Dictionary<string, Sprite> IconByName = new Dictionary<string, Sprite>(512);
        /// <summary>
        /// _iconLang is the Loc.Stamp value IconByName was built for, and a different stamp
        /// triggers a rebuild. _reqBg is a single sliced background shared by every chip and
        /// created on first use.
        /// </summary>
        private static string _iconLang;
        private static Sprite _reqBg;

        /// <summary>
        /// A pooled requirement chip: a skinned root with an optional icon, then the count and name
        /// labels laid side by side by Build.
        /// </summary>
        private sealed class Req
        {
            public RectTransform Root;
            public Image Icon;
            public TMPro.TextMeshProUGUI Count, Name;
        }
        /// <summary>
        /// A pooled action row. Its Texts and Keys lists grow on demand, and BuildLine hides the
        /// extras instead of removing them, so later lines reuse them.
        /// </summary>
        private sealed class Line
        {
            public RectTransform Root;
            public readonly List<TMPro.TextMeshProUGUI> Texts = new List<TMPro.TextMeshProUGUI>(2);
            public readonly List<Keycap> Keys = new List<Keycap>(2);
        }

        private readonly global::Hud _hud;
        private readonly RectTransform _root;
        private readonly CanvasGroup _group;
        private readonly TMPro.TextMeshProUGUI _name;
        /// <summary>
        /// _warmRows is the next row count whose preview background WarmUp requests; it starts at 1
        /// and counts upward.
        /// </summary>
        private readonly List<Line> _lines = new List<Line>(3);
        private int _warmRows = 1;

        /// <summary>
        /// _last is the decorated hover text the current layout was built from. Together with _src
        /// it is the change test that gates Build in Tick.
        /// </summary>
        string _last = "";

        /// <summary>The optional glass panel behind the name and action lines.</summary>
        private readonly RectTransform _panel;
        private readonly List<Req> _reqs = new List<Req>(8);
        private float _blockW, _blockH;
        /// <summary>
        /// _panelOn records Plugin.HoverPanel as of the last Build, and Tick rebuilds when the live
        /// setting differs. _visible and _prevOn are the target states of the tooltip and the
        /// preview.
        /// </summary>
        private bool _panelOn, _visible, _prevOn;
        /// <summary>
        /// The current fade levels. Each moves toward 0 or 1 in Tick, and its object is deactivated
        /// once it reaches 0.
        /// </summary>
        private float _alpha, _prevAlpha;
        private string _demoText;
        /// <summary>
        /// _hoverObj is the object the preview was last resolved for; _srcObj is the object whose
        /// source label is cached in _srcName.
        /// </summary>
        private GameObject _hoverObj, _srcObj;
        private readonly RectTransform _prev;
        private readonly CanvasGroup _prevGroup;
        private readonly Image _prevBg;
        /// <summary>
        /// _cont and _smelter are the current preview sources. After Tick resolves a hover at most
        /// one is set, because a smelter is looked up only when no previewable container was found.
        /// </summary>
        private Container _cont;
        private Smelter _smelter;
        /// <summary>
        /// _cols and _rows are the previewed inventory's width and height. _prevW and _prevH are
        /// the last applied preview size in whole pixels, so the size and background sprite are
        /// reassigned only when they change.
        /// </summary>
        private int _cols, _rows, _prevW, _prevH;
        private bool _grave;
        /// <summary>
        /// _smN is the number of smelter cells last laid out; -1 forces RefreshSmelter to lay out
        /// again on its next call.
        /// </summary>
        private int _smN = -1;
        /// <summary>
        /// _allowPrev is the preview permission seen last. A change re-resolves the preview even
        /// while the hovered object stays the same.
        /// </summary>
        private bool _allowPrev = true;

        /// <summary>
        /// _src is the source label shown under the block, or null. _srcLabel is created the first
        /// time Build needs it.
        /// </summary>
        private string _src;
        private TMPro.TextMeshProUGUI _srcLabel;
        /// <summary>
        /// _prevTop is the preview's distance below the root origin. It follows PreviewTop and is
        /// the landing spot of the slide-in. _hname replaces the first text line as the name when
        /// Tick finds the text has no name line.
        /// </summary>
        private float _prevTop;
        private string _hname, _srcName;

        /// <summary>
        /// The root pivots at its top-left, so rows, chips and preview extend downward from it via
        /// negative y. The root and the preview start inactive with alpha 0, so the first Tick that
        /// has text fades them in.
        /// </summary>
        public HoverView(RectTransform parent, global::Hud hud)
        {
            _hud = hud;
            _root = Ui.Center(parent, "hover", X, Y, 400, 100);
            _root.pivot = new Vector2(0, 1);
            _group = Ui.Group(_root);
            _group.alpha = 0;
            _panel = Ui.TL(_root, "panel", -PanelX, -PanelY, 100, 100);
            Ui.Panel(_panel, Skin.Sliced(48, Styles.Glass78), Styles.Glass78, false);
            var ns = TextStyles.HoverName;
            // The y offset centres one 1.3-line-height line of the style inside the NameH row and
            // then adds the style's baseline, so the glyphs sit mid-row at any font size.
            _name = Ui.Label(_root, "n", ns, 0, 0, (NameH - ns.Size * 1.3f) * .5f + ns.Baseline(1.3f), 600, TextAlignmentOptions.TopLeft);
            _name.richText = true;
            _prev = Ui.TL(_root, "prev", 0, 0, 100, 100);
            _prevGroup = Ui.Group(_prev);
            _prevGroup.alpha = 0;
            // The background starts with no sprite; each layout assigns one sliced to the
            // preview's pixel height.
            _prevBg = Ui.Panel(_prev, null, Styles.Glass78, false);   // sprite per content height, set in Layout
            _prev.gameObject.SetActive(false);
            _root.gameObject.SetActive(false);
        }

        /// <summary>
        /// Returns pooled row i, creating it at NameH + i * LineH on first use. Rows are only ever
        /// appended, so row i keeps its position; Build asks for consecutive indices starting at 0.
        /// </summary>
        private Line GetLine(int i)
        {
            if (i < _lines.Count)
            {
                var ln = _lines[i];
                if (!ln.Root.gameObject.activeSelf) ln.Root.gameObject.SetActive(true);   // pooled: Build reactivates in place without re-parenting
                return ln;
            }
            var l = new Line();
            l.Root = Ui.TL(_root, "l" + i, 0, NameH + i * LineH, 600, LineH);
            _lines.Add(l);
            return l;
        }

        /// <summary>
        /// Returns text part i of a row, creating a rich-text label with the action style the first
        /// time. BuildLine sets its x, and the y stays the row-centring offset given here.
        /// </summary>
        private TMPro.TextMeshProUGUI GetText(Line l, int i)
        {
            if (i < l.Texts.Count)
            { var t1 = l.Texts[i]; if (!t1.gameObject.activeSelf) t1.gameObject.SetActive(true); return t1; }
            var s = TextStyles.HoverAction;
            var t = Ui.Label(l.Root, "t" + i, s, 0, 0, (LineH - s.Size * 1.3f) * .5f + s.Baseline(1.3f), 600, TextAlignmentOptions.TopLeft); t.richText = true;
            l.Texts.Add(t);
            return t;
        }

        /// <summary>
        /// Returns keycap i of a row, creating it vertically centred in the row on first use.
        /// BuildLine sets its x and reads its width back from sizeDelta.
        /// </summary>
        private Keycap GetKey(Line l, int i)
        {
            if (i < l.Keys.Count)
            { var k1 = l.Keys[i]; if (!k1.Root.gameObject.activeSelf) k1.Root.gameObject.SetActive(true); return k1; }
            var k = new Keycap(l.Root, "k" + i, KeyH, X, Gap, Styles.Key, TextStyles.HoverKey);
            Ui.Place(k.Root, 0, .5f, 0, 0, X, KeyH);
            l.Keys.Add(k);
            return k;
        }

        /// <summary>Plain display text without colour tags (what actually renders measured).</summary>
        private static string Strip(string s)
        {
            if (s.IndexOf('<') < 0) return s;
            var sb = new System.Text.StringBuilder(s.Length);
            bool tag = false;
            for (int i = 0; i < s.Length; i++)
            {
                char c = s[i];
                if (c == '<') { tag = true; continue; }
                if (c == '>') { tag = false; continue; }
                if (!tag) sb.Append(c);
            }
            return sb.ToString();
        }

        /// <summary>Strict "N Name" — one leading count, single separator space, rest verbatim
        /// (a second number stays in the displayed name).</summary>
        private static bool ParseReq(string line, out int count, out string name)
        {
            count = 0; name = null;
            string t = Strip(line).Trim();
            int i = 0;
            while (i < t.Length && char.IsDigit(t[i])) i++;
            if (i == 0 || i >= t.Length || t[i] != ' ') return false;
            name = t.Substring(i + 1).Trim();
            if (name.Length == 0) return false;
            count = int.Parse(t.Substring(0, i));
            return true;
        }

        /// <summary>Icon of the item whose localized name is <paramref name="name"/>, or null.</summary>
        private static Sprite IconFor(string name)
        {
            string lang = Loc.Stamp;
            if (lang != _iconLang)
            {
                _iconLang = lang;
                IconByName.Clear();
                var db = ObjectDB.instance;
                if (db != null)
                {
                    for (int i = 0; i < db.m_items.Count; i++)
                    {
                        // Entries that are null or have no ItemDrop are skipped, and so are items
                        // whose shared data has no icons.
                        var drop = db.m_items[i] ? db.m_items[i].GetComponent<ItemDrop>() : null;
                        if (drop && drop.m_itemData.m_shared.m_icons != null && drop.m_itemData.m_shared.m_icons.Length != 0)
                        {
                            string key = Localization.instance.Localize(drop.m_itemData.m_shared.m_name);
                            if (!IconByName.ContainsKey(key)) IconByName[key] = drop.m_itemData.m_shared.m_icons[0];
                        }
                    }
                }
            }
            Sprite icon;
            return IconByName.TryGetValue(name, out icon) ? icon : null;
        }

        /// <summary>
        /// Returns pooled chip i, building its background, icon, count and name on first use. The
        /// chips are parented to the root itself, and LayoutReqs places them after Build has sized
        /// each one.
        /// </summary>
        private Req GetReq(int i)
        {
            if (i < _reqs.Count)
            { var r1 = _reqs[i]; if (!r1.Root.gameObject.activeSelf) r1.Root.gameObject.SetActive(true); return r1; }
            if (_reqBg == null) _reqBg = Skin.Sliced((int)ReqH, Styles.Req);
            var r = new Req();
            r.Root = Ui.TL(_root, "rq" + i, 0, 0, 100, ReqH);
            Ui.Skinned(r.Root, _reqBg, Styles.Req.Pad, true);
            r.Icon = Ui.Icon(r.Root, "i", null, Color.white, 0, .5f, 5, 0, CapH);
            r.Icon.preserveAspect = true;
            var cs = TextStyles.ReqCountSmall;
            // The count starts at x = 25 to leave room for the icon; Build moves it to 8 when the
            // chip has no icon.
            r.Count = Ui.Label(r.Root, "c", cs, 0, 25, (ReqH - cs.Size * 1.2f) * .5f + cs.Baseline(1.2f), 60, TextAlignmentOptions.TopLeft);
            var ns = TextStyles.ReqNameSmall;
            r.Name = Ui.Label(r.Root, "n", ns, 0, 25, (ReqH - ns.Size * 1.3f) * .5f + ns.Baseline(1.3f), 300, TextAlignmentOptions.TopLeft);
            _reqs.Add(r);
            return r;
        }

        /// <summary>Flows the first <paramref name="count"/> chips from <paramref name="top"/>, wrapping at
        /// <see cref="ReqWrap"/>; widens <paramref name="w"/> as needed and returns the bottom of the block.</summary>
        private float LayoutReqs(int count, float top, ref float w)
        {
            float x = 0, y = top;
            for (int i = 0; i < count; i++)
            {
                var r = _reqs[i];
                float rw = r.Root.sizeDelta.x;
                // With three chips 150 wide, the first goes at x = 0 and the second at 156. The
                // third would end at 462 > 420, so it starts a new row at x = 0, y + 32. The x > 0
                // test keeps a single chip wider than ReqWrap from leaving an empty row before it.
                if (x > 0 && x + rw > ReqWrap) { x = 0; y += ReqH + ReqGap; }
                r.Root.anchoredPosition = new Vector2(x, -y);
                x += rw + ReqGap;
                if (x - ReqGap > w) w = x - ReqGap;
            }
            return count > 0 ? y + ReqH + 4f : top;
        }

        /// <summary>True when the first line is empty once tags are stripped (no name line).</summary>
        private static bool NoHead(string text)
        {
            int nl = text.IndexOf('\n');
            return nl >= 0 && Strip(text.Substring(0, nl)).Trim().Length == 0;
        }

        /// <summary>Nothing resolved (raw token / empty).</summary>
        private static bool Missing(string s) { return string.IsNullOrEmpty(s) || s[0] == '[' || s[0] == '$'; }

        /// <summary>First line = name, the rest = the action lines, each tallied for the panel width.</summary>
        private void Build(string text)
        {
            int nl = text.IndexOf('\n');
            bool renamed = _hname != null;
            string head = renamed ? _hname : (nl < 0 ? text : text.Substring(0, nl));
            _name.text = head;
            float w = Ui.Measure(_name, head).x;
            // from = -1 means a single line with no name override, so there is no body. With an
            // override, from = 0, and the original first line (for example a keycap line starting
            // with '[') is laid out as an action row.
            int li = 0, ri = 0, from = renamed ? 0 : (nl < 0 ? -1 : nl + 1);
            // Allowing from == text.Length lets a trailing newline produce an empty last segment,
            // which the to > from tests then skip.
            while (from >= 0 && from <= text.Length)
            {
                int end = text.IndexOf('\n', from);
                int to = end < 0 ? text.Length : end;
                // The first nine characters are compared ordinally, and the skip applies only
                // while a container preview is set. Tick rebuilds when _cont changes, so the line
                // returns once the preview goes away.
                if (to > from && string.CompareOrdinal(text, from, "Contents:", 0, 9) == 0 && _cont)
                { from = end < 0 ? -1 : end + 1; continue; }   // placeholder: the grid is the contents
                if (to > from)
                {
                    string raw = text.Substring(from, to - from);
                    // Lines made only of markup or whitespace take no row.
                    if (Strip(raw).Trim().Length == 0)
                    { from = end < 0 ? -1 : end + 1; continue; }
                    int rq; string rname;
                    if (ParseReq(raw, out rq, out rname))
                    {
                        var r = GetReq(ri++);
                        var ico = IconFor(rname);
                        r.Icon.sprite = ico; r.Icon.enabled = ico != null;
                        // icon cell only exists when there IS an icon
                        float cx = ico != null ? 25f : 8f;
                        r.Count.rectTransform.anchoredPosition = new Vector2(cx, r.Count.rectTransform.anchoredPosition.y);
                        r.Count.text = rq.ToString();
                        float cw = Ui.Measure(r.Count, r.Count.text).x;
                        r.Name.rectTransform.anchoredPosition = new Vector2(cx + cw + 5f, r.Name.rectTransform.anchoredPosition.y);
                        r.Name.text = rname;
                        // Chip width is the icon cell, the count, a 5-unit gap, the name and 9
                        // units of right padding, rounded up. With an icon, a count 10 wide and a
                        // name 40 wide: ceil(25 + 10 + 5 + 40 + 9) = 89.
                        r.Root.sizeDelta = new Vector2(Mathf.Ceil(cx + cw + 5f + Ui.Measure(r.Name, rname).x + 9f), ReqH);
                    }
                    else
                    {
                        float used = BuildLine(GetLine(li++), text, from, to);
                        if (used > w) w = used;
                    }
                }
                from = end < 0 ? -1 : end + 1;
            }
            // Rows and chips beyond this build's count stay in their pools but are hidden. Each is
            // checked before SetActive so unchanged objects are not toggled again.
            for (int i = li; i < _lines.Count; i++) if (_lines[i].Root.gameObject.activeSelf) _lines[i].Root.gameObject.SetActive(false);   // unused pooled lines
            for (int i = ri; i < _reqs.Count; i++) if (_reqs[i].Root.gameObject.activeSelf) _reqs[i].Root.gameObject.SetActive(false);   // unused pooled chips

            // Chips start under the last action row, 4 units lower when there are any chips. A
            // name with two rows gives 24 + 2 * 24 + 4 = 76 as the chips' top.
            _blockH = LayoutReqs(ri, NameH + li * LineH + (ri > 0 ? 4f : 0f), ref w);

            // Source label under the block
            if (_srcLabel == null) { _srcLabel = Ui.Label(_root, "src", TextStyles.TipSmall, 0, 0, 0, 300, TextAlignmentOptions.TopLeft); _srcLabel.color = Palette.Rgba(169, 156, 134, .75f); }
            bool hasSrc = !string.IsNullOrEmpty(_src);
            _srcLabel.gameObject.SetActive(hasSrc);
            if (hasSrc)
            {
                var srcStyle = TextStyles.TipSmall;
                _srcLabel.text = "· " + _src;
                // The label's baseline sits 2 units below the block, and the block then grows by 2
                // plus one 1.2-line height so the panel and preview clear it.
                _srcLabel.rectTransform.anchoredPosition = new Vector2(0, -(_blockH + 2 + srcStyle.Baseline(1.2f) - srcStyle.Asc * srcStyle.Size));
                _blockH += 2 + srcStyle.Size * 1.2f;
                float mw = Ui.Measure(_srcLabel, _srcLabel.text).x;
                if (mw > w) w = mw;
            }
            // The width is rounded up once, here, so the panel and PreviewTop work from whole
            // units.
            _blockW = Mathf.Ceil(w);

            _panelOn = Plugin.HoverPanel.Value;
            if (_panel.gameObject.activeSelf != _panelOn) _panel.gameObject.SetActive(_panelOn);
            // The panel is resized only while it shows; a hidden panel keeps its last size until
            // the next Build with the panel on.
            if (_panelOn) _panel.sizeDelta = new Vector2(_blockW + PanelX * 2, _blockH + PanelY * 2);
        }

        /// <summary>Where the preview sits: under the text block, clear of the panel when that shows.</summary>
        private float PreviewTop { get { return _blockH + (_panelOn ? PanelY * 2 - 1 : 6); } }

        /// <summary>
        /// There are seven caption labels, one per grave section: 0 equipment, 1 quick, 2 quiver, 3
        /// backpack, 4 inventory, 5 action, 6 keys/wallet. Each is made in the preview on first
        /// request. Layout shows 0 and 1 for graves and hides all of them otherwise, and
        /// LayoutGrave toggles the rest.
        /// </summary>
        private TMPro.TextMeshProUGUI[] _caps = new TMPro.TextMeshProUGUI[7];
        private TMPro.TextMeshProUGUI Cap(int i)
        {
            if (_caps[i] != null) return _caps[i];
            var s = TextStyles.CardLabel;
            return _caps[i] = Ui.Label(_prev, "cap" + i, s, 0, Pad, s.Baseline(1.3f), 300, TextAlignmentOptions.TopLeft);
        }

        /// <summary>Ghost icon name for an equipment slot.</summary>
        private static string GhostOf(int slot)
        {
            switch (slot)
            {
                case 0: return "helmet";
                case 1: return "cape";
                case 2: return "tunic";
                case 3: return "belt";
                case 5: return "trinket";
                case 6: return "quiver";
                case 7: return "spark";
                case 8: return "bag";
                case 9: case 10: case 12: return "ring";
                case 11: return "pendant";
                default: return "pants";
            }
        }

        /// <summary>Idle frames pre-build preview cells, three at a time, then the backgrounds for
        /// growing row counts, so a first hover doesn't pay for them.</summary>
        private void WarmUp()
        {
            // The sprite returned here is not kept in this class; only the Skin.Sliced call is
            // made.
            if (_slots.Count >= WarmSlots)
            {
                Skin.Sliced(Mathf.RoundToInt(Pad * 2 + _warmRows * SlotSize + (_warmRows - 1) * SlotGap),
                    Styles.Glass78);                     // the border this many rows will need
                _warmRows++;
                return;
            }
            // The names and arguments match the cells Cell creates, so the pre-built cells are
            // used later as if Cell had made them.
            for (int k = 0; k < 3 && _slots.Count < WarmSlots; k++)
            { var c = new Slot(_prev, "s" + _slots.Count, 0, 0, SlotSize, 30, null, true); c.Root.gameObject.SetActive(false); _slots.Add(c); }
        }

        /// <summary>
        /// This single pool serves every layout. Index k maps to inventory cell k in row-major
        /// order, and a grave's backpack cells follow from _packBase.
        /// </summary>
        private readonly List<Slot> _slots = new List<Slot>(32);

        /// <summary>One preview cell, growing on demand (slots.Count only ever rises within a hover).</summary>
        private Slot Cell(int i, float x, float y)
        {
            while (_slots.Count <= i)
            { var c = new Slot(_prev, "s" + _slots.Count, 0, 0, SlotSize, 30, null, true); c.Root.gameObject.SetActive(false); _slots.Add(c); }
            var s = _slots[i];
            if (!s.Root.gameObject.activeSelf) s.Root.gameObject.SetActive(true);
            s.Root.anchoredPosition = new Vector2(x, -y);
            return s;
        }

        /// <summary>
        /// _pack is the backpack inventory shown in the grave preview, with its grid size and the
        /// index of its first cell in _slots. FillPreview compares these with the grave's current
        /// backpack to detect a change.
        /// </summary>
        private Inventory _pack; private int _packBase, _packCols, _packRows;

        /// <summary>The equipped backpack's inventory in a grave, or null.</summary>
        private static Inventory GravePack(Inventory inv)
        {
            if (!Backpacks.On) return null;
            // Returns the contents of the first item that carries the custom-data key and is a
            // backpack. It returns null when Backpacks is off or no such item exists.
            var items = inv.GetAllItems();
            for (int i = 0; i < items.Count; i++)
                if (items[i].m_customData.ContainsKey("talmevik.eq") && Backpacks.IsBackpack(items[i]))
                    return Backpacks.Contents(items[i]);
            return null;
        }

        /// <summary>Grave layout: inventory grid, equipment, quick, action, key/wallet and quiver rows, each
        /// under its caption, then the backpack grid below them or, when that would run off the screen,
        /// to the right of the grid.</summary>
        private void LayoutGrave(Inventory inv)
        {
            // gb comes from Pouch.GraveBase and sr from Slots.Tail, and the layout rows derive
            // from them. With gb = 10 and sr = 1: pr = 4 plain rows, inl = 5 as the quick row, 6
            // as the action row, keyRow = 7 and walRow = 8.
            int c = _cols, r = _rows;
            int gb = Pouch.GraveBase(inv), sr = Slots.Tail;
            int pr = gb - 5 - sr;
            int inl = gb - sr - 5 + 1, keyRow = inl + 2, walRow = inl + 3;
            const float sp = SlotSize + SlotGap;
            int cap = Slots.Cap;
            _pack = GravePack(inv);
            _packCols = _pack != null ? _pack.GetWidth() : 0; _packRows = _pack != null ? _pack.GetHeight() : 0;
            // backpack cells are indexed after the grave's own cells
            _packBase = c * r;
            // 20 is twice Pad, so with c = 8 the grave grid is 20 + 8 * 44 - 4 = 368 wide. That is
            // also the x where a side-placed backpack begins.
            float packGridW = 20 + c * sp - SlotGap;
            float y = Pad;
            int shown = c * r;
            var all = inv.GetAllItems();
            // Every pooled cell is hidden first, because each section activates only the cells it
            // places.
            for (int k = 0; k < _slots.Count; k++) if (_slots[k].Root.gameObject.activeSelf) _slots[k].Root.gameObject.SetActive(false);
            // occupied cells of the grave's grid
            var occ = new bool[shown];
            for (int i = 0; i < all.Count; i++)
            {
                var gp = all[i].m_gridPos;
                if (gp.x >= 0 && gp.x < c && gp.y >= 0 && gp.y < r) occ[gp.y * c + gp.x] = true;
            }

            // The caption's y subtracts the style's baseline minus its ascent, so the text's top
            // lands at y; the other captions repeat this formula.
            var invCap = Cap(4); invCap.gameObject.SetActive(true);
            invCap.text = Loc.Inventory;
            invCap.rectTransform.anchoredPosition = new Vector2(Pad, -y - (TextStyles.CardLabel.Baseline(1.3f) - TextStyles.CardLabel.Asc * TextStyles.CardLabel.Size));
            y += CapH;
            int gridN = 0;
            for (int row = 0; row < pr; row++)
                for (int col = 0; col < c; col++)
                {
                    int idx = row * c + col;
                    // gridN records the last row that produced a cell, so rows entirely past
                    // Slots.Cap and empty take no height.
                    if (idx >= cap && !occ[idx]) continue;   // cells past the slot cap show only when occupied
                    Slot s = Cell(idx, Pad + col * sp, y + row * sp);
                    s.Ghost(null, 0, Color.white); s.ClearKey();
                    gridN = row + 1;
                }
            // With three visible rows, y advances by 3 * 44 - 4 + 8 = 136.
            y += gridN * sp - SlotGap + 8;

            // Equipment slots, wrapping at the grid width
            var gearCap = Cap(0);
            gearCap.text = Loc.Equipment;
            gearCap.rectTransform.anchoredPosition = new Vector2(Pad, -y - (TextStyles.CardLabel.Baseline(1.3f) - TextStyles.CardLabel.Asc * TextStyles.CardLabel.Size));
            y += CapH;
            float x = Pad;
            int gi = 0;
            // Body slots 0 to 12 that Slots.Shown allows are placed in one run that wraps after c
            // cells. Each cell index comes from the slot's Slots.SlotCell position with its row
            // shifted by gb - r.
            for (int bp = 0; bp < 13; bp++) if (Slots.Shown(bp) && bp != 13 && bp != 14)
                {
                    if (gi == c) { gi = 0; x = Pad; y += sp; }
                    var p = Slots.SlotCell(inv, bp);
                    int idx = (p.y + gb - r) * c + p.x;
                    var c0 = Cell(idx, x, y);
                    c0.Ghost(Icons.Get(GhostOf(bp)), 20, Palette.Brass30);
                    c0.ClearKey();
                    x += sp; gi++;
                }
            // Occupied cells of the row after the key row stay visible
            for (int col = 0; col < c; col++)
            {
                // Occupied cells of the row after the key row continue the same wrapped run right
                // after the equipment cells.
                if (walRow >= 0 && walRow < r && occ[walRow * c + col])
                {
                    if (gi == c) { gi = 0; x = Pad; y += sp; }
                    Slot c0s = Cell(walRow * c + col, x, y);
                    c0s.Ghost(null, 0, Color.white); c0s.ClearKey();
                    x += sp; gi++;
                }
            }

            // The quick row shows at least Slots.QuickCount cells and extends to the rightmost
            // occupied column other than 7. QuickCount 4 with an item in column 5 gives 6 cells.
            int qMax = Slots.QuickCount;
            for (int col = qMax; col < c; col++) if (occ[inl * c + col] && col != 7) qMax = col + 1;
            if (qMax > 0)
            {
                y += sp - SlotGap + 8;
                var qk = Cap(1); qk.gameObject.SetActive(true);
                qk.text = Loc.QuickSlots;
                qk.rectTransform.anchoredPosition = new Vector2(Pad, -y - (TextStyles.CardLabel.Baseline(1.3f) - TextStyles.CardLabel.Asc * TextStyles.CardLabel.Size));
                y += CapH;
                x = Pad;
                for (int col = 0; col < qMax; col++)
                {
                    Slot c0q = Cell(inl * c + col, x, y);
                    c0q.Ghost(Icons.Get("fork"), 18, Palette.Brass30);
                    c0q.ClearKey();
                    x += sp;
                }
            }
            else if (_caps[1] != null) _caps[1].gameObject.SetActive(false);

            // The action row follows the same rule as the quick row, one grid row lower and with
            // its own ghost icon.
            int aMax = Slots.ActionCount;
            for (int col = aMax; col < c; col++) if (occ[(inl + 1) * c + col] && col != 7) aMax = col + 1;
            if (aMax > 0)
            {
                y += sp - SlotGap + 8;
                var ac = Cap(5); ac.gameObject.SetActive(true);
                ac.text = Loc.ActionSlots;
                ac.rectTransform.anchoredPosition = new Vector2(Pad, -y - (TextStyles.CardLabel.Baseline(1.3f) - TextStyles.CardLabel.Asc * TextStyles.CardLabel.Size));
                y += CapH;
                x = Pad;
                for (int col = 0; col < aMax; col++)
                {
                    Slot c0q = Cell((inl + 1) * c + col, x, y);
                    c0q.Ghost(Icons.Get("grab"), 18, Palette.Brass30);
                    c0q.ClearKey();
                    x += sp;
                }
            }
            else if (_caps[5] != null) _caps[5].gameObject.SetActive(false);

            // keyMax starts from Slots.KeyCount and is raised to cover an occupied cell in the key
            // row's first two columns. keysOn then ends up true exactly when at least one key cell
            // will show.
            bool keysOn = Slots.KeysOn;
            int keyMax = Slots.KeyCount;
            for (int i = 0; i < 2; i++) if (occ[keyRow * c + i]) keyMax = Mathf.Max(keyMax, i + 1);
            keysOn = keyMax > 0;
            // The wallet cell, column 2 of the key row, shows when the wallet is enabled or when
            // that cell holds an item.
            bool walOn = Slots.WalletOn || occ[keyRow * c + 2];
            bool stray = false;
            // Any occupied cell in rows gb and below counts as stray and is shown at the end of
            // this section with no ghost icon.
            for (int cell = gb * c; cell < shown; cell++) stray |= occ[cell];   // occupied cells past the grave's base rows
            if (keysOn || walOn || stray)
            {
                y += sp - SlotGap + 8;
                var kyCap = Cap(6); kyCap.gameObject.SetActive(true);
                // Keys together with a wallet or stray cells take the combined caption; keys alone
                // take the key caption; anything else takes the wallet caption.
                kyCap.text = keysOn && (walOn || stray) ? Loc.KeysWallet : keysOn ? Loc.OptKeySlots : Loc.WalletSlot;
                kyCap.rectTransform.anchoredPosition = new Vector2(Pad, -y - (TextStyles.CardLabel.Baseline(1.3f) - TextStyles.CardLabel.Asc * TextStyles.CardLabel.Size));
                y += CapH;
                x = Pad;
                int col = 0;
                // putKey shares col, x and y with the enclosing method and wraps after c cells. A
                // null ghost gives a plain cell with no icon.
                void putKey(int idx, string ghost)
                {
                    if (col == c) { col = 0; x = Pad; y += sp; }
                    Slot s = Cell(idx, x, y);
                    s.Ghost(ghost != null ? Icons.Get(ghost) : null, 18, ghost != null ? Palette.Brass30 : Color.white);
                    s.ClearKey();
                    x += sp; col++;
                }
                for (int k = 0; k < keyMax; k++) putKey(keyRow * c + k, "key");
                if (walOn) putKey(keyRow * c + 2, "coins");
                for (int cell = gb * c; cell < shown; cell++) if (occ[cell]) putKey(cell, null);
            }
            else if (_caps[6] != null) _caps[6].gameObject.SetActive(false);

            // Quiver slots
            if (sr > 0)
            {
                // With quiver rows present, three arrow cells are drawn from row gb - 1 under
                // their own caption.
                y += sp - SlotGap + 8;
                var wd = Cap(2); wd.gameObject.SetActive(true);
                wd.text = Loc.QuiverSlots;
                wd.rectTransform.anchoredPosition = new Vector2(Pad, -y - (TextStyles.CardLabel.Baseline(1.3f) - TextStyles.CardLabel.Asc * TextStyles.CardLabel.Size));
                y += CapH;
                x = Pad;
                for (int k = 0; k < 3; k++) { Slot c0k = Cell((gb - 1) * c + k, x, y); c0k.Ghost(Icons.Get("arrow"), 18, Palette.Brass30); c0k.ClearKey(); x += sp; }
            }
            else if (_caps[2] != null) _caps[2].gameObject.SetActive(false);

            float bodyW = packGridW;
            float packH = CapH + _packRows * sp - SlotGap;
            // below is the preview's bottom if the backpack were stacked under everything else.
            // hhP is the height available to the preview: HudRoot.HalfH divided by the root
            // parent's x scale (at least 0.01), plus Y, minus PreviewTop. For example, 540 at
            // scale 1.5 gives 360 + 11 - PreviewTop.
            float below = y + sp - SlotGap + 8 + packH + Pad;   // bottom if the backpack were stacked below
            float scale = _root.parent ? _root.parent.localScale.x : 1;
            float hhP = HudRoot.HalfH / Mathf.Max(scale, 0.01f) + Y - PreviewTop;
            if (_pack != null && below > hhP && _packCols > 0)
            {
                // too tall to stack: the backpack goes to the right of the grid
                var bp = Cap(3); bp.gameObject.SetActive(true); bp.text = Loc.Backpack;
                // The side-placed backpack starts at x = packGridW, with its caption near the top.
                // Its cells begin at ReqH (26) so they clear that caption. The preview height is
                // then at least Pad + packH + Pad.
                bp.rectTransform.anchoredPosition = new Vector2(packGridW, -10 - (TextStyles.CardLabel.Baseline(1.3f) - TextStyles.CardLabel.Asc * TextStyles.CardLabel.Size));
                for (int row = 0; row < _packRows; row++)
                    for (int col = 0; col < _packCols; col++)
                    {
                        Slot c0b = Cell(_packBase + row * _packCols + col, packGridW + col * sp, ReqH + row * sp);
                        c0b.Ghost(null, 0, Color.white); c0b.ClearKey();
                    }
                // The body widens to the grave grid, then the backpack grid, then a right margin.
                bodyW = packGridW + _packCols * sp - SlotGap + Pad;
                y += sp - SlotGap + Pad;
                y = Mathf.Max(y, Pad + packH + Pad);
            }
            else if (_pack != null)
            {
                y += sp - SlotGap + 8;
                var bkCap = Cap(3); bkCap.gameObject.SetActive(true);
                bkCap.text = Loc.Backpack;
                bkCap.rectTransform.anchoredPosition = new Vector2(Pad, -y - (TextStyles.CardLabel.Baseline(1.3f) - TextStyles.CardLabel.Asc * TextStyles.CardLabel.Size));
                y += CapH;
                for (int row = 0; row < _packRows; row++)
                    for (int col = 0; col < _packCols; col++)
                    {
                        Slot c0b = Cell(_packBase + row * _packCols + col, Pad + col * sp, y + row * sp);
                        c0b.Ghost(null, 0, Color.white);
                        c0b.ClearKey();
                    }
                // When stacked, the width is the wider of the grave grid and the backpack grid.
                bodyW = Mathf.Max(packGridW, 20 + _packCols * sp - SlotGap);
                y += _packRows * sp - SlotGap + Pad;
            }
            else { if (_caps[3] != null) _caps[3].gameObject.SetActive(false); y += sp - SlotGap + Pad; }

            // Rounding to whole pixels keeps tiny float changes from reassigning the size and
            // background sprite.
            int ph = Mathf.RoundToInt(y), pw = Mathf.RoundToInt(bodyW);
            if (pw != _prevW || ph != _prevH)
            {
                _prevW = pw; _prevH = ph;
                _prev.sizeDelta = new Vector2(pw, ph);
                _prevBg.sprite = Skin.Sliced(ph, Styles.Glass78);
            }
        }

        /// <summary>Lays out one action line: plain text parts and keycaps for "[<color=yellow><b>key</b></color>]"
        /// in either tag order. Returns the line's width.</summary>
        private float BuildLine(Line l, string s, int from, int to)
        {
            float x = 0;
            int ti = 0, ki = 0, at = from;
            while (at < to)
            {
                int open = s.IndexOf(KeyOpen, at, to - at, StringComparison.Ordinal);
                int open2 = s.IndexOf(KeyOpen2, at, to - at, StringComparison.Ordinal);
                // The second tag order is used only when its opener comes strictly earlier than
                // the first order's, or when the first is absent.
                bool alt = open2 >= 0 && (open < 0 || open2 < open);
                if (alt) open = open2;
                int ol = alt ? KeyOpen2.Length : KeyOpen.Length;
                int close = open < 0 ? -1 : s.IndexOf(alt ? KeyClose2 : KeyClose, open + ol, to - open - ol, StringComparison.Ordinal);
                // With no closer, the whole remainder is text, and the loop then stops at the
                // close < 0 check below.
                int textEnd = close < 0 ? to : open;
                if (textEnd > at)
                {
                    string part = s.Substring(at, textEnd - at).Trim();
                    if (part.Length > 0)
                    {
                        var t = GetText(l, ti++);
                        t.text = part;
                        t.rectTransform.anchoredPosition = new Vector2(x, t.rectTransform.anchoredPosition.y);
                        x += Ui.Measure(t, part).x + Gap;
                    }
                }
                if (close < 0) break;
                string key = s.Substring(open + ol, close - open - ol);
                var k = GetKey(l, ki++);
                // Keys in the second tag order go through Strip before mapping; keys in the first
                // order are mapped as written.
                k.Set(KeyLabel(alt ? Strip(key) : key));
                k.Root.anchoredPosition = new Vector2(x, 0);
                x += k.Root.sizeDelta.x + Gap;
                at = close + (alt ? KeyClose2.Length : KeyClose.Length);
            }
            for (int i = ti; i < l.Texts.Count; i++) if (l.Texts[i].gameObject.activeSelf) l.Texts[i].gameObject.SetActive(false);
            for (int i = ki; i < l.Keys.Count; i++) if (l.Keys[i].Root.gameObject.activeSelf) l.Keys[i].Root.gameObject.SetActive(false);
            // The trailing gap after the last part is removed. A line with no parts returns -Gap,
            // which never widens the block.
            return x - Gap;
        }

        /// <summary>Physical key label; combinations ("A+B") are mapped part by part.</summary>
        private static string KeyLabel(string raw)
        {
            if (raw.IndexOf('+') < 0) return Plugin.PhysicalKey(raw.Trim());
            string[] parts = raw.Split('+');
            for (int i = 0; i < parts.Length; i++) parts[i] = Plugin.PhysicalKey(parts[i].Trim());
            return string.Join("+", parts);
        }

        /// <summary>
        /// When the container's guard-stone flag is set, a protected area that denies access blocks
        /// the preview. Otherwise the container's own access check for the local player's ID
        /// decides. Both are read through the reflection handles declared below.
        /// </summary>
        private static bool Previewable(Container c)
        {
            if (GuardStone.Invoke(c))
                if (!PrivateArea.CheckAccess(c.transform.position, 0, false, false)) return false;
            return CheckAccess.Invoke(c, Game.instance.GetPlayerProfile().GetPlayerID());
        }

        /// <summary>
        /// Reads the grid size and decides whether this is a grave, which holds only for a
        /// TombStone whose inventory Slots.Ready accepts. Graves go to LayoutGrave, and anything
        /// else gets a uniform row-major grid. A 5 by 2 chest gives 20 + 200 + 16 = 236 by 20 + 80
        /// + 4 = 104 pixels.
        /// </summary>
        private void Layout(Container c)
        {
            var inv = c.GetInventory();
            _cols = inv.GetWidth();
            _rows = inv.GetHeight();
            // Graves lay out through the slot map; other containers get a uniform grid
            _grave = c.GetComponent<TombStone>() != null && Slots.Ready(inv);
            // Grave captions 0 and 1 show only for graves, and all captions hide for other
            // containers; LayoutGrave turns on the others it uses.
            for (int k = 0; k < _caps.Length; k++) if (_caps[k] != null) _caps[k].gameObject.SetActive(_grave && k < 2);
            _pack = null;
            if (_grave) { LayoutGrave(inv); return; }
            int w = Mathf.RoundToInt(Pad * 2 + _cols * SlotSize + (_cols - 1) * SlotGap);
            int h = Mathf.RoundToInt(Pad * 2 + _rows * SlotSize + (_rows - 1) * SlotGap);
            if (w != _prevW || h != _prevH)
            {
                _prevW = w; _prevH = h;
                _prev.sizeDelta = new Vector2(w, h);
                _prevBg.sprite = Skin.Sliced(h, Styles.Glass78);
            }

            // Cell k sits at column k % _cols and row k / _cols, the same row-major order
            // FillPreview uses to place items.
            int n = _cols * _rows;
            for (int k = 0; k < n; k++)
            {
                int i = k % _cols, j = k / _cols;
                Slot s = Cell(k, Pad + i * (SlotSize + SlotGap), Pad + j * (SlotSize + SlotGap));
                s.Ghost(null, 0, Color.white);
                s.ClearKey();
            }
            // A previous container had more slots: hide the extras
            for (int k = n; k < _slots.Count; k++) if (_slots[k].Root.gameObject.activeSelf) _slots[k].Root.gameObject.SetActive(false);
        }

        /// <summary>Copy of an item's shared data with its stack size set to <paramref name="max"/>, so a
        /// preview stack shows against the station's capacity. Copies are cached per (shared, cap).</summary>
        private static readonly Dictionary<ItemDrop.ItemData.SharedData, Dictionary<int, ItemDrop.ItemData.SharedData>> CappedShared =
            new Dictionary<ItemDrop.ItemData.SharedData, Dictionary<int, ItemDrop.ItemData.SharedData>>(8);
        /// <summary>
        /// Returns the original when the cap already matches. Otherwise it returns a cached copy
        /// made by MemberwiseClone, a shallow copy, so reference fields stay shared with the
        /// original while m_maxStackSize differs. The cache is keyed by the original object and
        /// then the cap, so each refresh reuses one copy per pair.
        /// </summary>
        private static ItemDrop.ItemData.SharedData Capped(ItemDrop.ItemData.SharedData shared, int max)
        {
            if (shared.m_maxStackSize == max) return shared;
            Dictionary<int, ItemDrop.ItemData.SharedData> by;
            if (!CappedShared.TryGetValue(shared, out by)) CappedShared[shared] = by = new Dictionary<int, ItemDrop.ItemData.SharedData>(2);
            ItemDrop.ItemData.SharedData twin;
            if (!by.TryGetValue(max, out twin))
            {
                twin = (ItemDrop.ItemData.SharedData)Memberwise.Invoke(shared, null);
                twin.m_maxStackSize = max;
                by[max] = twin;
            }
            return twin;
        }

        /// <summary>
        /// These reflection handles are resolved once, when the class initializes: a field
        /// reference to the guard-stone flag, a delegate for Container's CheckAccess method, and
        /// MemberwiseClone for Capped.
        /// </summary>
        private static readonly AccessTools.FieldRef<Container, bool> GuardStone = AccessTools.FieldRefAccess<Container, bool>("m_checkGuardStone");
        private static readonly Func<Container, long, bool> CheckAccess =
            AccessTools.MethodDelegate<Func<Container, long, bool>>(AccessTools.Method(typeof(Container), "CheckAccess"));
        private static readonly MethodInfo Memberwise = AccessTools.Method(typeof(object), "MemberwiseClone");

        #region Smelter contents row

        /// <summary>
        /// SmView reads the smelter's network view through a field reference.
        /// </summary>
        private static readonly AccessTools.FieldRef<Smelter, ZNetView> SmView = AccessTools.FieldRefAccess<Smelter, ZNetView>("m_nview");
        /// <summary>
        /// These static lists are scratch buffers that every call to RefreshSmelter clears and
        /// refills.
        /// </summary>
        private static readonly List<ItemDrop.ItemData> SmItems = new List<ItemDrop.ItemData>(10);
        private static readonly List<string> SmNames = new List<string>(10);
        private static readonly List<int> SmCounts = new List<int>(10);

        /// <summary>The smelter's current contents for the preview row: every queued ore as a conversion
        /// FROM twin (item resolved by prefab name, count = queued) and the fuel cell after it.</summary>
        private void RefreshSmelter(Smelter s)
        {
            SmItems.Clear(); SmNames.Clear(); SmCounts.Clear();
            ZNetView nv = SmView(s);
            if (nv != null && nv.IsValid())
            {
                ZDO t = nv.GetZDO();
                // The queue length comes first, then one prefab name per entry under "item" +
                // index, with "" as the default.
                int q = t.GetInt(ZDOVars.s_queued, 0);
                for (int j = 0; j < q; j++)
                {
                    string nm = t.GetString("item" + j, "");
                    // Names are tallied in first-seen order, so a queue of A, A, B gives names [A,
                    // B] and counts [2, 1].
                    int i = SmNames.IndexOf(nm);
                    if (i < 0) { SmNames.Add(nm); SmCounts.Add(1); }
                    else SmCounts[i]++;
                }
                for (int i = 0; i < SmNames.Count; i++)
                    for (int k = 0; k < s.m_conversion.Count; k++)
                    {
                        var from = s.m_conversion[k].m_from;
                        // Each name uses the first conversion whose source prefab name matches. A
                        // name no conversion matches gets no cell.
                        if (from && from.gameObject.name == SmNames[i])
                        {
                            var it = from.m_itemData.Clone();
                            it.m_stack = SmCounts[i];
                            it.m_shared = Capped(it.m_shared, Mathf.Max(1, s.m_maxOre));
                            SmItems.Add(it);
                            break;
                        }
                    }
                if (s.m_fuelItem)
                {
                    // Fractional fuel is rounded up, so 2.3 shows as 3 and any positive amount
                    // shows at least 1.
                    int f = Mathf.CeilToInt(t.GetFloat(ZDOVars.s_fuel, 0f));
                    if (f > 0)
                    {
                        var it = s.m_fuelItem.m_itemData.Clone();
                        it.m_stack = f;
                        it.m_shared = Capped(it.m_shared, Mathf.Max(1, Mathf.RoundToInt(s.m_maxFuel)));
                        SmItems.Add(it);
                    }
                }
            }
            int cnt = SmItems.Count;
            // The grid is at most 8 columns wide, so 10 items give 8 columns and 2 rows. With no
            // items the size is still computed as 1 by 1, but Tick keeps the preview hidden while
            // _smN is 0.
            if (cnt != _smN)
            {
                _smN = cnt;
                int cols = Mathf.Max(1, Mathf.Min(cnt, 8));
                int rows = Mathf.Max(1, (cnt + cols - 1) / cols);
                int w = Mathf.RoundToInt(Pad * 2 + cols * SlotSize + (cols - 1) * SlotGap);
                int h = Mathf.RoundToInt(Pad * 2 + rows * SlotSize + (rows - 1) * SlotGap);
                _grave = false; _pack = null;
                for (int k = 0; k < _caps.Length; k++) if (_caps[k] != null) _caps[k].gameObject.SetActive(false);
                if (w != _prevW || h != _prevH)
                {
                    _prevW = w; _prevH = h;
                    _prev.sizeDelta = new Vector2(w, h);
                    _prevBg.sprite = Skin.Sliced(h, Styles.Glass78);
                }
                for (int k = 0; k < cnt; k++)
                {
                    var sl = Cell(k, Pad + (k % cols) * (SlotSize + SlotGap), Pad + (k / cols) * (SlotSize + SlotGap));
                    sl.Ghost(null, 0, Color.white);
                    sl.ClearKey();
                }
                for (int k = cnt; k < _slots.Count; k++) if (_slots[k].Root.gameObject.activeSelf) _slots[k].Root.gameObject.SetActive(false);
            }
            // Cells are refilled on every call, even when the layout was kept, so counts track the
            // live queue.
            for (int k = 0; k < cnt && k < _slots.Count; k++) _slots[k].Set(SmItems[k]);
        }

        #endregion

        /// <summary>Puts the container's items into the preview cells; for graves also the paired
        /// equipment badges and the backpack's contents.</summary>
        private void FillPreview(Container c)
        {
            int total = _cols * _rows;
            int cap = Mathf.Min(total, _slots.Count);
            for (int i = 0; i < cap; i++) _slots[i].Clear();   // pooled cells are reused across hovers: vacated cells must show the empty ghost
            var items = c.GetInventory().GetAllItems();
            for (int k = 0; k < items.Count; k++)
            {
                var it = items[k];
                int flat = it.m_gridPos.y * _cols + it.m_gridPos.x;   // row-major: idx = y*cols + x
                if (flat >= 0 && flat < total && it.m_gridPos.x < _cols && flat < _slots.Count) _slots[flat].Set(it);
            }
            if (!_grave) return;
            // Slot 3's cell shows slot 13's item as a badge only when Pov or MagicSupremacy is on.
            // Slot 7 is always paired with slot 14.
            PairUp(c.GetInventory(), 3, 13, Pov.On || MagicSupremacy.On);
            PairUp(c.GetInventory(), 7, 14, true);
            var bag = GravePack(c.GetInventory());
            // When the backpack appeared, vanished or changed size, the grid is laid out again and
            // this call returns early. The next periodic refresh in Tick fills the new cells.
            if ((bag == null) != (_pack == null) || bag != null && (bag.GetWidth() != _packCols || bag.GetHeight() != _packRows))
            { Layout(c); return; }   // backpack changed: the grid is stale
            if (bag == null) return;
            int bn = _packCols * _packRows;
            // Backpack cells follow the grave's own cells from _packBase, in the backpack's own
            // row-major order.
            for (int k = 0; k < bn && _packBase + k < _slots.Count; k++) _slots[_packBase + k].Clear();
            items = bag.GetAllItems();
            for (int k = 0; k < items.Count; k++)
            {
                var it = items[k];
                int flat = _packBase + it.m_gridPos.y * _packCols + it.m_gridPos.x;
                if (it.m_gridPos.x < _packCols && it.m_gridPos.y < _packRows && flat < _slots.Count) _slots[flat].Set(it);
            }
        }

        /// <summary>Shows the partner slot's item (when <paramref name="on"/>) as the pair badge on the
        /// main slot's cell.</summary>
        private void PairUp(Inventory inv, int main, int partner, bool on)
        {
            var mp = Slots.SlotCell(inv, main);
            // A main slot whose column falls outside the grid gets no badge.
            if (mp.x < 0 || mp.x >= _cols) return;
            var pp = Slots.SlotCell(inv, partner);
            int flat = mp.y * _cols + mp.x;
            if (flat < 0 || flat >= _slots.Count) return;
            var alt = on ? inv.GetItemAt(pp.x, pp.y) : null;
            // Passing null clears the badge, which is what happens when the pairing is off or the
            // partner slot is empty.
            _slots[flat].SetPair(alt?.GetIcon());
        }

        /// <summary>
        /// Reports the target state rather than the fade, so it turns false as soon as the tooltip
        /// starts fading out.
        /// </summary>
        public bool Shown { get { return _visible; } }

        /// <summary>
        /// Runs once per frame in this order: resolve the text and source label, rebuild on change,
        /// fade the tooltip, resolve the preview source, warm the pools, refresh the contents every
        /// eighth frame, then animate the preview. Build must come before preview positioning
        /// because PreviewTop reads the _blockH and _panelOn it sets.
        /// </summary>
        public void Tick(Player player, float dt)
        {
            // Hidden while the store or the smelter panel is open
            bool occluded = StoreView.Open || SmelterView.IsOpen;
            // With either panel open the target text is empty, so the tooltip and the preview fade
            // out.
            string target = occluded ? "" : Timers.Decorate(_hud.m_hoverName.text, player);
            // The demo text shows only when nothing is hovered and the HUD editor has the hover
            // element selected. It is localized once and cached in _demoText.
            if (!occluded && target.Length == 0 && HudEditor.Selected != null && HudEditor.Selected.E == Prefs.Hover)
                target = _demoText ?? (_demoText = Localization.instance.Localize("$piece_chest\n[<color=yellow><b>$KEY_Use</b></color>] $piece_use"));
            // The hover object is queried only when there is text to show.
            UnityEngine.GameObject hovering = target.Length > 0 ? player.GetHoverObject() : null;   // source label from whichever object the text comes from
            string src = null;
            if (hovering != null && hovering == _srcObj) src = _srcName;   // same object as last time: reuse its label
            else if (hovering != null)
            {
                src = ModHub.NameOf(hovering.GetComponentInParent<Hoverable>());
                // When no hover source names the object, the label is looked up from the prefab
                // name of its network view through Origin. With no network view, Origin.Label gets
                // null.
                if (src == null) { var zn = hovering.GetComponentInParent<ZNetView>(); src = Origin.Label(zn ? Origin.OfName(Utils.GetPrefabName(zn.gameObject)) : null); }
                _srcName = src;
            }
            if (hovering != _srcObj) _srcObj = hovering;

            // A changed text or source label resets the name override and rebuilds; an unchanged
            // pair skips Build altogether.
            if (target != _last || src != _src)
            {
                _last = target;
                _src = src;
                _hname = null;
                // A name is looked up only when the text starts with '[' (a keycap line with no
                // name) or its first line is empty, and only when there is a hover object to ask.
                if (target.Length > 0 && ((target[0] == '[' || NoHead(target))
                    && hovering != null))
                {
                    // No name line: take it from the Hoverable, then the Trader, then the Piece
                    string nm = null;
                    var h = hovering.GetComponentInParent<Hoverable>();
                    string hn = h != null ? h.GetHoverName() : null;
                    nm = string.IsNullOrEmpty(hn) ? null : Localization.instance.Localize(hn);
                    if (Missing(nm)) { var tr = hovering.GetComponentInParent<Trader>(); nm = tr != null ? StoreView.TraderName(tr) : null; }
                    if (Missing(nm)) { var pc = hovering.GetComponentInParent<Piece>(); nm = pc != null && !string.IsNullOrEmpty(pc.m_name) ? Loc.Piece(pc.m_name) : null; }
                    if (!Missing(nm)) _hname = nm;
                }
                // Empty text is not built; the previous layout stays in place while the tooltip
                // fades out.
                if (target.Length > 0) Build(target);
            }
            bool want = target.Length > 0;
            // Rebuilds under the same text when the panel preference flips, since the panel size
            // and PreviewTop depend on it.
            if (want && _panelOn != Plugin.HoverPanel.Value) Build(target);   // glass pref flipped under the same target
            if (want != _visible)
            {
                _visible = want;
                if (want && !_root.gameObject.activeSelf) _root.gameObject.SetActive(true);
            }
            float a = want ? 1f : 0;
            if (_alpha != a)
            {
                // The alpha moves 10 units per second, so a full fade takes 0.1 s. The root is
                // deactivated only once the alpha reaches 0, which lets the fade-out finish.
                _alpha = Mathf.MoveTowards(_alpha, a, dt * 10f);
                _group.alpha = _alpha;
                if (_alpha == 0) _root.gameObject.SetActive(false);
            }

            // Preview inventory of the hovered container or smelter
            GameObject ho = want ? player.GetHoverObject() : null;
            // The preview needs both the preview preference to be active and the policy to allow
            // chest previews.
            bool allow = Prefs.Preview.Active && Policy.CanChestPreview;
            // The source is re-resolved only when the hovered object or the permission changes,
            // not every frame.
            if (ho != _hoverObj || allow != _allowPrev)
            {
                _hoverObj = ho; _allowPrev = allow;
                Container c = ho != null && allow ? ho.GetComponentInParent<Container>() : null;
                // Containers the player can't open show no preview
                if (c != null)
                {
                    // A container without an inventory, or one that Previewable rejects, shows no
                    // preview.
                    if (c.GetInventory() == null || !Previewable(c)) c = null;
                }
                // A smelter is looked up only when there is no previewable container and smelter
                // hover is enabled.
                Smelter s = ho != null && allow && c == null && Plugin.SmelterHover.Value
                    ? ho.GetComponentInParent<Smelter>() : null;
                if (s != _smelter)
                {
                    // A new smelter resets _smN so RefreshSmelter lays out again; a null smelter
                    // leaves the last cells to be hidden by prevOn.
                    _smelter = s; _smN = -1;
                    if (s != null) { RefreshSmelter(s); _prevTop = PreviewTop; }
                }
                if (c != _cont)
                {
                    _cont = c;
                    // Layout and FillPreview run once at once here so the grid is ready in the
                    // same frame the preview starts to fade in.
                    if (want) Build(target);   // "Contents:" lines depend on _cont
                    if (c != null) { long pt2 = Perf.Begin(); Layout(c); FillPreview(c); Perf.End(27, pt2); _prevTop = PreviewTop; }
                }
            }
            // A smelter preview shows only once it has at least one item; a container preview
            // shows even when it is empty.
            bool prevOn = (_cont != null || (_smelter != null && _smN > 0)) && want;
            // Warm-up runs only while no preview shows, so it never competes with a live grid.
            if (!prevOn && (_slots.Count < WarmSlots || _warmRows <= WarmRows)) WarmUp();
            if (prevOn != _prevOn)
            {
                _prevOn = prevOn;
                if (prevOn && !_prev.gameObject.activeSelf) _prev.gameObject.SetActive(true);
            }
            if (prevOn && _prevTop != PreviewTop) _prevTop = PreviewTop;   // panel height can move under an open grid
            // Refresh the shown contents every eighth frame
            if (prevOn && (Time.frameCount & 7) == 0) { long pt = Perf.Begin(); if (_cont != null) FillPreview(_cont); else RefreshSmelter(_smelter); Perf.End(27, pt); }
            // A hovered smelter with nothing in it keeps being polled, so its preview appears once
            // ore or fuel arrives and _smN becomes nonzero.
            if (!prevOn && _smelter != null && want && (Time.frameCount & 7) == 0) RefreshSmelter(_smelter);
            float ga = prevOn ? 1 : 0;
            if (_prevAlpha != ga)
            {
                // The alpha moves 7 units per second, about 0.14 s for a full fade. Squaring it
                // makes the fade-in ease out. The preview slides up from 6 units below its landing
                // spot and scales from 97% to 100%, times Prefs.Preview.Scale. At the halfway
                // alpha of 0.5, eg is 0.25, so it sits 4.5 units low at scale 0.9775.
                _prevAlpha = Mathf.MoveTowards(_prevAlpha, ga, dt * 7f);
                float eg = _prevAlpha * _prevAlpha;                       // fade-in eases out
                _prevGroup.alpha = eg;
                _prev.anchoredPosition = new Vector2(_panelOn ? -PanelX : 0, -(_prevTop - 6f * (1 - eg)));   // landing spot: always under the panel so the slide never drifts
                float s = 0.97f + 0.03f * eg;                             // 97%→100% over the same glide
                s *= Prefs.Preview.Scale;
                _prev.localScale = new Vector3(s, s, 1);
                // While fully shown, the preview snaps to its landing spot whenever the block
                // height or the panel setting has moved it.
                if (_prevAlpha == 0) _prev.gameObject.SetActive(false);
            }
            else if (prevOn && (_prev.anchoredPosition.y != -_prevTop || _prev.anchoredPosition.x != (_panelOn ? -PanelX : 0))) _prev.anchoredPosition = new Vector2(_panelOn ? -PanelX : 0, -_prevTop);
        }
    }
}
