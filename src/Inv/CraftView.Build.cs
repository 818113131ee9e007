/*
 * Builds the crafting panel's whole UI tree once, in the constructor, and declares the caches and
 * state that the rest of the view reuses. The constructor lays out the parts from top to bottom:
 * an ornament title, a station header with icon, pips, repair and radius buttons, a tab row,
 * search and view toggles, category and sub-category chip bars, a masked scrolling recipe list, a
 * masked scrolling detail pane, the requirement and craft controls, a queue row and empty-state
 * labels. User input enters through callbacks wired here, such as OnTab, OnSearch, OnCat, OnSub
 * and OnCraft. Many pieces start inactive, and the panel itself is deactivated at the end of
 * construction. Scroll sets up ScrollRects that ignore the wheel, and ScrollBy moves their content
 * by hand within clamped bounds.
 */
using System;
using System.Collections.Generic;
using System.Text;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using Valheim.SettingsGui;
using Splatform;
using LanlaNia.Components;
using LanlaNia.Theme;
using LanlaNia.Core;
using static LanlaNia.Mods.Runeforging;

namespace LanlaNia.Inv
{
    public sealed partial class CraftView
    {
        /// <summary>
        /// Keyed by Recipe and pre-sized to 512 entries so a large recipe set fills it without
        /// rehashing.
        /// </summary>
        readonly Dictionary<Recipe, RecipeInfo> _info = new Dictionary<Recipe, RecipeInfo>(512);
        readonly List<int>[] _groups = { new List<int>(64), new List<int>(64), new List<int>(64) };
        int _grayVer = -1;
        /// <summary>
        /// These four arrays run in parallel and are indexed by tab number; the constructor's tab
        /// loop fills all four for each index.
        /// </summary>
        readonly RectTransform[] _tabs = new RectTransform[TabCount];
        readonly TextMeshProUGUI[] _tabTexts = new TextMeshProUGUI[TabCount];
        readonly RectTransform[] _tabUnder = new RectTransform[TabCount];
        readonly Image[] _tabHover = new Image[TabCount];
        /// <summary>
        /// Tip objects are created once and reused for each tooltip request, not rebuilt on every
        /// hover.
        /// </summary>
        readonly Tip _viewTip = new Tip(), _cellTip = new Tip();
        readonly List<CellUi> _cellUis = new List<CellUi>(48);
        readonly List<float> _gx = new List<float>(128), _gy = new List<float>(128);
        /// <summary>
        /// Starts at four columns.
        /// </summary>
        int _gridCols = 4;
        readonly List<int> _filtered = new List<int>(64);
        readonly List<Recipe> _undiscovered = new List<Recipe>(64);
        int _first = -1, _edge = -1;
        readonly List<StatUi> _stats = new List<StatUi>(24), _cmp = new List<StatUi>(16);
        readonly List<ReqChip> _chips = new List<ReqChip>(8);
        readonly List<string> _chipNames = new List<string>(8);
        readonly List<Tip> _chipTips = new List<Tip>(8);
        readonly List<Container> _srcChests = new List<Container>(8);
        readonly List<int> _srcCounts = new List<int>(8);
        readonly List<Stat> _damage = new List<Stat>(16), _other = new List<Stat>(16), _damage2 = new List<Stat>(16), _other2 = new List<Stat>(16);
        readonly List<string> _notes = new List<string>(4);
        readonly List<QChip> _qChips = new List<QChip>(8);
        int _qSeen = -1, _queueN = 1;
        float _qProg = -1f;
        int _okFrame = -100;
        readonly Tip _qTip = new Tip();
        readonly List<Row> _rows = new List<Row>(64);
        readonly List<RowUi> _rowUis = new List<RowUi>(64);
        readonly Tip[] _segTips = { new Tip(), new Tip() };
        readonly Tip _lockTip = new Tip();
        readonly Tip _pipsTip = new Tip();
        /// <summary>
        /// Unlike the other tips, this one starts with Version set to int.MinValue.
        /// </summary>
        readonly Tip _repairTip = new Tip { Version = int.MinValue };
        readonly Tip _variantTip = new Tip();
        readonly Tip _pinTip = new Tip();
        readonly List<int> _pinned = new List<int>(16);
        float _lastSc = 1f;
        /// <summary>
        /// These are the starting sizes: _w is the panel width passed when the panel is created,
        /// and _listW is the width given to both the list viewport and its content.
        /// </summary>
        float _w = 640f, _h = 604f, _listW = 176f;
        float _panelDue = -1f, _panelLast = -10f;
        int _level = -1;
        /// <summary>
        /// Holds eleven icon images.
        /// </summary>
        readonly Image[] _sockIcons = new Image[11];
        readonly List<Price> _impCost = new List<Price>(8), _impScratch = new List<Price>(8);
        int _caps = 3;
        float _handsW = -1f;

