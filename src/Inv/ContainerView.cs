/*
 * Replaces the game's container panel with a custom panel that hosts the game's own InventoryGrid,
 * or a backpack grid when built with extra set. The constructor builds the header, sort strip,
 * put/take toolbar, crafting toggle, slot-lock hint and a masked grid host with a scrollbar, and
 * records where the grid came from. Apply(true) must run before Tick does anything: it moves the
 * grid into the host, and Apply(false) puts it back. Each frame Tick decides whether to show the
 * panel and picks a framed layout or a docked rail from DockFit. It re-runs Layout only when the
 * inventory, size, name, language or key bindings change, then drives GridSkin. Dock height, fit,
 * right-stack width and ghost size are shared through static InventoryView values.
 */
using BepInEx.Configuration;
using HarmonyLib;
using LanlaNia.Components;
using LanlaNia.Core;
using LanlaNia.Mods;
using LanlaNia.Theme;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace LanlaNia.Inv
{
    public sealed class ContainerView
    {
        /// <summary>
        /// Offset of the undocked panel from the top; DockFit and FitRows also count it in their
        /// height sums.
        /// </summary>
        private const float Top = 32f;
        private const float PadX = 22f, PadTop = 18f, PadBottom = 22f;
        /// <summary>
        /// RowTop is 18 + 42 + 14 = 74, the y of the put/take button row.
        /// </summary>
        private const float HeaderH = 42f, RowTop = PadTop + HeaderH + 14f;
        /// <summary>
        /// GridTop is 74 + 68 = 142, the y where the grid host starts in the undocked layout.
        /// </summary>
        private const float GridTop = RowTop + 68f, MinW = 360f, Right = 32f;
        /// <summary>
        /// Pitch of one grid cell in both axes; widths subtract 6 for the trailing gap, so 8
        /// columns give 8 * 70 - 6 = 554.
        /// </summary>
        private const int Space = 70;
        /// <summary>Height of the docked header row.</summary>
        private const float DockRow = 36f;
        /// <summary>
        /// Target column count for the docked rail; the actual count lives in _dockCols and is
        /// recomputed by DockWidth.
        /// </summary>
        private const int DockCols = 8;
        /// <summary>
        /// Index order matches sort modes 0, 1 and 2 as used by OnSort and ChestSortKeys.
        /// </summary>
        private static readonly string[] SortIcons = { "sortname", "weight", "cat" };
        /// <summary>
        /// Harmony field accessors into private fields of game types; DragItem supplies the dragged
        /// item that UpdateInventory expects.
        /// </summary>
        private static readonly AccessTools.FieldRef<InventoryGui, ItemDrop.ItemData> DragItem =
            AccessTools.FieldRefAccess<InventoryGui, ItemDrop.ItemData>("m_dragItem");
        /// <summary>
        /// Writing -1 to both size fields makes the grid's stored size match no real inventory;
        /// ResetGrid and TickExtra do this.
        /// </summary>
        private static readonly AccessTools.FieldRef<InventoryGrid, int> GridW =
            AccessTools.FieldRefAccess<InventoryGrid, int>("m_width");
        private static readonly AccessTools.FieldRef<InventoryGrid, int> GridH =
            AccessTools.FieldRefAccess<InventoryGrid, int>("m_height");

        private readonly InventoryGui _gui;
        private readonly RectTransform _panel, _frame, _gridHost, _bar, _thumb;
        private readonly RectMask2D _gridMask;
        /// <summary>
        /// Number of visible rows, set by Scroll; -1 until the first layout. _top is the first
        /// visible row.
        /// </summary>
        private int _vis = -1;
        private int _top;
        /// <summary>
        /// Last FitRows result, kept so a screen-height change triggers a relayout in Tick.
        /// </summary>
        private int _fitRows = -1;
        private readonly RectTransform _iconSlot;
        private readonly Image _icon;
        private readonly TextMeshProUGUI _title, _sub, _craftLabel, _putLabel, _takeLabel, _hintText, _hintPlus;
        private readonly Seg _seg;
        private readonly Tb _craft, _putAll, _putSim, _takeAll, _takeSim;
        private readonly Tip _craftTip = new Tip();
        /// <summary>
        /// Cached crafting icon state (0 on, 1 blocked); -1 forces Tick to refresh the icon.
        /// </summary>
        private int _craftOn = -1;
        private readonly Tip _alienTip = new Tip();
        private readonly RectTransform _hint;
        private readonly Keycap _hintAlt, _hintClick;
        private readonly GridSkin _skin;
        private readonly RectTransform _grid;
        private readonly Transform _gridParent;
        private readonly int _gridIndex;
        /// <summary>
        /// Original parent, sibling index, anchors, pivot and offsets of the game grid, restored by
        /// Apply(false).
        /// </summary>
        private readonly Vector2 _gridMin, _gridMax, _gridPivot, _gridOffMin, _gridOffMax;
        /// <summary>
        /// Backpack cells are never reported as locked; container cells ask Slots.CLocked.
        /// </summary>
        private readonly System.Func<int, int, bool> _lockFn;
        private CanvasGroup _vanilla;
        private bool _docked, _sockets, _gems, _shown, _attached, _applied;
        private readonly Tb _gemClose;
        /// <summary>
        /// Cached values from the last frame; -1 makes the first comparison always differ.
        /// </summary>
        private int _cols = -1, _rows = -1, _lastUsed = -1,
                    _lastLocked = -1, _lastTotal = -1, _keyVer = -1;
        /// <summary>
        /// Current unscaled panel width; starts at MinW. DockWidthSync sets it to the rail width.
        /// </summary>
        private float _w = 360f;
        private readonly Tb _alien;
        private UnityEngine.UI.Button _alienSrc;
        private string _alienWhy;
        /// <summary>
        /// Countdown until FindAlien runs again, in unscaled seconds.
        /// </summary>
        private float _alienPoll;
        private CanvasGroup _alienGroup;
        private readonly InventoryGrid _ig;
        private readonly bool _extra;
        private readonly Tip _gemTip = new Tip();
        private readonly Tip[] _sortTips = { new Tip(), new Tip(), new Tip() };
        private readonly Tip[] _tbTips = { new Tip(), new Tip(), new Tip(), new Tip() };
        /// <summary>
        /// Undocked positions captured at construction, so SetMode can restore them after the
        /// docked layout moved them.
        /// </summary>
        private Vector2 _titlePos, _subPos, _segPos;
        private Inventory _inv;
        /// <summary>
        /// _lastName is compared by reference in Tick and TickExtra, so a new string with the same
        /// text still triggers a relayout.
        /// </summary>
        private string _lastName, _lang;
        /// <summary>
        /// _dockH is the measured rail height reported to InventoryView.DockExtra. _dockTw is the
        /// docked title width, capped at 260.
        /// </summary>
        private float _dockH, _dockTw;
        private int _dockCols = DockCols;

        public RectTransform Panel { get { return _panel; } }
        public bool Shown { get { return _shown; } }
        public GridSkin CellSkin { get { return _skin; } }
        public InventoryGrid Grid { get { return _ig; } }
        /// <summary>
        /// True only while the panel is active and not in a socket view, because SetMode hides the
        /// put button in socket views.
        /// </summary>
        public bool Tools { get { return _putAll.Root.gameObject.activeInHierarchy; } }
        public bool Docked { get { return _shown && _docked; } }
        /// <summary>
        /// Scaled panel width plus a 12 px margin; for example, _w 400 at scale 0.8 gives 332.
        /// </summary>
        public float SideW { get { return _w * Mathf.Abs(_panel.localScale.x) + 12f; } }

        /// <summary>Pad path: run sort/transfer/usage row button.</summary>
        public void PadRun(int op) { Run(op); }

        /// <summary>Pad path: collect the visible sort items and toolbar buttons
        /// in visual order.</summary>
        public void PadButtons(System.Collections.Generic.List<RectTransform> into)
        {
            // Sort items come first, skipping ones the strip marks off or that are inactive. Then
            // come the toolbar buttons in a fixed order, skipping inactive ones.
            if (_seg.Root.gameObject.activeInHierarchy)
                for (int i = 0; i < _seg.Count; i++)
                    if (!_seg.ItemOff(i) && _seg.ItemRoot(i).gameObject.activeInHierarchy)
                        into.Add(_seg.ItemRoot(i));
            Tb[] btns = { _putAll, _putSim, _takeAll, _takeSim, _craft, _alien };
            for (int i = 0; i < btns.Length; i++)
                if (btns[i] != null && btns[i].Root.gameObject.activeInHierarchy)
                    into.Add(btns[i].Root);
        }

        /// <summary>Pad path: sort by mode without the click effect/sound.</summary>
        public void PadSort(int mode) { OnSort(mode); }

        /// <summary>Scrolled view only: keep the given row in view
        /// (docked mode never scrolls).</summary>
        public void Reveal(int row)
        {
            // A no-op when docked or when every row already fits. Otherwise it scrolls just enough
            // to bring the row in view: with _top 0 and _vis 4, row 6 calls ScrollTo(3), showing
            // rows 3 to 6.
            if (_docked || _rows <= _vis) return;
            if (row < _top) ScrollTo(row);
            else if (row >= _top + _vis) ScrollTo(row - _vis + 1);
        }

        /// <summary>
        /// Main chest panel: uses the game's ContainerGrid with extra false.
        /// </summary>
        public ContainerView(InventoryGui gui, RectTransform root)
            : this(gui, root, gui.ContainerGrid, false) { }

        public ContainerView(InventoryGui gui, RectTransform root,
            InventoryGrid grid, bool extra)
        {
            _gui = gui;
            _ig = grid;
            _extra = extra;
            // Anchored top-right at Top/Right with a 360 x 300 starting size; Layout resizes it
            // later.
            _panel = Ui.TR(root, extra ? "backpack" : "container", Top, Right, MinW, 300f);

            _frame = Ui.Stretch(_panel, "frame", 0f);
            Ui.Panel(_frame, Theme.Skin.Sliced(64, Theme.Styles.Panel, -1), Theme.Styles.Panel);
            Ui.Img(Ui.Stretch(_frame, "inner", -5f),
                Theme.Skin.Sliced(48, Theme.Styles.PanelInner, -1), UnityEngine.Color.white).type = Image.Type.Sliced;

            // Icon slot vertically centred on both label lines.
            _iconSlot = Ui.TL(_panel, "islot", PadX, PadTop, HeaderH, HeaderH);
            Ui.Skinned(_iconSlot, Theme.Skin.Box(42, 42, Theme.Styles.SlotHas, -1),
                Theme.Styles.SlotHas.Pad);
            _icon = Ui.Icon(_iconSlot, "i", null, Palette.Brass, 0.5f, 0.5f, 0f, 0f, 24f);
            _icon.preserveAspect = true;
            _icon.enabled = false;

            TextStyle heading = TextStyles.Heading, legend = TextStyles.Legend;
            // Height of the heading line plus the legend line at 1.3 line spacing with a 2 px gap.
            // y centres that block inside the 42 px header.
            float blockH = heading.Size * 1.3f + 2f + legend.Size * 1.3f;
            float y = PadTop + (HeaderH - blockH) * 0.5f;
            _title = Ui.Label(_panel, "title", heading, 0f, PadX + HeaderH + 12f,
                y + heading.Baseline(1.3f), 400f, TextAlignmentOptions.TopLeft);
            _sub = Ui.Label(_panel, "sub", legend, 0f, PadX + HeaderH + 12f,
                y + heading.Size * 1.3f + 2f + legend.Baseline(1.3f), 400f, TextAlignmentOptions.TopLeft);

            // The strip calls OnSort with the clicked index; tooltips come from
            // InventoryView.SortTipOf over this panel's own _sortTips.
            _seg = new Seg(_panel, "seg", SortIcons, OnSort, i => InventoryView.SortTipOf(_sortTips, i));
            _seg.Root.anchoredPosition = new Vector2(-22f, -23f);
            _craft = new Tb(_panel, "craft", "hammer", ToggleCraft, CraftTip);
            // The close button for the gem socket window stays hidden until Tick sees a gem socket
            // view.
            _gemClose = new Tb(_panel, "gemclose", "x", () => Gems.CloseWindow(_gui),
                () => Tips.Text(_gemTip, Loc.CloseBtn, null));
            _gemClose.SetLabel(null);
            _gemClose.Root.gameObject.SetActive(false);
            // The mirror button shows a tooltip only when _alienWhy holds a reason. Its
            // CanvasGroup is used by TickAlien to dim it.
            _alien = new Tb(_panel, "alien", "check", PressAlien,
                () => _alienWhy == null ? null : Tips.Text(_alienTip, Loc.Unavailable, _alienWhy));
            _alienGroup = _alien.Root.gameObject.AddComponent<CanvasGroup>();
            _alien.Root.gameObject.SetActive(false);
            _craft.SetLabel(null);
            _craftLabel = Ui.Label(_panel, "craftl", TextStyles.EqLabel,
                0f, PadX, 115f + TextStyles.EqLabel.Baseline(1.3f), 200f, TextAlignmentOptions.Top);
            _title.overflowMode = _sub.overflowMode = TextOverflowModes.Ellipsis;

            // Toolbar indices 0 to 3 are shared by Run, TbTip, _tbTips and Plugin.ChestKeys, so
            // they must stay aligned.
            _putAll = new Tb(_panel, "putall", "down",
                () => Run(0), () => TbTip(0, Loc.PutAllT, Loc.PutAllTip));
            _putSim = new Tb(_panel, "putsim", "downsim",
                () => Run(1), () => TbTip(1, Loc.PutSimT, Loc.PutSimTip));
            _takeAll = new Tb(_panel, "takeall", "up",
                () => Run(2), () => TbTip(2, Loc.TakeAllT, Loc.TakeAllTip));
            _takeSim = new Tb(_panel, "takesim", "upsim",
                () => Run(3), () => TbTip(3, Loc.TakeSimT, Loc.TakeSimTip));
            TextStyle eq = TextStyles.EqLabel;
            _putLabel = Ui.Label(_panel, "putl", eq, 0f, PadX, 115f + eq.Baseline(1.3f), 200f, TextAlignmentOptions.Top);
            _takeLabel = Ui.Label(_panel, "takel", eq, 0f, PadX, 115f + eq.Baseline(1.3f), 200f, TextAlignmentOptions.Top);

            // Slot-lock hint row, shown by the wide undocked layout.
            _hint = Ui.TR(_panel, "hint", PadX, RowTop, 200f, DockRow);
            TextStyle hint = TextStyles.Hint;
            // Vertically centres one text line inside the 36 px hint row, then adds the style's
            // baseline offset.
            _hintText = Ui.Label(_hint, "t", hint, 0f, 0f, (DockRow - hint.Size * 1.3f) * 0.5f + hint.Baseline(1.3f), 200f, TextAlignmentOptions.TopLeft);
            _hintAlt = new Keycap(_hint, "k1", 24, 26f, 8f, Theme.Styles.Key, TextStyles.Key);
            Ui.Place(_hintAlt.Root, 0f, 0.5f, 0f, 0f, 26f, 24f);
            _hintPlus = Ui.Label(_hint, "plus", TextStyles.Plus, 0f, 0f, (DockRow - TextStyles.Plus.Size * 1.3f) * 0.5f + TextStyles.Plus.Baseline(1.3f), 20f, TextAlignmentOptions.TopLeft);
            _hintPlus.text = "+";
            _hintClick = new Keycap(_hint, "k2", 24, 26f, 8f, Theme.Styles.Key, TextStyles.Key);
            Ui.Place(_hintClick.Root, 0f, 0.5f, 0f, 0f, 26f, 24f);

            // Grid host: the container's own grid reparents here at runtime;
            // the rect and scrollbar are ours.
            _gridHost = Ui.TL(_panel, "grid", PadX, GridTop, 560f, 280f);
            // The mask stays off until Scroll finds more rows than fit.
            _gridMask = _gridHost.gameObject.AddComponent<RectMask2D>();
            _gridMask.enabled = false;
            // Scrollbar track and thumb start hidden; Scroll shows them only when rows overflow.
            _bar = Ui.TL(_panel, "gridbar", 0f, GridTop, 3f, 100f);
            Ui.Img(_bar, null, Palette.Rgba(214, 178, 110, 0.12f));
            _thumb = Ui.TL(_bar, "thumb", 0f, 0f, 3f, 20f);
            Ui.Img(_thumb, null, Palette.Brass55);
            _bar.gameObject.SetActive(false);

            // Captures the grid's original placement before Apply reparents it.
            _grid = (RectTransform)grid.transform;
            _gridParent = _grid.parent;
            _gridIndex = _grid.GetSiblingIndex();
            _gridMin = _grid.anchorMin;
            _gridMax = _grid.anchorMax;
            _gridPivot = _grid.pivot;
            _gridOffMin = _grid.offsetMin;
            _gridOffMax = _grid.offsetMax;

            // GridSkin asks Place for each cell position and TipFor for each cell tooltip.
            _skin = new GridSkin(Place, TipFor);
            _lockFn = extra ? (x, y) => false : (x, y) => Slots.CLocked(x, y);
            _titlePos = _title.rectTransform.anchoredPosition;
            _subPos = _sub.rectTransform.anchoredPosition;
            _segPos = _seg.Root.anchoredPosition;
            // Starts hidden to match _shown being false; only Show changes it from here.
            _panel.gameObject.SetActive(false);
        }

        /// <summary>Grid cells sit relative to the grid's top-left; the docked rail
        /// restacks them into its own column count.</summary>
        private Placement Place(GridSkin.Cellv c)
        {
            // Docked: the cell's row-major slot index is re-wrapped into _dockCols columns. With
            // _cols 5 and _dockCols 8, cell (2,1) gives index 7, so it sits at x 490, y 0.
            // Undocked, the cell keeps its own column and row.
            if (_docked && _cols > 0)
            {
                int i = c.Y * _cols + c.X;
                return new Placement
                {
                    X = (i % _dockCols) * Space,
                    Y = (i / _dockCols) * Space,
                    Food = true
                };
            }
            return new Placement { X = c.X * Space, Y = c.Y * Space, Food = true };
        }

        /// <summary>Rows the docked rail needs: the grid's slots stacked into
        /// DockCols columns.</summary>
        private static int DockRows(int cols, int rows)
        {
            // Ceiling division: a 5 x 4 grid has 20 slots, giving (20 + 7) / 8 = 3 rows.
            return (cols * rows + DockCols - 1) / DockCols;
        }

        /// <summary>Columns of the docked rail: the fewest that fit the slots
        /// into DockRows rows.</summary>
        private static int DockWidth(int cols, int rows)
        {
            // With 20 slots over 3 rows, (20 + 2) / 3 = 7 columns, which is narrower than 8. An
            // empty grid gives 0 rows and falls back to 1 column.
            int slots = cols * rows;
            int rs = DockRows(cols, rows);
            return rs > 0 ? (slots + rs - 1) / rs : 1;
        }

        private Tip TipFor(GridSkin.Cellv c)
        {
            // No tooltip until a layout has assigned _inv. An item gets an item tip, an empty
            // locked slot gets an empty-slot tip, and an empty unlocked slot gets none.
            if (_inv == null) return null;
            ItemDrop.ItemData item = _inv.GetItemAt(c.X, c.Y);
            bool locked = !_extra && Slots.CLocked(c.X, c.Y);
            if (item != null) return Tips.ForItem(item, 3, locked);
            if (!locked) return null;
            return Tips.Empty(Loc.EmptySlot, null, true, 3, null, null);
        }

        private static CanvasGroup Group(Component c)
        {
            // Reuses an existing CanvasGroup so repeated calls don't stack components.
            return c.GetComponent<CanvasGroup>() ?? c.gameObject.AddComponent<CanvasGroup>();
        }

        private static void Fade(CanvasGroup g, bool hide)
        {
            // Unity's bool conversion also skips destroyed groups.
            if (!g) return;
            g.alpha = hide ? 0f : 1f;
            g.blocksRaycasts = g.interactable = !hide;
        }

        /// <summary>Donate the game's own grid to this panel when on (and scroll it),
        /// or hide our widgets and hand it back. Our UpdateInventory is what lays the
        /// grid out from then on.</summary>
        public void Apply(bool on)
        {
            // Repeated calls with the same value do nothing.
            if (_applied == on) return;
            _applied = on;
            if (!_extra)
            {
                // Only the main container fades the vanilla container column. Its CanvasGroup is
                // fetched or added once and cached.
                if (_vanilla == null) _vanilla = Group(_gui.m_container);
                Fade(_vanilla, on);
            }
            // GridSkin.Detach is called in both directions, before the grid is reparented or
            // restored.
            GridSkin.Detach(_grid, _ig, on);
            if (on)
            {
                _grid.SetParent(_gridHost, false);
                // A top-left anchor and pivot let ScrollTo move the grid with anchoredPosition.y =
                // _top * 70.
                _grid.anchorMin = _grid.anchorMax = _grid.pivot = new Vector2(0f, 1f);
                _grid.anchoredPosition = Vector2.zero;
                // A new attachment starts unscrolled, and the skin's adopted marker is cleared.
                _top = 0;
                _attached = true;
                _skin.Adopted = -1;
            }
            else
            {
                // Hiding first clears hover state and zeroes the shared DockExtra and Fit before
                // the grid goes back.
                Show(false);
                _grid.SetParent(_gridParent, false);
                // Restores sibling order and the exact anchors and offsets captured in the
                // constructor.
                _grid.SetSiblingIndex(_gridIndex);
                _grid.anchorMin = _gridMin;
                _grid.anchorMax = _gridMax;
                _grid.pivot = _gridPivot;
                _grid.offsetMin = _gridOffMin;
                _grid.offsetMax = _gridOffMax;
                _attached = false;
                _skin.Release();
            }
        }

        /// <summary>Place the container panel. Docked, it sits under the inventory's top
        /// edge at native scale and reports its measured height; undocked, it takes the
        /// container scale and its slot in the right-side stack.</summary>
        private void PlacePanel()
        {
            if (_docked)
            {
                // Reports the rail height to the inventory only while shown, and only when it
                // changed.
                if (_shown && _dockH > 0f && InventoryView.DockExtra != _dockH)
                    InventoryView.DockExtra = _dockH;
                var d0 = new Vector2(0f, 1f);
                // Each property is compared before it is written, since this runs every frame.
                if (_panel.anchorMin != d0) _panel.anchorMax = _panel.pivot = _panel.anchorMin = d0;
                if (_panel.localScale.x != 1f) _panel.localScale = Vector3.one;
                // The rail sits at the inventory's current left edge. Its y is the inventory top
                // plus the dock offset and slide offset, negated because the anchor is top-left.
                var dv = new Vector2(InventoryView.LeftNow, -(InventoryView.TopNow + InventoryView.DockTop + InventoryView.SlideY));
                if (_panel.anchoredPosition != dv) _panel.anchoredPosition = dv;
                return;
            }
            var anchor = new Vector2(1f, 1f);
            if (_panel.anchorMin != anchor) _panel.anchorMax = _panel.pivot = _panel.anchorMin = anchor;
            // Undocked, the panel uses the container scale preference. It reports its scaled width
            // while shown, and takes slot 2 of the right-side stack shifted left by ChestShift.
            float s = Prefs.Container.Scale;
            if (_panel.localScale.x != s) _panel.localScale = new Vector3(s, s, 1f);
            if (_shown) InventoryView.RightPanelW = _w * s;
            InventoryView.RightFixed = 0f;
            var rPos = InventoryView.RightAt(2, Right) -
                       new Vector2(InventoryView.ChestShift, 0f);
            InventoryView.RightAdd(2, _panel);
            if (_panel.anchoredPosition != rPos) _panel.anchoredPosition = rPos;
        }

        /// <summary>Docked-rail fit 0..1: the largest scale, in hundredths, that keeps
        /// the rail within the available height and width. 1 = native.</summary>
        private static float DockFit(int cols, int rows)
        {
            // Total rail height at native scale. For a 5 x 4 grid (3 rail rows) this is 32 +
            // DockTop + 36 + 8 + 210 - 6 + 22 + 8, which is 310 + DockTop.
            float h = Top + InventoryView.DockTop + DockRow + 8f
                + DockRows(cols, rows) * Space - 6f + PadBottom + 8f;
            // Takes the smallest of 1, the height ratio and the width fit, and floors it to
            // hundredths, so 0.876 becomes 0.87. Callers refuse to dock below 0.6.
            return Mathf.Floor(Mathf.Min(1f, InventoryView.AvailH / h,
                InventoryView.WidthFit) * 100f) / 100f;
        }

        /// <summary>Switch the chrome between a framed panel and the inventory's
        /// docked rail (no frame, icon or craft controls); socket views hide the tools.</summary>
        private void SetMode(bool docked, bool sockets)
        {
            _docked = docked;
            _sockets = sockets;
            _skin.Release();         // cells belonged to the other ancestor
            // Socket views hide the put/take buttons and the sort strip.
            bool tools = !sockets;
            _putAll.Root.gameObject.SetActive(tools);
            _putSim.Root.gameObject.SetActive(tools);
            _takeAll.Root.gameObject.SetActive(tools);
            _takeSim.Root.gameObject.SetActive(tools);
            _seg.Root.gameObject.SetActive(tools);
            _frame.gameObject.SetActive(!docked);
            _iconSlot.gameObject.SetActive(!docked);
            // The crafting toggle and the Put/Take/Crafting captions exist only in the framed,
            // non-socket layout.
            _craft.Root.gameObject.SetActive(!docked && tools);
            _craftLabel.gameObject.SetActive(!docked && tools);
            _putLabel.gameObject.SetActive(!docked && tools);
            _takeLabel.gameObject.SetActive(!docked && tools);

            // Returning to the framed layout restores the header positions and caption width that
            // LayoutDocked changed, and shows the caption again.
            if (!docked)
            {
                // Undocked mode has no measured rail height or dock-fit scale.
                _dockH = 0f;
                InventoryView.DockExtra = 0f;
                InventoryView.Fit = 1f;
                _title.rectTransform.anchoredPosition = _titlePos;
                _sub.rectTransform.anchoredPosition = _subPos;
                _sub.rectTransform.sizeDelta = new Vector2(400f, _sub.rectTransform.sizeDelta.y);
                _seg.Root.anchoredPosition = _segPos;
                _sub.gameObject.SetActive(true);
            }
            // Invalidates the cached size so the next Tick compares unequal and runs Layout for
            // the new mode.
            _cols = _rows = -1;
        }

        /// <summary>Dock layout: a compact rail with the title and caption on one row,
        /// icon-only sort and transfer buttons, and the slots restacked beneath.</summary>
        private void LayoutDocked(int cols, int rows)
        {
            _cols = cols;
            _rows = rows;

            // Docked sort items get the compact label setting, and the toolbar buttons get no
            // text.
            _seg.SetLabels(new[] { Loc.SortName, Loc.SortWeight, Loc.SortCategory }, true);
            _putAll.SetLabel(null);
            _putSim.SetLabel(null);
            _takeAll.SetLabel(null);
            _takeSim.SetLabel(null);
            _hint.gameObject.SetActive(false);

            TextStyle heading = TextStyles.Heading, legend = TextStyles.Legend;
            // Centres the title inside the 36 px row, correcting for the font's ascent.
            _title.rectTransform.anchoredPosition = new Vector2(
                PadX, -((DockRow - heading.Size * 1.3f) * 0.5f + heading.Baseline(1.3f) - heading.Asc * heading.Size));
            _title.rectTransform.sizeDelta = new Vector2(260f,
                _title.rectTransform.sizeDelta.y);
            // The caption starts 12 px after the measured title, which is capped at 260.
            _dockTw = Mathf.Min(260f, Ui.Measure(_title, _title.text).x);
            _sub.rectTransform.anchoredPosition = new Vector2(
                PadX + _dockTw + 12f, -((DockRow - legend.Size * 1.3f) * 0.5f + legend.Baseline(1.3f) - legend.Asc * legend.Size + 1f));

            // Stacked slot rail.
            int rs = DockRows(cols, rows);
            int cw = DockWidth(cols, rows);
            _dockCols = cw;
            // The rail starts at y = 74 - 30 = 44 under the one-line header.
            _gridHost.anchoredPosition = new Vector2(PadX, -(RowTop - 30f));
            _gridHost.sizeDelta = new Vector2(cw * Space, rs * Space);
            // Equal row and visible counts turn off the mask and scrollbar and reset the scroll to
            // row 0.
            Scroll(rs, rs);   // docked: show the whole rail, no scrolling
            _grid.sizeDelta = new Vector2(cw * Space, rs * Space);

            // Panel height is 44 + rows * 70 - 6; for 3 rail rows that is 248.
            _panel.sizeDelta = new Vector2(_w, RowTop - 30f + rs * Space - 6f);

            // Aligns the toolbar and sets _w and the panel width to the inventory width.
            DockWidthSync();
            // The reported dock height is 10 px more than the panel height; 3 rows give 258.
            _dockH = 54f + rs * Space - 6f;
            InventoryView.DockExtra = _dockH;
            PlacePanel();
        }

        private void PressAlien()
        {
            // Forwards the press only while the mirrored button exists and is interactable, and
            // AlienWhy found no reason to block it.
            if (_alienSrc && _alienSrc.interactable && _alienWhy == null)
                _alienSrc.onClick.Invoke();
        }

        /// <summary>Mod-registered buttons in the inventory's action column: active,
        /// interactable children of m_container other than the take-all/stack-all
        /// buttons. Returns null when absent.</summary>
        private UnityEngine.UI.Button FindAlien()
        {
            // Scans the container column for the first active, interactable button that is neither
            // take-all nor stack-all.
            RectTransform con = _gui.m_container;
            if (!con) return null;
            for (int i = 0; i < con.childCount; i++)
            {
                Transform t = con.GetChild(i);
                if (!t.gameObject.activeSelf) continue;
                if (t == _gui.m_takeAllButton.transform
                    || t == _gui.m_stackAllButton.transform) continue;
                var b = t.GetComponent<UnityEngine.UI.Button>();
                if (b && b.interactable) return b;
            }
            return null;
        }

        /// <summary>Why the action cannot run; null when the first two items are
        /// differently named gems of one tier.</summary>
        private static string AlienWhy(Inventory inv)
        {
            // Checks run in order: fewer than two items, the same name, either item not a gem
            // (tier below 0), then unequal tiers. Two differently named tier-2 gems pass with
            // null.
            if (inv == null) return null;
            var items = inv.GetAllItems();
            if (items.Count < 2) return Loc.AlienNeedTwo;
            if (items[0].m_shared.m_name == items[1].m_shared.m_name)
                return Loc.AlienNeedDifferent;
            int a = Gems.GemTier(items[0]), b = Gems.GemTier(items[1]);
            if (a < 0 || b < 0) return Loc.AlienNotGems;
            return a == b ? null : Loc.AlienTier;
        }

        /// <summary>Drive the companion button while the gem window is open: mirror
        /// the mod's own button if present, dim it while the action cannot run (the
        /// tooltip says why) and keep it placed beside the toolbar.</summary>
        private void TickAlien(Inventory gemInv)
        {
            // Throttles the scan to every 0.15 s of unscaled time, but rescans at once if the
            // mirrored button was deactivated.
            _alienPoll -= Time.unscaledDeltaTime;
            if (_alienPoll > 0f && (!_alienSrc || _alienSrc.gameObject.activeSelf)) return;
            _alienPoll = 0.15f;
            var found = FindAlien();
            // When the source changes, the mirror is shown or hidden to match and copies the
            // source's text, or "OK" if it has none.
            if (found != _alienSrc)
            {
                _alienSrc = found;
                _alien.Root.gameObject.SetActive(found != null);
                if (found)
                {
                    var tmp = found.GetComponentInChildren<TMP_Text>(true);
                    _alien.SetLabel(tmp ? tmp.text : "OK");
                }
                // A docked toolbar has to reflow because the mirror's width is reserved in
                // DockWidthSync.
                if (_docked && !_sockets) DockWidthSync();
            }
            if (!_alienSrc) return;

            _alienWhy = AlienWhy(gemInv);
            _alien.SetEnabled(_alienWhy == null);
            // Dims to 45% alpha while blocked, writing only when the value changes.
            float dim = _alienWhy == null ? 1f : 0.45f;
            if (_alienGroup.alpha != dim) _alienGroup.alpha = dim;
            float bw = _alien.Width;
            // Docked non-socket: left of the toolbar. Docked socket view: left of the close button
            // if shown, otherwise at the right edge. Framed: left of the sort strip.
            float ax = _docked && !_sockets
                ? InventoryView.W - PadX - ToolsW() - 6f - bw
                : _docked
                    ? InventoryView.W - PadX
                      - (_gemClose.Root.gameObject.activeSelf
                        ? _gemClose.Width + 6f : 0f) - bw
                    : _w - PadX - _seg.Width - 8f - bw;
            // Docked, the button shares the toolbar's row height; framed, it sits at a fixed -21.
            float ay = _docked ? _takeSim.Root.anchoredPosition.y : -21f;
            var ap = new Vector2(ax, ay);
            if (_alien.Root.anchoredPosition != ap) _alien.Root.anchoredPosition = ap;
        }

        private void PlaceGemClose()
        {
            // The close button sits flush right inside the rail or panel width, on the toolbar row
            // when docked.
            float cx = (_docked ? InventoryView.W : _w) - PadX - _gemClose.Width;
            var cp = new Vector2(cx, _docked ? _takeSim.Root.anchoredPosition.y : -18f);
            if (_gemClose.Root.anchoredPosition != cp) _gemClose.Root.anchoredPosition = cp;
        }

        private float ToolsW()
        {
            // Four button widths plus three 6 px gaps.
            return _putAll.Width + 6f + _putSim.Width
                + 6f + _takeAll.Width + 6f + _takeSim.Width;
        }

        /// <summary>Right-align the put/take toolbar and sort icons inside the rail
        /// width, and size the caption to the room left (hiding it when too narrow).</summary>
        private void DockWidthSync()
        {
            // Lays the four buttons out left to right, ending at W - PadX. With W 600 and tools
            // 160, the first button starts at 418.
            float tw = ToolsW();
            float W = InventoryView.W;
            float right = W - PadX - tw;
            // The mirror button's width plus a gap is reserved only when it is active outside
            // socket views.
            float alienW = _alien.Root.gameObject.activeSelf && !_sockets
                ? _alien.Width + 6f : 0f;
            float rightReserve = tw + alienW;
            _putAll.Root.anchoredPosition = new Vector2(right, 0f);
            right += _putAll.Width + 6f;
            _putSim.Root.anchoredPosition = new Vector2(right, 0f);
            right += _putSim.Width + 6f;
            _takeAll.Root.anchoredPosition = new Vector2(right, 0f);
            right += _takeAll.Width + 6f;
            _takeSim.Root.anchoredPosition = new Vector2(right, 0f);

            // The sort strip sits left of the reserved toolbar area by a further 16 px, using a
            // negative x offset.
            _seg.Root.anchoredPosition = new Vector2(
                -(PadX + rightReserve + 16f), -2f);
            // Room left for the caption between the title and the sort strip. For example, W 600,
            // reserve 160, strip 120 and title 200 give 600 - 22 - 160 - 16 - 120 - 12 - 234 = 36,
            // so the caption is hidden.
            float subW = W - PadX - rightReserve - 16f
                - _seg.Width - 12f - (PadX + _dockTw + 12f);
            bool subShow = subW >= 70f;   // drop the caption in very narrow rails
            if (_sub.gameObject.activeSelf != subShow)
                _sub.gameObject.SetActive(subShow);
            _sub.rectTransform.sizeDelta = new Vector2(
                Mathf.Max(0f, subW), _sub.rectTransform.sizeDelta.y);
            // Adopting the rail width stops Tick's _w != InventoryView.W check from re-running
            // this every frame.
            _w = W;
            _panel.sizeDelta = new Vector2(_w, _panel.sizeDelta.y);
        }

        private void Show(bool on)
        {
            if (_shown == on) return;
            _shown = on;
            // Times the activation under Perf slot 14.
            long b = Perf.Begin();
            _panel.gameObject.SetActive(on);
            Perf.End(14, b);
            if (!on)
            {
                // Hiding clears hover state and resets the shared dock height and fit, so the
                // inventory lays out without the rail.
                _skin.ClearHover();
                GridSkin.HoverCell = null;
                InventoryView.DockExtra = 0f;
                InventoryView.Fit = 1f;
            }
        }

        private Tip TbTip(int i, string title, string body)
        {
            // An unbound shortcut (MainKey None) shows no key line.
            var sc = Plugin.ChestKeys[i].Value;
            string key = sc.MainKey == KeyCode.None ? null : Plugin.KeyName(sc);
            var tip = _tbTips[i];
            // A hash of title, body and key acts as a version, so the tip is rebuilt only when one
            // of them changes. Overflow wraps silently; only equality matters.
            int v = title.GetHashCode() * 31 + body.GetHashCode();
            if (key != null) v = v * 31 + key.GetHashCode();
            if (tip.Version == v) return tip;
            tip.Reset(title, v);
            tip.Sub = body;
            if (key != null) tip.AddKey(key, Loc.HintHotkey);
            return tip;
        }

        private void TickKeys()
        {
            // Hotkeys are ignored in socket views and while typing or capturing a binding. Only
            // the first pressed key acts each frame, and transfers win over sorts.
            if (_sockets || CraftView.Typing || SettingsView.Capturing) return;
            for (int i = 0; i < 4; i++)
                if (Plugin.Pressed(Plugin.ChestKeys[i].Value)) { Run(i); return; }
            for (int i = 0; i < 3; i++)
                if (Plugin.Pressed(Plugin.ChestSortKeys[i].Value)) { OnSort(i); return; }
        }

        private void Run(int op)
        {
            var p = Player.m_localPlayer;
            // No transfer without a local player or an assigned inventory, while inactive, or
            // while teleporting.
            if (!p || _inv == null || !Plugin.Active || p.IsTeleporting()) return;
            Inventory inv = p.GetInventory();
            bool hotbar = Plugin.TransferHotbar.Value;
            // Slots.Current is passed as the acting container only when Muc.Remote reports it;
            // otherwise null.
            var acting = Muc.Remote(Slots.Current) ? Slots.Current : null;
            int n = op == 0 ? Transfer.PutAll(inv, _inv, hotbar, acting)
                : op == 1 ? Transfer.PutSimilar(inv, _inv, hotbar, acting)
                : op == 2 ? Transfer.TakeAll(inv, _inv, acting)
                : Transfer.TakeSimilar(inv, _inv, acting, true);
            // The move effect plays only when the transfer reports a count above 0.
            if (n > 0)
                _gui.m_moveItemEffects.Create(_gui.transform.position,
                    Quaternion.identity, null, 1f);
        }

        private void OnSort(int mode)
        {
            if (_inv == null || !Plugin.Active) return;
            // When Muc.Remote reports the current container, sorting is refused with the shared
            // message; a local sort always plays the move effect.
            if (Muc.Remote(Slots.Current)) { Shared(); return; }
            Slots.SortContainer(_inv, mode);
            _gui.m_moveItemEffects.Create(_gui.transform.position,
                Quaternion.identity, null, 1f);
        }

        private void ToggleCraft()
        {
            var con = Slots.Current;
            if (!Plugin.Active || !con) return;
            if (Muc.Remote(con)) { Shared(); return; }
            // Flips the container's crafting block; _craftOn = -1 makes the next Tick redraw the
            // hammer icon.
            Stock.SetBlocked(con, !Stock.Blocked(con));
            _craftOn = -1;
        }

        public static void Shared()
        {
            var p = Player.m_localPlayer;
            // Shows a centre-screen notice; does nothing without a local player.
            if (p) p.Message(MessageHud.MessageType.Center, Loc.ChestShared);
        }

        private Tip CraftTip()
        {
            var con = Slots.Current;
            // With no current container the tip shows the crafting-on text.
            bool off = con && Stock.Blocked(con);
            return Tips.Text(_craftTip, off ? Loc.ChestCraftOff : Loc.ChestCraftOn,
                off ? Loc.ChestCraftOffTip : Loc.ChestCraftOnTip);
        }

        private void Layout(int cols, int rows)
        {
            // Times the layout under Perf slot 7.
            long b = Perf.Begin();
            LayoutBody(cols, rows);
            Perf.End(7, b);
        }

        /// <summary>Size and place the panel to fit <paramref name="cols"/> x
        /// <paramref name="rows"/>. Labels are set here because the widths depend on
        /// their measured text.</summary>
        private void LayoutBody(int cols, int rows)
        {
            if (_docked)
            {
                LayoutDocked(cols, rows);
                return;
            }
            _cols = cols;
            _rows = rows;
            // 8+ columns is wide enough for the lock hint on the button row; 6+ columns is roomy
            // enough for text labels on the toolbar.
            bool wide = cols >= 8;
            bool roomy = cols >= 6;

            _seg.SetLabels(new[] { Loc.SortName, Loc.SortWeight, Loc.SortCategory }, !wide);
            _putAll.SetLabel(roomy ? Loc.All : null);
            _putSim.SetLabel(roomy ? Loc.Similar : null);
            _takeAll.SetLabel(roomy ? Loc.All : null);
            _takeSim.SetLabel(roomy ? Loc.Similar : null);
            _putLabel.text = Loc.Put;
            _takeLabel.text = Loc.Take;

            // With a gamepad the hint shows only the stick label, and the plus sign and click
            // keycap are hidden.
            bool pad = Pad.On;
            _hintText.text = Loc.LockSlot;
            _hintAlt.Set(pad ? Pad.Label(Pad.Btn.LS) : Plugin.LockName);
            _hintClick.Set(Plugin.KeyName(new KeyboardShortcut(KeyCode.Mouse0)));
            _hintPlus.gameObject.SetActive(!pad);
            _hintClick.Root.gameObject.SetActive(!pad);

            float spPut = _putAll.Width + 6f + _putSim.Width;
            float spTake = _takeAll.Width + 6f + _takeSim.Width;
            _craftLabel.text = Loc.Crafting;
            float craftW = Mathf.Max(_craft.Width, Ui.Measure(_craftLabel, Loc.Crafting).x + 4f);
            // Width of the button row: the put pair, the take pair and the craft column, separated
            // by 16 px gaps.
            float opsW = spPut + 16f + spTake + 16f + craftW;

            float gridW = cols * Space - 6f;
            // At least MinW, and wide enough for the grid or the button row plus padding. For 8
            // columns, 554 + 44 = 598 if the row is narrower.
            float w = Mathf.Max(MinW, Mathf.Max(gridW, opsW) + PadX * 2f);

            int total = cols * rows;
            float titleNat = Ui.Measure(_title, _title.text).x;
            // The caption is measured with total in all three fields as its expected widest form.
            // The header width is capped at 760.
            float subNat = Ui.Measure(_sub, Loc.SlotsCount(total) + " · "
                    + string.Format(Loc.Used, total) + " · "
                    + string.Format(Loc.LockedCount, total)).x;
            w = Mathf.Max(w, Mathf.Min(760f, Mathf.Ceil(
                HeaderH + 12f + Mathf.Max(titleNat, subNat)
                + 12f + _seg.Width + PadX * 2f)));
            float hintW = 0f;
            if (wide)
            {
                float lw = Ui.Measure(_hintText, _hintText.text).x;
                _hintText.rectTransform.anchoredPosition = new Vector2(0f, _hintText.rectTransform.anchoredPosition.y);
                float hx = lw + 6f;
                _hintAlt.Root.anchoredPosition = new Vector2(hx, 0f);
                hx += _hintAlt.Root.sizeDelta.x;
                if (!pad)
                {
                    hx += 6f;
                    _hintPlus.rectTransform.anchoredPosition = new Vector2(hx, _hintPlus.rectTransform.anchoredPosition.y);
                    hx += Ui.Measure(_hintPlus, "+").x + 6f;
                    _hintClick.Root.anchoredPosition = new Vector2(hx, 0f);
                    hx += _hintClick.Root.sizeDelta.x;
                }
                hintW = hx;
                _hint.sizeDelta = new Vector2(hintW, DockRow);
                // Right-anchored on the button row, so its x is -PadX.
                _hint.anchoredPosition = new Vector2(-PadX, -RowTop);
                // The hint shares the button row, so the panel grows to fit both.
                w = Mathf.Max(w, opsW + 16f + hintW + PadX * 2f);
            }
            _hint.gameObject.SetActive(wide);

            // Narrow layouts centre the button row; roomy ones start it at PadX.
            float x = !roomy ? (w - opsW) * 0.5f : PadX;
            _putAll.Root.anchoredPosition = new Vector2(x, -RowTop);
            _putSim.Root.anchoredPosition = new Vector2(x + _putAll.Width + 6f, -RowTop);
            _putLabel.rectTransform.anchoredPosition = new Vector2(
                x, _putLabel.rectTransform.anchoredPosition.y);
            _putLabel.rectTransform.sizeDelta = new Vector2(spPut, _putLabel.rectTransform.sizeDelta.y);
            x += spPut + 16f;
            _takeAll.Root.anchoredPosition = new Vector2(x, -RowTop);
            _takeSim.Root.anchoredPosition = new Vector2(x + _takeAll.Width + 6f, -RowTop);
            _takeLabel.rectTransform.anchoredPosition = new Vector2(
                x, _takeLabel.rectTransform.anchoredPosition.y);
            _takeLabel.rectTransform.sizeDelta = new Vector2(spTake, _takeLabel.rectTransform.sizeDelta.y);
            x += spTake + 16f;
            // The hammer is centred in a column as wide as its caption or itself.
            _craft.Root.anchoredPosition = new Vector2(x + (craftW - _craft.Width) * 0.5f, -RowTop);
            _craftLabel.rectTransform.anchoredPosition = new Vector2(
                x, _craftLabel.rectTransform.anchoredPosition.y);
            _craftLabel.rectTransform.sizeDelta = new Vector2(craftW, _craftLabel.rectTransform.sizeDelta.y);

            // The grid is centred. Visible rows are capped by FitRows, so a 10-row chest with room
            // for 6 shows 6 and scrolls.
            float gx = (w - gridW) * 0.5f;
            int visible = Mathf.Min(rows, FitRows());
            _gridHost.anchoredPosition = new Vector2(gx, -GridTop);
            // The host is only as tall as the visible rows, while the grid keeps its full height;
            // Scroll decides whether the mask clips it.
            _gridHost.sizeDelta = new Vector2(cols * Space, visible * Space - 6f);
            _grid.sizeDelta = new Vector2(cols * Space, rows * Space);
            _bar.anchoredPosition = new Vector2(gx + gridW + 8f, -GridTop);
            _bar.sizeDelta = new Vector2(3f, visible * Space - 6f);
            Scroll(rows, visible);

            // Panel height, for example 4 visible rows: 142 + 280 - 6 + 22 = 438.
            float h = GridTop + visible * Space - 6f + PadBottom;
            _w = w;
            _panel.sizeDelta = new Vector2(w, h);
            // The preset box matches the panel's scaled size.
            if (!_extra && !_docked) InventoryView.GhostSize = new Vector2(w, h) * Prefs.Container.Scale;
            PlacePanel();   // re-apply the scale for the (possibly resized) panel

            // The title and caption get the width left after padding, the icon and the sort strip.
            _title.rectTransform.sizeDelta = new Vector2(w - PadX * 2f - HeaderH - 12f -
                (_seg.Width + 12f), _title.rectTransform.sizeDelta.y);
            _sub.rectTransform.sizeDelta = _title.rectTransform.sizeDelta;
            // Forces Tick to rewrite the caption after every layout.
            _lastUsed = -1;
        }

        /// <summary>How many grid rows fit on screen below the grid's top; anything
        /// more scrolls. At least four rows are always shown.</summary>
        private static int FitRows()
        {
            const float bottom = 16f;
            // Screen height minus the space above the grid and the bottom margins. A height of
            // 1080 gives 874, so 12 rows fit; fewer than 4 is raised to 4.
            float avail = InventoryView.ScreenH - Top - GridTop - 22f - bottom + 6f;
            return Mathf.Max(4, Mathf.FloorToInt(avail / Space));
        }

        private void Scroll(int rows, int vis)
        {
            _vis = vis;
            // Scrolling is on only when rows overflow. When off, the scroll resets to row 0; when
            // on, the current row is kept and re-clamped.
            bool on = rows > vis;
            if (_gridMask.enabled != on) _gridMask.enabled = on;
            if (_bar.gameObject.activeSelf != on) _bar.gameObject.SetActive(on);
            ScrollTo(on ? _top : 0);
        }

        private void ScrollTo(int top)
        {
            // With 10 rows and 4 visible, max is 6 and _top is clamped to 0..6. The grid is pushed
            // up by _top * 70.
            int max = Mathf.Max(0, _rows - _vis);
            _top = Mathf.Clamp(top, 0, max);
            _grid.anchoredPosition = new Vector2(0f, _top * Space);
            if (max <= 0) return;
            float track = _bar.sizeDelta.y;
            // The thumb is proportional to visible over total rows, but never under 18. A 274
            // track with 4 of 10 rows gives 109.6, and _top 3 puts it at -(274 - 109.6) * 3 / 6 =
            // -82.2.
            float th = Mathf.Max(PadTop, track * _vis / (float)_rows);
            _thumb.sizeDelta = new Vector2(3f, th);
            _thumb.anchoredPosition = new Vector2(0f, -(track - th) * _top / (float)max);
        }

        /// <summary>Mouse wheel over the grid scrolls an undocked layout that has
        /// more rows than fit.</summary>
        private void TickScroll()
        {
            // Only undocked layouts with overflow scroll.
            if (_docked || _rows <= _vis) return;
            float d = ZInput.GetMouseScrollWheel();
            if (d == 0f) return;
            var canvas = _panel.GetComponentInParent<Canvas>();
            // Overlay canvases need a null camera for the hit test; other modes use the canvas
            // camera.
            Camera cam = canvas == null || canvas.renderMode == RenderMode.ScreenSpaceOverlay
                ? null : canvas.worldCamera;
            if (!RectTransformUtility.RectangleContainsScreenPoint(_gridHost, ZInput.pointerPosition, cam)) return;
            // Wheel up (positive) moves one row up, wheel down one row down; ScrollTo clamps.
            ScrollTo(_top - (d > 0f ? 1 : -1));
        }

        /// <summary>Force the game to rebuild every grid element (after the panel
        /// moves between ancestors - hit-testing must see the new canvas).</summary>
        public static void ResetGrid(InventoryGrid ig)
        {
            // Empties the grid's element list and invalidates its stored size.
            GridSkin.ElementsOf(ig).Clear();
            GridW(ig) = -1;
            GridH(ig) = -1;
        }

        private void TickExtra(bool open, bool closed)
        {
            // With the inventory closed, the panel hides on the closing frame and otherwise keeps
            // its placement updated.
            if (!open) { if (closed) Show(false); else if (_shown) PlacePanel(); return; }
            var pl = Player.m_localPlayer;
            var con = Slots.Current;
            Inventory inv = pl ? Backpacks.Inventory(pl) : null;
            bool container = con && _gui.IsContainerOpen();
            // 0 when there is nothing to show or a socket view is open.
            float fit = _attached && inv != null
                && !(container && Backpacks.IsContainer(con))
                && EpicLoot.Sockets(out _) == null
                && Gems.Sockets(out _) == null
                ? DockFit(inv.GetWidth(), inv.GetHeight()) : 0f;
            // Below 0.6 fit, or with the inventory layout preference off, the backpack panel
            // hides.
            if (fit < 0.6f || !Prefs.Inventory.Active) { Show(false); return; }
            // The backpack panel only ever uses the docked, non-socket mode.
            if (!_docked) SetMode(true, false);
            if (InventoryView.Fit != fit) InventoryView.Fit = fit;
            Show(true);
            if (_w != InventoryView.W && _cols >= 0) DockWidthSync();
            var drag = DragItem(_gui);
            // Destroyed cells stay in the element list; prune them first.
            var cells = GridSkin.ElementsOf(_ig);
            // Walks backwards so RemoveAt doesn't skip entries; destroyed Unity objects test
            // false.
            for (int i = cells.Count - 1; i >= 0; i--)
                if (!cells[i]) cells.RemoveAt(i);
            // A cell count that disagrees with the backpack size, or a different backpack,
            // invalidates the grid size and releases adopted cells.
            bool stale = cells.Count != inv.GetWidth() * inv.GetHeight() || inv != _inv;
            if (stale) { GridW(_ig) = -1; GridH(_ig) = -1; if (_skin.Adopted >= 0) _skin.Release(); }
            long t = Perf.Begin();
            // The game's own UpdateInventory builds and fills the cells; timed under Perf slot 16.
            _ig.UpdateInventory(inv, pl, drag);
            Perf.End(16, t);
            if (_ig.m_gridRoot.anchoredPosition != Vector2.zero)
                _ig.m_gridRoot.anchoredPosition = Vector2.zero;
            PlacePanel();
            int cols = inv.GetWidth(), rows = inv.GetHeight();
            string lang = Loc.Stamp, name = inv.GetName();
            // Relayout only on a change of backpack, size, language stamp, name reference or key
            // bindings.
            if (inv != _inv || cols != _cols || rows != _rows || lang != _lang
                || (object)name != (object)_lastName || _keyVer != Plugin.KeyVersion)
            {
                _keyVer = Plugin.KeyVersion; _lang = lang; _inv = inv; _lastName = name;
                _title.text = Loc.Item(name);
                Layout(cols, rows);
            }
            // The backpack caption shows slots and used counts, without a locked count.
            int used = inv.NrOfItems(), total = cols * rows;
            if (used != _lastUsed || total != _lastTotal)
            {
                _lastUsed = used; _lastTotal = total;
                _sub.text = Loc.SlotsCount(total) + " · " + string.Format(Loc.Used, used);
            }
            var elements = GridSkin.ElementsOf(_ig);
            // The skin re-adopts the cells when they changed, then updates them using the lock
            // function.
            if (_skin.Stale(elements)) _skin.Adopt(_ig, cols, rows);
            _skin.Tick(inv, _lockFn);
        }

        public void Tick(bool open, bool closed)
        {
            // Nothing runs before Apply(true). The sort strip snaps on each open frame.
            if (!_applied) return;
            if (open) _seg.Snap();
            if (_extra) { TickExtra(open, closed); return; }
            if (!open) { if (closed) Show(false); else if (_shown) PlacePanel(); return; }
            var con = Slots.Current;
            ItemDrop.ItemData socketItem;
            // EpicLoot sockets are checked first; gemSockets is true only when the Gems socket
            // view supplied the inventory.
            Inventory sockets = EpicLoot.Sockets(out socketItem);
            bool gemSockets = false;
            if (sockets == null) { sockets = Gems.Sockets(out socketItem); gemSockets = sockets != null; }
            bool mod = sockets != null;
            // The panel shows for any socket view, or for an open container that is owned, passes
            // Muc.Remote, or is viewed through runic storage, and only while the grid is attached.
            bool on = _attached && (mod || (con && (con.IsOwner() || Muc.Remote(con)
                || RunicStorage.Views(con))) && _gui.IsContainerOpen());
            if (!on) { Show(false); return; }

            // The gem close button is toggled only when the gem state changes; it is placed every
            // frame while shown.
            bool gems = gemSockets;
            if (gems != _gems)
            {
                _gems = gems;
                _gemClose.Root.gameObject.SetActive(gems);
            }
            if (gems) PlaceGemClose();
            Inventory inv = mod ? sockets : con.GetInventory();
            // Socket views and dock-marked containers dock when the rail fits.
            float fit = mod || Docks.Is(con) ? DockFit(inv.GetWidth(), inv.GetHeight()) : 0f;
            bool dock = fit >= 0.6f && Prefs.Inventory.Active;
            // The mode changes only when docking or socket state changed, because SetMode releases
            // cells and forces a relayout.
            if (dock != _docked || mod != _sockets) SetMode(dock, mod);
            if (dock && InventoryView.Fit != fit) InventoryView.Fit = fit;
            Show(true);
            if (_docked && _w != InventoryView.W && _cols >= 0) DockWidthSync();
            TickAlien(gems ? inv : null);
            TickKeys();
            // Socket views always show the hammer as on; otherwise blocked containers show it off.
            int craft = mod || !Stock.Blocked(con) ? 0 : 1;
            if (craft != _craftOn)
            {
                _craftOn = craft;
                _craft.SetIcon(craft == 1 ? "hammeroff" : "hammer", craft == 1);
            }
            PlacePanel();   // scale follows the layout slider each frame (1 float compare)
            int cols = inv.GetWidth(), rows = inv.GetHeight();
            string lang = Loc.Stamp;    // same key as the body's: locked/empty tips on cached cells follow a language change
            string name = mod ? socketItem.m_shared.m_name : inv.GetName();
            // The fit row count matters only undocked; docked it stays 0 so screen changes don't
            // relayout the rail.
            int rows2 = _docked ? 0 : FitRows();
            // A different inventory starts scrolled to the top.
            if (inv != _inv) _top = 0;
            if (inv != _inv || cols != _cols || rows != _rows || lang != _lang
                || (object)name != (object)_lastName || rows2 != _fitRows || _keyVer != Plugin.KeyVersion)
            {
                _keyVer = Plugin.KeyVersion;
                _fitRows = rows2; _lang = lang; _inv = inv; _lastName = name;
                // Gem views use the socket title with the item name, EpicLoot views prefix the
                // item name with the sockets label, and containers use their own name.
                _title.text = gems ? Localization.instance.Localize(
                        "$jc_socket_container_title", Loc.Item(name))
                    : mod ? Localization.instance.Localize("$mod_epicloot_sockets")
                          + ": " + Loc.Item(name)
                    : Loc.Item(name);
                // A dock title for the container replaces the name when one is set.
                string dockTitle = mod || gems ? null : Docks.Title(con);
                if (!string.IsNullOrEmpty(dockTitle)) _title.text = dockTitle;
                Layout(cols, rows);
                // The icon uses the socket item's icon, the piece icon at 32 px, or a brass chest
                // glyph at 24 px.
                var iconPiece = mod || gems ? null : con.GetComponent<Piece>();
                bool hasPiece = iconPiece && iconPiece.m_icon;
                _icon.sprite = mod ? socketItem.GetIcon()
                    : hasPiece ? iconPiece.m_icon : Icons.Get("chest");
                _icon.color = hasPiece || mod ? Color.white : Palette.Brass;
                _icon.rectTransform.sizeDelta = hasPiece || mod ? new Vector2(32f, 32f) : new Vector2(24f, 24f);
                _icon.enabled = true;
            }

            // Slot usage; locked slots are reported separately.
            int used = inv.NrOfItems(), locked = Slots.LockedCount(inv), total = cols * rows;
            if (used != _lastUsed || locked != _lastLocked || total != _lastTotal)
            {
                _lastUsed = used;
                _lastLocked = locked;
                _lastTotal = total;
                string sub = Loc.SlotsCount(total) + " · " + string.Format(Loc.Used, used);
                if (locked > 0) sub += " · " + string.Format(Loc.LockedCount, locked);
                _sub.text = sub;
            }

            var elements = GridSkin.ElementsOf(_ig);
            if (_skin.Stale(elements)) _skin.Adopt(_ig, cols, rows);
            _skin.Tick(inv, _lockFn);
            // The wheel is handled after the layout and skin are current for this frame.
            TickScroll();
        }
    }
}