        /// <summary>
        /// Builds every child node under a new panel placed on root and wires each control to its
        /// handler; fields read here, such as _catShow and _bio, are already created because field
        /// initializers run before the constructor body.
        /// </summary>
        public CraftView(InventoryGui gui, RectTransform root)
        {
            _gui = gui;
            _panel = Ui.TR(root, "craft", Right, Top, _w, MinH);
            Ui.Panel(_panel, Skin.Sliced(64, Theme.Styles.Panel), Theme.Styles.Panel);

            var inner = Ui.Img(Ui.Stretch(_panel, "inner", -5), Skin.Sliced(48, Theme.Styles.PanelInner));
            // Sliced (nine-slice) mode keeps the sprite's borders unstretched while the centre
            // scales to the panel size.
            inner.type = Image.Type.Sliced;
            _rowOn = Skin.Sliced(44, Theme.Styles.RowOn);
            _rowHover = Skin.Sliced(44, Theme.Styles.RowHover);
            _dash = Skin.DashLine(3, 3, Palette.Rgba(214, 178, 110, 0.07f));
            _ornament = Ui.TL(_panel, "orn", PadX, PadTop, 100, 28);
            _ruleL = Ui.Img(Ui.TL(_ornament, "rl", 0, 13.5f, 10, 1), Skin.HGradient(64, Palette.Clear, Palette.Brass55));
            _ruleR = Ui.Img(Ui.TR(_ornament, "rr", 0, 13.5f, 10, 1), Skin.HGradient(64, Palette.Brass55, Palette.Clear));
            _diaL = Diamond(_ornament, "dl");
            _diaR = Diamond(_ornament, "dr");
            var t = TextStyles.CraftTitle;
            // The first term centres a line of height Size*1.1 inside the 28-unit ornament, and
            // the baseline offset is then added; for a size of 20 the line is 22, so the offset
            // before the baseline is (28-22)*0.5 = 3.
            _title = Ui.Label(_ornament, "t", t, 0.5f, 0, (28 - t.Size * 1.1f) * 0.5f + t.Baseline(1.1f), 300, TextAlignmentOptions.Top);

            _stationHost = Ui.TL(_panel, "station", PadX, PadTop, 100, 42);
            _stationSlot = Ui.TL(_stationHost, "slot", 0, 0, 42, 42);
            Ui.Skinned(_stationSlot, Skin.Box(42, 42, Theme.Styles.SlotHas), Theme.Styles.SlotHas.Pad);
            _stationIcon = Ui.Icon(_stationSlot, "i", null, Color.white, 0.5f, 0.5f, 0, 0, 26);
            _stationIcon.preserveAspect = true;
            var h = TextStyles.Heading; var leg = TextStyles.Legend;
            // block is the heading line, a 2-unit gap and the legend line, and y0 centres that
            // stack in the 42-unit host; with sizes 16 and 12 the block is 20.8+2+15.6 = 38.4, so
            // y0 = 1.8.
            float block = h.Size * 1.3f + 2 + leg.Size * 1.3f, y0 = (42 - block) * 0.5f;
            _stationName = Ui.Label(_stationHost, "n", h, 0, 54, y0 + h.Baseline(1.3f), 400, TextAlignmentOptions.TopLeft);
            // The subtitle sits one heading line plus the 2-unit gap below the heading's top.
            _stationSub = Ui.Label(_stationHost, "s", leg, 0, 54, y0 + h.Size * 1.3f + 2 + leg.Baseline(1.3f), 400, TextAlignmentOptions.TopLeft);
            // The subtitle may wrap and spill past its box instead of being clipped.
            _stationSub.overflowMode = TextOverflowModes.Overflow;
            _stationSub.textWrappingMode = TextWrappingModes.Normal;
            _stationPips = new Pips(_stationHost, "pips");
            // An 80x42 transparent hit area covers the station pips so that hovering it shows
            // PipsTip; UGUI only sends pointer events to a Graphic whose raycastTarget is on.
            _pipsHit = Ui.TR(_stationHost, "pipshit", 0, 0, 80, 42);
            Ui.Img(_pipsHit, null, Palette.Clear).raycastTarget = true;
            Tooltip.Bind(_pipsHit.gameObject.AddComponent<UIInputHandler>(), _pipsHit, PipsTip);
            _repair = new Tb(_stationHost, "repair", "hammer", OnRepair, RepairTip, OnRepairNext);
            // A CanvasGroup on the repair button's root lets its whole subtree be faded or made
            // non-interactive at once.
            _repairGroup = _repair.Root.gameObject.AddComponent<CanvasGroup>();
            _radius = new Tb(_stationHost, "radius", "chest", OnRadius, RadiusTip);
            // The radius button starts hidden.
            _radius.Root.gameObject.SetActive(false);

            _tabLine = Ui.TL(_panel, "tabline", PadX, 0, 100, 1);
            Ui.Img(_tabLine, null, Palette.Rgba(214, 178, 110, 0.18f));
            for (int i = 0; i < TabCount; i++)
            {
                // This per-iteration copy matters because the for-loop variable i is shared across
                // iterations; lambdas that captured i directly would all see TabCount after the
                // loop ends.
                int idx = i;
                var t2 = Ui.TL(_panel, "tab" + i, PadX, 0, 100, TabsH);
                var hv = Ui.Img(Ui.Stretch(t2, "hv", 0), null, Palette.Rgba(217, 183, 109, 0.06f));
                // The hover tint stays off until the pointer enters the tab, and the exit handler
                // turns it off again.
                hv.enabled = false;
                _tabHover[i] = hv;
                // The transparent image is what makes the tab area receive clicks and hover
                // events.
                Ui.Img(t2, null, Palette.Clear).raycastTarget = true;
                var h2 = t2.gameObject.AddComponent<UIInputHandler>();
                h2.m_onPointerEnter = _ => _tabHover[idx].enabled = true;
                h2.m_onPointerExit = _ => _tabHover[idx].enabled = false;
                h2.m_onLeftClick = _ => OnTab(idx);
                TextStyle tabStyle = TextStyles.Tab;
                // The label is centred vertically within TabsH using the same line-height plus
                // baseline formula as the title.
                _tabTexts[i] = Ui.Label(t2, "t", tabStyle, 0, PadTop, (TabsH - tabStyle.Size * 1.3f) * 0.5f + tabStyle.Baseline(1.3f), 200, TextAlignmentOptions.TopLeft);
                _tabUnder[i] = Ui.BL(t2, "u", 0, 0, 100, 2);
                Ui.Img(_tabUnder[i], null, Palette.Brass);
                _tabs[i] = t2;
                // Only tab 1 gets a tooltip, and it is also the tab that carries the lock icon
                // added below.
                if (i == 1) Tooltip.Bind(h2, t2, LockTip);
            }
            // After these lines, only tabs 0 and 1, plus any index from 5 up to FirstForeign-1,
            // are still active; TabCount must be at least 5 or these indexes throw.
            _tabs[2].gameObject.SetActive(false);
            _tabs[3].gameObject.SetActive(false);
            _tabs[4].gameObject.SetActive(false);
            for (int i = FirstForeign; i < TabCount; i++) _tabs[i].gameObject.SetActive(false);
            _tabLock = Ui.Icon(_tabs[1], "lock", Icons.Get("lock"), Palette.Ash, 0, 0.5f, 0, 0, 14);
            _tabLock.preserveAspect = true;

            _search = new SearchBox(_panel, "search", 200, "search");
            _search.Changed += OnSearch;

            // The eye/check segment starts hidden.
            _seg = new Seg(_panel, "seg", new[] { "eye", "check" }, OnSeg, SegTip);
            _seg.Root.gameObject.SetActive(false);
            // The starting layout comes from the CraftGrid config value, and the view toggle is
            // set to match it: index 1 is "grid" and index 0 is "rows".
            _grid = Plugin.CraftGrid.Value;
            _view = new Seg(_panel, "view", new[] { "rows", "grid" }, OnView, ViewTip);
            _view.SetLabels(new[] { "", "" }, true);
            _view.SetOn(_grid ? 1 : 0);

            // The first chip has no icon, and SetOn(0) selects it at start; _catShow holds one
            // flag for each of these six chips.
            _cats = new ChipBar(_panel, "cats", new[] { null, "swords", "shield", "hammer", "fork", "ore" }, OnCat);
            _cats.SetOn(0);
            _cats.Show = _catShow;
            // Sub-bars are built only for the non-null entries among the first five Slots.Kinds,
            // so for a null kind both _subBars[k] and _subShow[k] stay null.
            for (int k = 0; k < 5; k++)
            {
                var names = Slots.Kinds[k]; if (names == null) continue;
                // Each sub-bar has one extra leading chip at index 0. For kind 3 only, chips 1 to
                // n-2 get "fork" and the last gets "spark"; with four names the array is 5 long,
                // indexes 1 to 3 are "fork" and index 4 is "spark".
                var ns = new string[names.Length + 1];
                if (k == 3) for (int i = 1; i < ns.Length; i++) ns[i] = (i == ns.Length - 1) ? "spark" : "fork";
                // This is a separate copy of k so each bar's callback reports its own kind, for
                // the same reason as idx above.
                int kk = k;
                var bar = new ChipBar(_panel, "sub" + k, ns, i => OnSub(kk, i));
                // This reads FoodTint[1] to FoodTint[4], so FoodTint must have at least five
                // entries.
                if (k == 3) for (int i = 1; i < 5; i++) bar.SetTint(i, Slots.FoodTint[i]);
                // There is one visibility flag per chip, including the leading chip.
                _subShow[k] = new bool[names.Length + 1];
                bar.Show = _subShow[k];
                bar.SetOn(0);
                bar.Root.gameObject.SetActive(false);
                _subBars[k] = bar;
            }
            _foodSort = new ChipBar(_panel, "foodsort", new[] { "sortname" }, OnFoodSort);
            _foodSort.SetOn(0);
            _foodSort.Root.gameObject.SetActive(false);
            // The field initializers only create arrays of null elements, so each list is
            // allocated here: 9 for _bio and 27 for _bioSt.
            for (int i = 0; i < 9; i++) _bio[i] = new List<int>(16);
            for (int i = 0; i < _bioSt.Length; i++) _bioSt[i] = new List<int>(16);
            _locSort = new ChipBar(_panel, "locsort", new[] { "sortname" }, OnLocSort);

            _listView = Ui.TL(_panel, "list", PadX, 0, _listW, 100);
            // RectMask2D clips the recipe rows to the list viewport.
            _listView.gameObject.AddComponent<RectMask2D>();
            Ui.Img(_listView, null, Palette.Clear).raycastTarget = true;
            _listContent = Ui.TL(_listView, "content", 0, 0, _listW, 100);
            _listScroll = Scroll(_listView, _listContent);
            _listBar = Bar(_panel, "listbar", _listScroll);

            _divider = Ui.TL(_panel, "div", 0, 0, 1, 100);
            Ui.Img(_divider, null, Palette.Rgba(214, 178, 110, 0.16f));

            _detailView = Ui.TL(_panel, "detail", 0, 0, 300, 100);
            _detailMask = _detailView.gameObject.AddComponent<RectMask2D>();
            // The soft edge is applied only vertically, so content fades over EdgeFade pixels at
            // the top and bottom of the detail pane.
            _detailMask.softness = new Vector2Int(0, EdgeFade);
            Ui.Img(_detailView, null, Palette.Clear).raycastTarget = true;
            _detailContent = Ui.TL(_detailView, "content", 0, 0, 300, 100);
            _detailScroll = Scroll(_detailView, _detailContent);
            _detailBar = Bar(_panel, "detailbar", _detailScroll);
            _dSlot = Ui.TL(_detailContent, "slot", 0, 0, 60, 60);
            _dIcon = new Slot(_dSlot, 60, 38);
            Ui.Img(Ui.Stretch(_dSlot, "hit"), null, Palette.Clear).raycastTarget = true;
            // The callback runs at hover time and returns no tooltip while _dTip is null.
            Tooltip.Bind(_dIcon.Root, () =>
                _dTip == null ? null : Tips.ForItem(_dTip, 4, false));
            var nameStyle = TextStyles.DetailName;
            var subStyle = TextStyles.DetailSub;
            _dName = Ui.Label(_detailContent, "name", nameStyle, 0, 74, 0, 300, TextAlignmentOptions.TopLeft);
            _dName.richText = true;
            // Normal wrapping combined with Ellipsis lets long names use several lines and then
            // truncate with "…".
            _dName.overflowMode = TextOverflowModes.Ellipsis;
            _dName.textWrappingMode = TextWrappingModes.Normal;
            _dSub = Ui.Label(_detailContent, "sub", subStyle, 0, 74, 0, 300, TextAlignmentOptions.TopLeft);
            _dSub.overflowMode = TextOverflowModes.Ellipsis;
            _dPips = new Pips(_detailContent, "dpips");
            _dLevel = Ui.Label(_detailContent, "lvl", subStyle, 0, 74, 0, 300, TextAlignmentOptions.TopLeft);
            _dLevel.richText = true;
            _variant = new Tb(_detailContent, "variant", "cat", OnVariant, VariantTip);
            _variant.Flat();
            _pin = new Tb(_detailContent, "pin", "star", OnPinDetail, PinTipFor);
            _pin.Flat();
            _pin.SetLabel(null);
            _pin.Root.gameObject.SetActive(false);
            _dDesc = Ui.Label(_detailContent, "desc", TextStyles.Desc, 0, 0, 0, 300, TextAlignmentOptions.TopLeft);
            _dDesc.textWrappingMode = TextWrappingModes.Normal;
            var cardStyle = TextStyles.CardLabel;
            _colA = Ui.Label(_detailContent, "ca", cardStyle, 0, 0, 0, 150, TextAlignmentOptions.TopLeft);
            _colB = Ui.Label(_detailContent, "cb", cardStyle, 0, 0, 0, 150, TextAlignmentOptions.TopLeft);
            _setHead = Ui.Label(_detailContent, "sh", cardStyle, 0, 0, 0, 200, TextAlignmentOptions.TopLeft);
            _setCount = Ui.Label(_detailContent, "sc", TextStyle.SemiBold(13, Palette.Brass, 0), 0, 0, 0, 120, TextAlignmentOptions.TopRight);
            _setBody = Ui.Label(_detailContent, "sb", TextStyle.Body(14, Palette.Linen), 0, 0, 0, 300, TextAlignmentOptions.TopLeft);
            _setBody.textWrappingMode = TextWrappingModes.Normal;
            _setBody.richText = true;
            // raycastTarget is turned on so the attached UIInputHandler receives clicks on the
            // text, and those clicks go to OnSetLink.
            _setBody.raycastTarget = true;
            var body = _setBody.gameObject.AddComponent<UIInputHandler>();
            body.m_onLeftClick = _ => OnSetLink();
            // The set heading, count and body stay hidden until shown elsewhere in the class.
            _setHead.gameObject.SetActive(false);
            _setCount.gameObject.SetActive(false);
            _setBody.gameObject.SetActive(false);
            _cmpHead = Ui.TL(_detailContent, "cmphead", 0, 0, 300, 22);
            var cmpStyle = TextStyles.CmpHead;
            _cmpStat = Ui.Label(_cmpHead, "s", cmpStyle, 0, 0, cmpStyle.Baseline(1.3f), 200, TextAlignmentOptions.TopLeft);
            _cmpNow = Ui.Label(_cmpHead, "n", cmpStyle, 1, 0, cmpStyle.Baseline(1.3f), 100, TextAlignmentOptions.TopRight);
            _cmpAfter = Ui.Label(_cmpHead, "a", cmpStyle, 1, 0, cmpStyle.Baseline(1.3f), 100, TextAlignmentOptions.TopRight);
            _cmpHeadLine = Ui.BL(_cmpHead, "l", 0, 0, 300, 1);
            Ui.Img(_cmpHeadLine, null, Palette.Rgba(214, 178, 110, 0.2f));

            _reqLabel = Ui.Label(_panel, "reql", cardStyle, 0, 0, 0, 300, TextAlignmentOptions.TopLeft);
            _note = Ui.Label(_panel, "note", TextStyles.Legend, 0, 0, 0, 300, TextAlignmentOptions.TopLeft);
            _note.textWrappingMode = TextWrappingModes.Normal;
            _button = new GoldButton(_panel, "craft", 200, OnCraft);
            _step = new Stepper(_panel, "qty", OnStep, OnStepMax, OnStepReset);
            // The quantity stepper starts hidden.
            _step.Root.gameObject.SetActive(false);

            // QUEUE
            _qRow = Ui.TL(_panel, "queue", 0, 0, 200, QueueH);
            // The tooltip text is chosen on each hover from CraftQueue.Paused, so it always
            // matches the pause state at that moment.
            _qPause = QButton("qp", "pause", () => CraftQueue.TogglePause(),
                () => Tips.Text(_qTip, CraftQueue.Paused ? Loc.QueueResumeTip : Loc.QueuePauseTip));
            _qClear = QButton("qc", "trash", () => CraftQueue.Clear(), () => Tips.Text(_qTip, Loc.QueueClearTip));
            float qb = TextStyle.SemiBold(13, Palette.Gold).Baseline(1.3f);
            // This centres one 13-point line (13*1.3 high) inside QueueH and then adds the
            // baseline offset qb.
            _qMore = Ui.Label(_qRow, "more", TextStyle.SemiBold(13, Palette.Gold), 0, 0, (QueueH - 13 * 1.3f) * 0.5f + qb, 60, TextAlignmentOptions.Top);
            _qEmpty = Ui.Label(_qRow, "empty", TextStyles.Legend, 0, 0, (QueueH - TextStyles.Legend.Size * 1.3f) * 0.5f + TextStyles.Legend.Baseline(1.3f), 300, TextAlignmentOptions.TopLeft);
            _qEmpty.overflowMode = TextOverflowModes.Ellipsis;
            // The whole queue row starts hidden.
            _qRow.gameObject.SetActive(false);

            var et = TextStyles.EmptyTitle;
            _emptyTitle = Ui.Label(_panel, "et", et, 0, 0, 0, 400, TextAlignmentOptions.Top);
            _emptyHint = Ui.Label(_panel, "eh", TextStyles.Legend, 0, 0, 0, 400, TextAlignmentOptions.Top);
            _emptyHint.textWrappingMode = TextWrappingModes.Normal;

            // Construction ends with the panel inactive, so nothing shows until it is activated.
            _panel.gameObject.SetActive(false);
        }

        /// <summary>
        /// Draws a diamond by rotating a 6x6 brass square by 45 degrees around its centre.
        /// </summary>
        static RectTransform Diamond(Transform parent, string name)
        {
            var d = Ui.Place(Ui.Node(parent, name), 0, 0.5f, 0, 0, 6, 6);
            d.localRotation = Quaternion.Euler(0, 0, 45);
            Ui.Img(d, null, Palette.Brass);
            return d;
        }

        /// <summary>
        /// Creates a vertical-only, clamped ScrollRect with no inertia; setting scrollSensitivity
        /// to 0 stops the ScrollRect from handling the wheel itself, so movement goes through
        /// ScrollBy.
        /// </summary>
        static ScrollRect Scroll(RectTransform view, RectTransform content)
        {
            var sr = view.gameObject.AddComponent<ScrollRect>();
            sr.content = content;
            sr.viewport = view;
            sr.horizontal = false;
            sr.vertical = true;
            sr.movementType = ScrollRect.MovementType.Clamped;
            sr.inertia = false;
            sr.scrollSensitivity = 0;
            return sr;
        }

        /// <summary>
        /// Moves content by dy and clamps it between 0 and the content height minus the viewport
        /// height, with the upper limit floored at 0. For content 500 and viewport 300 the limit is
        /// 200, so y=180 with dy=50 stops at 200; content shorter than the viewport stays at 0. The
        /// x position is reset to 0.
        /// </summary>
        static void ScrollBy(ScrollRect sr, float dy)
        {
            var c = sr.content;
            float max = Mathf.Max(0, c.sizeDelta.y - sr.viewport.rect.height);
            c.anchoredPosition = new Vector2(0, Mathf.Clamp(c.anchoredPosition.y + dy, 0, max));
        }

        /// <summary>
        /// There are six flags, one per chip of the category bar, and the constructor assigns this
        /// array to that bar's Show.
        /// </summary>
        readonly bool[] _catShow = { true, true, true, true, true, true };
        int _catSig = -1;

        // CATEGORY FILTER

        readonly ChipBar[] _subBars = new ChipBar[5];
        /// <summary>
        /// Entries are filled only for kinds whose Slots.Kinds entry is non-null; each holds one
        /// flag per chip of that kind's sub-bar.
        /// </summary>
        readonly bool[][] _subShow = new bool[5][];
        readonly int[] _subCount = new int[16];
        readonly List<int>[] _bio = new List<int>[9];
        /// <summary>
        /// Nine groups of three, for 27 lists in all, each allocated in the constructor.
        /// </summary>
        readonly List<int>[] _bioSt = new List<int>[9 * 3];
        bool _catsOn = true;
        string _filter = "";
        int _cat = -1, _kind = -1;
        int _subSig = int.MinValue;
        readonly StringBuilder _setSb = new StringBuilder(256);
        int _setHover = -1;
        int _selIndex = -1;
        int _stLvl = -1;

        /// <summary>
        /// The quantity starts at 1, and _maxN starts at 99.
        /// </summary>
        int _qty = 1, _maxN = 99, _baseMulti = -1;
        bool _room = true;
        int _cols = 1;
        int _fallbackHide = -1;
        readonly Button[] _fbtn = new Button[3];

        float _lastTop = -1;

        readonly ForeignSkin _fskin = new ForeignSkin();

        readonly Tip _radiusTip = new Tip();
        readonly List<KeyValuePair<ItemDrop, int>> _gains = new List<KeyValuePair<ItemDrop, int>>(8);
    }
}
