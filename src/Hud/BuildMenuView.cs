/*
 * Replaces the game's build bar with a single scaled panel and keeps it in step with the game's
 * BuildUi. The constructor builds the fixed widgets once. Apply hides or restores the vanilla bar,
 * and Tick runs every frame while applied: it animates the fade, reads the current tool, piece
 * list and tag through reflected fields, and calls sync steps that compare hash signatures so each
 * one redoes its work only on a change or on a timer. Collect gathers the current tag's pieces,
 * applies the search, then the sub-category, then the station filter, and Virtualize binds the
 * result to pooled cells for the visible rows only. Choices go back through the game's own
 * methods. Gamepad focus moves between cells, rows and chips by their on-screen rects.
 */
using System;
using System.Collections.Generic;
using System.Text;
using BepInEx.Configuration;
using HarmonyLib;
using LanlaNia;
using LanlaNia.Components;
using LanlaNia.Core;
using LanlaNia.Inv;
using LanlaNia.Patches;
using LanlaNia.Theme;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using static LanlaNia.Components.Ui;

namespace LanlaNia.Hud
{
    // The build menu, one coherent surface in place of the vanilla bar: title and toolset tabs on
    // top, a category strip with sub-categories under it, the station list on the left, the piece
    // grid filling the rest, and the shortcut row along the bottom. When the tool hides the
    // advanced menu the strip, list, tabs and search go away and the grid takes the whole panel.
    public sealed class BuildMenuView
    {
        /// <summary>
        /// Panel size in panel-local units, before Scale is applied.
        /// </summary>
        private const float W = 1100f;
        private const float H = 640f;
        /// <summary>
        /// Default upward offset of the panel from the HUD centre. Tick never places it lower than
        /// this, and raises it further when the HUD's reserved area needs the room.
        /// </summary>
        private const float DY = 50f;

        /// <summary>
        /// Outer padding; PadX also sets the horizontal offset of the tabs, search box, esc key and
        /// station list from the panel edges.
        /// </summary>
        private const float PadX = 24f;
        private const float PadTop = 20f;
        private const float PadBottom = 22f;
        private const float HeaderH = 32f;

        /// <summary>
        /// TagW is the width shared by the station list, the special band and the search box. TagH
        /// is the station row height and also the height of the hint row.
        /// </summary>
        private const float TagW = 220f;
        private const float TagH = 40f;
        private const float TagGap = 3f;

        /// <summary>
        /// 20 + 32 + 14 = 66: the top edge of both the category strip and the special band.
        /// </summary>
        private const float TopY = PadTop + HeaderH + 14f;

        // The special action (destroy, repair) sits in its own band above the station list.
        private const float SpecialH = 56f;

        // Station list under the special band.
        private const float StationTop = TopY + SpecialH + 56f;

        /// <summary>
        /// ArrowW is also taken out of the width when the column count is worked out, so the grid
        /// never runs under the right-hand strip arrow.
        /// </summary>
        private const float ChipH = 34f;
        private const float ChipGap = 4f;
        private const float ArrowW = 26f;

        // Width of the category strip and of the sub-category band under it.
        private const float StripW = 812f;

        // The shortcut row under the grid.
        private const float FooterY = PadBottom + 556f;

        // Fixed cell. One per visible slot, not one per object the fields ever hold.
        private const int Cell = 72;
        /// <summary>
        /// A cell stride is 72 + 8 = 80. GridX is 24 + 220 + 20 = 264, the left edge of the strip,
        /// sub band, grid and hint row.
        /// </summary>
        private const float CellGap = 8f;
        private const float GridX = PadX + TagW + 20f;
        private const float SubH = 26f;
        private const float SubGap = 6f;
        /// <summary>
        /// StationKey returns this same literal for pieces without a station, and both the sort and
        /// Nearness compare against it.
        /// </summary>
        private const string NoStation = "-";  // Piece.m_craftingStation == null

        /// <summary>
        /// True while the search box or the dialog holds keyboard focus. Tick recomputes it each
        /// frame, and it is cleared when the menu hides or is un-applied.
        /// </summary>
        public static bool Typing;
        /// <summary>
        /// Set by the constructor so that the static EscDialog and PadOwns can reach the live view.
        /// </summary>
        private static BuildMenuView _instance;

        private BuildTagDialog _dlg;

        // Green/ready cell mark.
        private Sprite _sprReady;

        // Horizontally scrolling category strip, clipped, with arrows at either end.
        private RectTransform _strip;
        /// <summary>
        /// _stripOff is the current scroll of the category strip. _stripAim is the target it eases
        /// toward, or -1 when it is idle. _stripMax is the largest allowed offset, 0 when all chips
        /// fit.
        /// </summary>
        private RectTransform _stripContent;
        private RectTransform _arL;
        private RectTransform _arR;
        private float _stripOff, _stripAim = -1f, _stripMax;
        /// <summary>
        /// Last seen no-cost state, so that a toggle retints the cells.
        /// </summary>
        private bool _free;

        /// <summary>
        /// Key of the selected station row; null selects all stations.
        /// </summary>
        private string _stationSel;
        private readonly global::Hud _hud;
        private readonly RectTransform _hudroot;
        private readonly RectTransform _root;
        private readonly RectTransform _panel;
        private readonly CanvasGroup _group;
        private readonly TextMeshProUGUI _title;
        private readonly Seg _tabs;
        private readonly SearchBox _search;
        private readonly Keycap _esc;
        private readonly TextMeshProUGUI _escText;
        private readonly ScrollBox _tagBox;
        private readonly ScrollBox _grid;
        private readonly RectTransform _sepLine;
        private readonly Slot _special;
        private readonly TextMeshProUGUI _specialText;
        private readonly RectTransform _specialRoot;
        private readonly RectTransform _hintRoot;
        /// <summary>
        /// CanvasGroup on the game's own bar, used to fade it out while the view is applied.
        /// </summary>
        private CanvasGroup _vanilla;
        private BuildUi _ui;
        /// <summary>
        /// _applied is the state requested through Apply; _shown tracks whether the build UI is
        /// open in place mode; _anim is the fade progress from 0 to 1.
        /// </summary>
        private bool _applied;
        private bool _shown;
        private float _anim;
        /// <summary>
        /// Localization stamp last applied by Relocalize; a different stamp in Tick triggers
        /// another pass.
        /// </summary>
        private string _lang;
        /// <summary>
        /// Last HUD size and scale, so that SyncSize resizes only on change.
        /// </summary>
        private Vector2 _lastSize;
        private float _lastScale;
        /// <summary>
        /// Mirrors the tool's m_hideAdvancedMenu. It selects the full-width grid layout and hides
        /// the tabs, search, hints, strip and station list.
        /// </summary>
        private bool _hideAdvanced;
        private string _termsLang;
        private Piece _specialPiece;
        /// <summary>
        /// Instance id of the tool the title was made for. It is 0 when there is no tool, and -1
        /// forces SyncTitle to run again.
        /// </summary>
        private int _toolId;
        /// <summary>
        /// Whether the hint row currently shows pad glyphs rather than keys.
        /// </summary>
        private bool _hintPad;
        /// <summary>
        /// Gamepad focus: the kind of member focused and which piece, row or chip it is. Only the
        /// field matching _padKind is meaningful.
        /// </summary>
        private PadKind _padKind;
        private Piece _padPiece;
        private TagRow _padTag;
        private SubChip _padSub;
        /// <summary>
        /// The pooled cell currently drawn hovered because the pad focuses its piece.
        /// </summary>
        private PieceCell _padCell;
        private FocusRing _padRing;
        /// <summary>
        /// Gamepad scope for the dialog, created the first time the dialog is open under pad
        /// control.
        /// </summary>
        private PadScope _dlgPad;
        private bool _padOn;
        /// <summary>
        /// Frame on which the pad took over; buttons are swallowed for a few frames after it.
        /// </summary>
        private int _padStart;
        private bool _warmed;
        /// <summary>
        /// Set when cell tints must be recomputed without any change in which pieces the cells
        /// show.
        /// </summary>
        private bool _tintDirty;
        /// <summary>
        /// Prefab name of the player's current build selection, so a cell is marked selected by
        /// name and not by reference.
        /// </summary>
        private string _selectedName;
        private PieceCell _hoverCell;
        private Piece _hoverPiece;

        /// <summary>
        /// Current upward offset of the panel, starting at DY and recomputed in Tick.
        /// </summary>
        private float _dy = DY;
        /// <summary>
        /// Highlight mode last applied, 0 or 1. It starts at -1 so the first Tick builds the ready
        /// sprite.
        /// </summary>
        private int _markMode = -1;
        private readonly List<TagChip> _chips = new List<TagChip>(16);
        private readonly List<Station> _stations = new List<Station>(12);
        private readonly Dictionary<string, Station> _stationMap = new Dictionary<string, Station>(12);
        /// <summary>
        /// Scratch list for piece queries in CountTag and in Collect's special-piece search; it is
        /// cleared after each use.
        /// </summary>
        private readonly List<Piece> _tagTemp = new List<Piece>(256);
        /// <summary>
        /// Frame stamps start far in the past so the first Tick refreshes station nearness at once;
        /// _countFrame likewise lets the first tag sync count.
        /// </summary>
        private int _grayVer = -1;
        private int _nearFrame = -1000;
        /// <summary>
        /// Height of the strip plus the sub-category band under it. The grid's top follows it.
        /// </summary>
        private float _stripH = ChipH;
        /// <summary>
        /// Signatures of the last built station list, tag strip and piece set. int.MinValue never
        /// matches a computed value, so assigning it forces the next sync to rebuild.
        /// </summary>
        private int _stationSig = int.MinValue;
        private int _countFrame = -1000;
        private readonly List<TagRow> _tags = new List<TagRow>(16);
        private readonly List<PieceCell> _cells = new List<PieceCell>(128);
        private int _tagSig = int.MinValue;
        private int _pieceSig = int.MinValue;
        /// <summary>
        /// Hash of the favourite flags of the visible pieces, so a favourite toggle counts as a
        /// change in the piece set.
        /// </summary>
        private int _favSig = -1;
        /// <summary>
        /// Index of the game's current piece list; -1 also forces Tick's layout block to run on the
        /// first frame.
        /// </summary>
        private int _list = -1;
        private int _keyVersion = -1;
        /// <summary>
        /// Search text with spaces removed and lowercased; empty means no filter.
        /// </summary>
        private string _term = "";
        private readonly List<Piece> _pieces = new List<Piece>(256);
        private readonly List<Piece> _visible = new List<Piece>(256);
        /// <summary>
        /// Per-piece search strings from TermsOf. The cache is dropped when the language stamp
        /// changes.
        /// </summary>
        private readonly Dictionary<Piece, string> _terms = new Dictionary<Piece, string>(512);
        /// <summary>
        /// Names of the custom categories, refilled for each favourite popover.
        /// </summary>
        private readonly List<string> _favNames = new List<string>(8);
        private readonly List<HintBar.Item> _hintItems = new List<HintBar.Item>(4);
        private int _hintVer = -1;
        /// <summary>
        /// Navigation candidates, rebuilt by PadCollect before every move.
        /// </summary>
        private readonly List<PadTarget> _padTargets = new List<PadTarget>(256);
        /// <summary>
        /// Reused buffer for GetWorldCorners.
        /// </summary>
        private readonly Vector3[] _padCorners = new Vector3[4];
        /// <summary>
        /// Warm's progress: -1 until its Relocalize step has run, then the index of the next pooled
        /// object to build.
        /// </summary>
        private int _warmI = -1;
        /// <summary>
        /// First grid row bound to the cells at the last layout; -1 forces Virtualize to reposition
        /// every cell.
        /// </summary>
        private int _firstRow = -1;

        // The panel while it is on screen, null otherwise.
        public RectTransform Panel
        {
            // Returns null while the root is inactive or fully faded, so callers can treat a
            // mid-fade panel that is still visible as on screen.
            get { return _root.gameObject.activeInHierarchy && _group.alpha > 0f ? _panel : null; }
        }

        // Esc closes an open dialog first; true when it did.
        public static bool EscDialog()
        {
            // Only the dialog is closed here; the caller decides what Esc does when this returns
            // false.
            var view = _instance;
            if (view == null || view._dlg == null || !view._dlg.Open)
            {
                return false;
            }
            view._dlg.Close();
            return true;
        }

        /// <summary>
        /// Padding of the ready-mark style. It is used both for the mark's inset inside the cell
        /// and for building its sprite.
        /// </summary>
        private static int MarkPad
        {
            get { return Styles.BuildReady.Pad; }
        }

        // The window runs its own live scale on top of the HUD's.
        private static float Scale
        {
            // Example: a HUD scale of 1.25 and a menu scale of 0.8 give 1.0, so the panel draws at
            // its nominal size.
            get { return HudRoot.Scale * Prefs.BuildMenu.Scale; }
        }

        /// <summary>
        /// Builds every fixed widget once. The pooled cells, rows and chips are made later by Warm
        /// and the sync methods. The root ends inactive until Tick sees the build UI open.
        /// </summary>
        public BuildMenuView(global::Hud hud, RectTransform hudroot)
        {
            _hud = hud;
            _hudroot = hudroot;
            // Centre-anchored under the HUD root and made the last sibling, so it draws above the
            // HUD elements that come before it.
            _root = Node(hudroot, "LanlaNia_BuildMenu");
            _root.anchorMin = _root.anchorMax = _root.pivot = new Vector2(0.5f, 0.5f);
            _root.anchoredPosition = Vector2.zero;
            _root.SetAsLastSibling();
            _group = _root.gameObject.AddComponent<CanvasGroup>();

            _panel = Center(_root, "panel", 0f, DY, W, H);
            Components.Ui.Panel(_panel, Skin.Sliced(64, Styles.Panel, -1), Styles.Panel, false);
            // The inner sliced frame is inset 5 units. The clear image with raycasts on makes
            // clicks on empty panel space land on the panel.
            Img(Stretch(_panel, "inner", -5f), Skin.Sliced(48, Styles.PanelInner, -1), Color.white).type = Image.Type.Sliced;
            Img(_panel, null, Palette.Clear).raycastTarget = true;
            _panel.gameObject.AddComponent<UIInputHandler>();

            var heading = TextStyles.Heading;
            // Centres the heading line box, 1.3 times the font size, inside the 32-high header
            // band, then adds the baseline offset.
            _title = Label(_panel, "title", heading, 0f, PadX,
                PadTop + (HeaderH - heading.Size * 1.3f) * 0.5f + heading.Baseline(1.3f), 400f, TextAlignmentOptions.TopLeft);
            // Four icon tabs, one per piece list. OnTab receives the tab index and passes it to
            // the game as the list index.
            _tabs = new Seg(_panel, "tabs", new[] { "hammer", "ore", "flame", "star" }, OnTab, null);
            _tabs.Root.anchoredPosition = new Vector2(-PadX, -PadTop);

            _search = new SearchBox(_panel, "search", TagW, "search");
            _search.Root.anchoredPosition = new Vector2(PadX, -134f);
            _search.Changed += OnSearch;

            // The key cap is placed here, but PlaceEsc moves it and its label whenever the layout
            // or the hints change.
            _esc = new Keycap(_panel, "esc", 24, 26f, 8f, Styles.Key, TextStyles.Key);
            Components.Ui.Place(_esc.Root, 1f, 1f, -PadX, -70f, 26f, 24f);
            var hint = TextStyles.Hint;
            _escText = Label(_panel, "esct", hint, 1f, -58f,
                TopY + (HeaderH - hint.Size * 1.3f) * 0.5f + hint.Baseline(1.3f), 200f, TextAlignmentOptions.TopRight);
            // The hint row sits under the grid, 560 wide and one TagH tall.
            _hintRoot = TL(_panel, "hints", GridX, FooterY, 560f, TagH);

            // The category strip is clipped by a RectMask2D with an 18-unit soft fade at the left
            // and right. The clear raycast image lets the wheel test in TickStrip and clicks
            // register between chips.
            _strip = TL(_panel, "strip", GridX, TopY, StripW, ChipH);
            _strip.gameObject.AddComponent<RectMask2D>().softness = new Vector2Int(18, 0);
            Img(_strip, null, Palette.Clear).raycastTarget = true;
            // Chips are children of this content rect, and scrolling moves it left by _stripOff.
            _stripContent = TL(_strip, "c", 0f, 0f, StripW, ChipH);
            // Faint rule under the strip at y 100, just above the sub-category band at 110.
            Img(TL(_panel, "stripline", GridX, 100f, StripW, 1f), null, Palette.Rgba(214, 178, 110, 0.16f));

            // The three chip sprites are built once and shared by every sub chip. The band stays
            // inactive until SyncSubs has at least two groups to show.
            _subRoot = TL(_panel, "subs", GridX, 110f, StripW, SubH);
            _subOn = Skin.Sliced(26, Styles.Chip, -1);
            _subOff = Skin.Sliced(26, Styles.ChipOff, -1);
            _subHover = Skin.Sliced(26, Styles.ChipHover, -1);
            _subRoot.gameObject.SetActive(false);

            // The left arrow sits at x 260, just left of the strip at 264. The right arrow sits at
            // 1054, so it ends at 1080, 20 inside the 1100 edge.
            _arL = Arrow("al", 260f, true);
            _arR = Arrow("ar", 1054f, false);

            // Destroy/repair band: a 56 by 40 slot with the action's name to its right. The whole
            // band is one hover and click target that forwards to the game.
            _specialRoot = TL(_panel, "special", PadX, TopY, TagW, SpecialH);
            _special = new Slot(_specialRoot, "s", 0f, 0f, 56, 40, null, true);
            var rowName = TextStyles.RowName;
            _specialText = Label(_specialRoot, "t", rowName, 0f, 68f,
                (SpecialH - rowName.Size * 1.3f) * 0.5f + rowName.Baseline(1.3f), 152f, TextAlignmentOptions.TopLeft);
            _specialText.overflowMode = TextOverflowModes.Ellipsis;
            Img(_specialRoot, null, Palette.Clear).raycastTarget = true;
            var sh = _specialRoot.gameObject.AddComponent<UIInputHandler>();
            sh.m_onPointerEnter = (UIInputHandler _) => { _special.SetHover(true); HoverSpecial(true); };
            sh.m_onPointerExit = (UIInputHandler _) => { _special.SetHover(false); HoverSpecial(false); };
            sh.m_onLeftClick = (UIInputHandler _) => { ClickSpecial(); };

            // Station list, 220 by 440, placed at StationTop.
            _tagBox = new ScrollBox(_panel, "tags", TagW, 440f, 129f);
            _tagBox.Place(PadX, StationTop, TagW, 440f, 4f);
            // A separator line inside the station list, created hidden.
            _sepLine = TL(_tagBox.Content, "sep", 10f, 0f, 200f, 1f);
            Img(_sepLine, null, Palette.Rgba(214, 178, 110, 0.2f));
            _sepLine.gameObject.SetActive(false);

            // (1100 - 264 - 26) / 80 = 10.125 gives 10 columns beside the station list. 1050 / 80
            // = 13.125 gives 13 columns in the full-width layout.
            _colsTags = Mathf.Max(1, Mathf.FloorToInt((W - GridX - ArrowW) / (Cell + CellGap)));
            _colsFull = Mathf.Max(1, Mathf.FloorToInt(1050f / (Cell + CellGap)));
            _cols = _colsTags;
            // The initial width is 10 * 80 - 8 = 792; PlaceGrid sets the final rect.
            _grid = new ScrollBox(_panel, "grid", _cols * (Cell + CellGap) - CellGap, 456f, 160f);
            PlaceGrid(false);

            // The dialog is a child of the panel, so it scales and fades with it.
            _dlg = new BuildTagDialog(_panel);
            _instance = this;
            _root.gameObject.SetActive(false);
        }

        private BuildUi Ui
        {
            // Looks up the HUD's BuildUi lazily and keeps it. Unity's null test makes a destroyed
            // reference count as missing, so it is fetched again.
            get { return _ui ? _ui : (_ui = _hud.m_buildUi); }
        }

        // Scroll arrow at one end of the category strip, shown only while there is more that way.
        private RectTransform Arrow(string name, float x, bool left)
        {
            // Both arrows share the strip's row at y 70 and start hidden; TickStrip shows each
            // only while the strip can scroll that way.
            var root = TL(_panel, name, x, 70f, ArrowW, ArrowW);
            Img(root, null, Palette.Clear).raycastTarget = true;
            var ic = Icon(root, "i", Icons.Get("chevr"), Palette.Brass, 0.5f, 0.5f, 0f, 0f, 14f);
            ic.preserveAspect = true;
            if (left)
            {
                // The same chevron serves both arrows; the left one is mirrored on x.
                ic.rectTransform.localScale = new Vector3(-1f, 1f, 1f);
            }
            var h = root.gameObject.AddComponent<UIInputHandler>();
            h.m_onPointerEnter = (UIInputHandler _) => { ic.color = Palette.Gold; };
            h.m_onPointerExit = (UIInputHandler _) => { ic.color = Palette.Brass; };
            // An arrow click moves the strip 487.2 units in its direction.
            h.m_onLeftClick = (UIInputHandler _) => { ScrollStrip(left ? -487.2f : 487.2f); };
            root.gameObject.SetActive(false);
            return root;
        }

        private void ScrollStrip(float by)
        {
            // Adds onto a pending target if one exists, so quick repeated clicks accumulate.
            // Example: offset 0 and max 600, one click aims at 487.2, and a second click before
            // arrival aims at 974.4, clamped to 600.
            _stripAim = Mathf.Clamp((_stripAim >= 0 ? _stripAim : _stripOff) + by, 0f, _stripMax);
        }

        /// <summary>
        /// Handles the wheel, eases the offset toward the target, and updates arrow visibility.
        /// Tick calls it every frame while the menu is shown.
        /// </summary>
        private void TickStrip()
        {
            if (!_strip.gameObject.activeInHierarchy) { return; }
            // A bare wheel over the strip scrolls it.
            float wheel = ZInput.GetMouseScrollWheel();
            // The wheel acts only when the strip can scroll at all and the pointer is over the
            // strip's screen rect.
            if (wheel != 0 && _stripMax > 0
                && RectTransformUtility.RectangleContainsScreenPoint(_strip, ZInput.pointerPosition, CanvasCam()))
            {
                // A positive wheel value scrolls toward the start, 160 units per notch.
                ScrollStrip(-Mathf.Sign(wheel) * 160f);
            }
            if (_stripAim >= 0)
            {
                // An exponential ease that does not depend on frame rate. At 60 fps it covers 1 -
                // e^(-16/60), about 23%, of the remaining distance per frame, and it snaps once
                // within 1 unit so it ends exactly on the target.
                _stripOff = Mathf.Abs(_stripAim - _stripOff) < 1f ? _stripAim
                    : Mathf.Lerp(_stripOff, _stripAim, 1f - Mathf.Exp(-Time.unscaledDeltaTime * 16f));
                if (_stripOff == _stripAim) { _stripAim = -1f; }
                _stripContent.anchoredPosition = new Vector2(-_stripOff, 0f);
            }
            // The half-unit tolerance hides an arrow at an end even when the offset is not exactly
            // 0 or max.
            bool left = _stripOff > 0.5f, right = _stripOff < _stripMax - 0.5f;
            if (_arL.gameObject.activeSelf != left) { _arL.gameObject.SetActive(left); }
            if (_arR.gameObject.activeSelf != right) { _arR.gameObject.SetActive(right); }
        }

        // Null is right for Overlay; other canvases use their own camera.
        private Camera CanvasCam()
        {
            // Rect tests need the canvas's camera; for an Overlay canvas the camera argument is
            // null.
            var c = _panel.GetComponentInParent<Canvas>();
            return c != null && c.renderMode != RenderMode.ScreenSpaceOverlay ? c.worldCamera : null;
        }

        // Full-width grid when Advanced Build hides the station list and the strip.
        private readonly int _colsTags, _colsFull;
        private int _cols;

        private void PlaceGrid(bool full)
        {
            // Full layout: 13 columns, width 13 * 80 - 8 = 1032, centred at x 34, top at 66,
            // height 640 - 66 - 22 = 552. Normal layout: x 264, top 66 + _stripH + 12, for example
            // 112 with no sub band, bottom 10 above the footer (height 456).
            _cols = full ? _colsFull : _colsTags;
            float gridW = _cols * (Cell + CellGap) - CellGap;
            float gridX = full ? (W - gridW) * 0.5f : GridX;
            // Top-aligned under the strip, moved down with it (stripH) so a two-row sub-category
            // band opens a gap rather than touching the grid.
            float gridY = TopY + _stripH + 12f;
            _grid.Place(gridX, full ? TopY : gridY, gridW, full ? H - TopY - PadBottom : FooterY - 10f - gridY, CellGap);
            // The column count or the origin may have changed, so the piece signature and first
            // row are reset; the next SyncPieces and Virtualize lay every cell out again.
            _pieceSig = int.MinValue;
            _firstRow = -1;
        }

        // Esc sits in the footer row normally, and moves to the header band when Advanced Build
        // has hidden the tabs.
        private void PlaceEsc()
        {
            // The header band starts at PadTop (20) and is 32 high; the footer row starts at 578
            // and is 40 high.
            float y = _hideAdvanced ? PadTop : FooterY;
            float h = _hideAdvanced ? HeaderH : TagH;
            var st = TextStyles.Hint;
            _esc.Root.anchoredPosition = new Vector2(-PadX,
                -(y + (h - PadX) * 0.5f));
            // The "close" label's right edge sits just left of the key cap.
            _escText.rectTransform.anchoredPosition = new Vector2(
                -PadX - _esc.Root.sizeDelta.x - 10f,
                -(y + (h - st.Size * 1.3f) * 0.5f + st.Baseline(1.3f) - st.Asc * st.Size));
        }

        /// <summary>
        /// _applied records the requested state even when no BuildUi exists yet. Turning on only
        /// hides the vanilla bar; the panel itself appears through Tick.
        /// </summary>
        public void Apply(bool on)
        {
            if (_applied == on)
                return;
            _applied = on;
            var bui = Ui;
            if (!bui)
                return;
            // If the game rebuilds the bar, the reference goes stale, so find it again whenever it no
            // longer points at anything.
            if (_vanilla == null)
            {
                var bar = bui.transform.Find("bar");
                if (bar)
                    _vanilla = bar.GetComponent<CanvasGroup>() ?? bar.gameObject.AddComponent<CanvasGroup>();
            }
            if (_vanilla != null)
            {
                // The vanilla bar stays active but is invisible, takes no raycasts and is not
                // interactable while the view is applied.
                _vanilla.alpha = on ? 0f : 1f;
                _vanilla.blocksRaycasts = !on;
                _vanilla.interactable = !on;
            }
            if (!on)
            {
                // Turning off drops the panel at once, with no fade, and clears the shown state,
                // fade progress and typing flag.
                _root.gameObject.SetActive(false);
                _shown = false;
                _anim = 0f;
                Typing = false;
                BuildPatches.Invalidate(bui);
            }
        }

        // Tabs go through the game's own call so its own bookkeeping runs.
        private void OnTab(int i)
        {
            // Ignored when the BuildUi is missing or Plugin.Active is false. The search is cleared
            // so the new list opens unfiltered.
            var bui = Ui;
            if (!bui || !Plugin.Active)
                return;
            bui.SelectPieceList(i, false);
            _search.Clear();
        }

        private void OnSearch(string s)
        {
            // Spaces are removed and the text lowercased, the same normalisation TermsOf applies.
            // Example: "Wood Wall" becomes "woodwall", which matches a name stored as "woodwall".
            _term = s.Replace(" ", "").ToLowerInvariant();
            _pieceSig = int.MinValue;
        }

        // Everything a piece can be found by, once: localized name, English name, prefab name, and
        // every material in its recipe. Cleared when the language changes.
        private string TermsOf(Piece p)
        {
            // Builds a lowercase string of the piece's names and recipe materials joined by '|'
            // and caches it per piece. A substring match against it is how search finds pieces by
            // material as well as by name.
            var stamp = Loc.Stamp;
            if (stamp != _termsLang) { _termsLang = stamp; _terms.Clear(); }
            if (_terms.TryGetValue(p, out string f))
            {
                return f;
            }
            var b = new StringBuilder(64);
            // Localized name first, then the English name when CraftData has one, then the prefab
            // name; only the prefab name keeps its spaces.
            b.Append(Loc.Item(p.m_name).ToLowerInvariant().Replace(" ", ""));
            string en = CraftData.English(p.m_name);
            if (en != null)
            {
                b.Append('|').Append(en.ToLowerInvariant().Replace(" ", ""));
            }
            b.Append('|').Append(p.gameObject.name.ToLowerInvariant());
            // A resource entry without an item adds nothing.
            for (int i = 0; i < p.m_resources.Length; i++)
            {
                var r = p.m_resources[i];
                if (r.m_resItem)
                    b.Append('|').Append(Loc.Item(r.m_resItem.m_itemData.m_shared.m_name)
                        .ToLowerInvariant().Replace(" ", ""));
            }
            f = b.ToString();
            _terms[p] = f;
            return f;
        }

        // One pass over the field: the pieces themselves plus the special action, if any.
        private void Collect(BuildUi ui)
        {
            // Runs the fixed pipeline in order: tag query and search filter, special action,
            // sub-category grouping and filtering, then station grouping and filtering. With no
            // list, an out-of-range index or no tool it leaves everything empty.
            _pieces.Clear();
            _visible.Clear();
            _specialPiece = null;
            var lists = Lists(ui);
            int list = CurrentList(ui);
            PieceTable tool = Tool(ui);
            if (lists == null || list < 0 || list >= lists.Count || !tool)
            {
                return;
            }
            var cur = lists[list];
            // The game's own list query gives the pieces of the current tag for the current tool.
            cur.GetAvailablePiecesWithTag(CurrentTag(ui), tool, _pieces);
            for (int i = 0; i < _pieces.Count; i++)
            {
                var p = _pieces[i];
                // Repair and remove pieces never enter the grid. The first one found becomes the
                // special action, but only in a list that shows tags.
                if (p.m_repairPiece || p.m_removePiece)
                {
                    if (cur.ShowTags && _specialPiece == null)
                    {
                        _specialPiece = p;
                    }
                    continue;
                }
                // Search filters only grid pieces, never the special action.
                if (_term.Length > 0 && !TermsOf(p).Contains(_term))
                {
                    continue;
                }
                _visible.Add(p);
            }
            // A list without tags carries no destroy/repair entry: take it from a list that does.
            if (_specialPiece == null && !cur.ShowTags)
            {
                for (int i = 0; i < lists.Count; i++)
                {
                    if (i == list || !lists[i].ShowTags)
                    {
                        continue;
                    }
                    _tagTemp.Clear();
                    lists[i].GetAvailablePiecesWithTag(-1, tool, _tagTemp);
                    for (int j = 0; j < _tagTemp.Count; j++)
                    {
                        var p = _tagTemp[j];
                        if (p.m_repairPiece || p.m_removePiece)
                        {
                            _specialPiece = p;
                            break;
                        }
                    }
                    _tagTemp.Clear();
                    if (_specialPiece != null) { break; }
                }
            }
            // A new list or tag resets the sub-category selection.
            int ct = CurrentTag(ui);
            // Example: list 1 with tag 3 gives 1003. GroupSubs runs before GroupStations, so
            // station counts cover only the chosen sub-category.
            int tagSig = list * 1000 + ct;
            if (tagSig != _subTag) { _subTag = tagSig; _subSel = null; _subKeys.Clear(); }
            GroupSubs(cur, ct);
            GroupStations(cur.ShowTags);
        }

        // ---- sub-categories ---------------------------------------------------------
        private static Piece.UsageTagFlags[] _flags;
        private static string _flagLang;

        // Display name of a usage flag: the localized "DisplayName" of whichever attribute on the
        // enum member carries one, matched by shape rather than type, and the raw member name when
        // there is none or it does not localize. Cached per language.
        private static string FlagName(Piece.UsageTagFlags f)
        {
            // Reflection on the enum member's attributes runs once per flag and language; the
            // results are kept in FlagNames.
            var stamp = Loc.Stamp;
            if (stamp != _flagLang) { _flagLang = stamp; FlagNames.Clear(); }
            if (FlagNames.TryGetValue(f, out string cached))
            {
                return cached;
            }
            // GetField by ToString finds a single named member. A combined value has no matching
            // field and falls back to its ToString text.
            var field = typeof(Piece.UsageTagFlags).GetField(f.ToString());
            string key = null;
            if (field != null)
            {
                var attrs = field.GetCustomAttributes(false);
                // Stops at the first attribute yielding a string. Within one attribute a
                // DisplayName field is tried before a DisplayName property.
                for (int i = 0; i < attrs.Length && key == null; i++)
                {
                    var t = attrs[i].GetType();
                    var fi = t.GetField("DisplayName");
                    if (fi != null)
                    {
                        key = fi.GetValue(attrs[i]) as string;
                        continue;
                    }
                    var pi = t.GetProperty("DisplayName");
                    if (pi != null) { key = pi.GetValue(attrs[i], null) as string; }
                }
            }
            string name = key != null ? Localization.instance.Localize(key) : null;
            // An empty result, or one starting with '[', counts as not localized, and the enum
            // member name is shown instead.
            if (string.IsNullOrEmpty(name) || name[0] == '[')
            {
                name = f.ToString();
            }
            FlagNames[f] = name;
            return name;
        }

        // Comfort pieces are grouped by their comfort group; anything not named falls to Leisure.
        internal static string ComfortName(Piece.ComfortGroup g)
        {
            // Candles and torches map to garland and lantern labels. Any group not listed,
            // including values added later, gets the leisure label.
            switch (g)
            {
                case Piece.ComfortGroup.Fire: return Loc.ComfFire;
                case Piece.ComfortGroup.Bed: return Loc.ComfBed;
                case Piece.ComfortGroup.Banner: return Loc.ComfBanner;
                case Piece.ComfortGroup.Chair: return Loc.ComfChair;
                case Piece.ComfortGroup.Table: return Loc.ComfTable;
                case Piece.ComfortGroup.Carpet: return Loc.ComfCarpet;
                case Piece.ComfortGroup.Display: return Loc.ComfDisplay;
                case Piece.ComfortGroup.Decoration: return Loc.ComfDecor;
                case Piece.ComfortGroup.Candles: return Loc.ComfGarland;
                case Piece.ComfortGroup.Torches: return Loc.ComfLantern;
                default: return Loc.ComfLeisure;
            }
        }

        // Within the selected category, each object gets its one most specific label:
        //   comfort group, if it has one
        //   otherwise the first usage flag beyond the category's own, in enum order
        //   otherwise "Other", which sorts last
        private string SubKey(Piece p, Piece.UsageTagFlags cur, out string name, out int order)
        {
            // Keys look like "c" plus the comfort group value, "u" plus the flag's enum index, or
            // "o". Orders are the comfort group value, 100 plus the flag index, or 10000, so
            // comfort groups come first when counts tie.
            if (p.m_comfortGroup != Piece.ComfortGroup.None)
            {
                name = ComfortName(p.m_comfortGroup);
                order = (int)p.m_comfortGroup;
                return "c" + order;
            }
            if (_flags == null)
            {
                _flags = (Piece.UsageTagFlags[])Enum.GetValues(typeof(Piece.UsageTagFlags));
            }
            // The category's own flags are removed first, so the split is by what else a piece does.
            var flags = p.m_usage & ~cur;
            for (int i = 0; i < _flags.Length; i++)
            {
                if ((flags & _flags[i]) != 0)
                {
                    name = FlagName(_flags[i]);
                    order = 100 + i;
                    return "u" + i;
                }
            }
            name = Loc.SubOther;
            order = 10000;
            return "o";
        }

        /// <summary>
        /// Groups the visible pieces into sub-categories and, when one is selected, keeps only that
        /// group in _visible. _subKeys maps each piece to its key so the second pass does not
        /// recompute it.
        /// </summary>
        private void GroupSubs(IPieceList list, int tag)
        {
            _subMap.Clear();
            _subList.Clear();
            if (!list.ShowTags || tag < 0)
            {
                _subSel = null;               // some categories have no tag bar to show them on
                return;
            }
            // cur is the selected tag's usage flags.
            Piece.UsageTagFlags cur = list is ByUsagePieceList byUsage ? (Piece.UsageTagFlags)byUsage.GetTagById(tag) : (Piece.UsageTagFlags)0;
            for (int i = 0; i < _visible.Count; i++)
            {
                var p = _visible[i];
                string key = SubKey(p, cur, out string name, out int order);
                _subKeys[p] = key;             // reused in the filter loop below
                if (!_subMap.TryGetValue(key, out var s))
                {
                    s = new Sub { Key = key, Name = name, Order = order };
                    _subMap[key] = s; _subList.Add(s);
                }
                s.Count++;
            }
            // A single group, or none, gives no band and clears any selection.
            if (_subList.Count < 2)
            {
                _subList.Clear(); _subSel = null;
                return;                        // one group needs no split
            }
            // "Other" always sorts last; the rest sort by descending count, then by Order.
            // Example: counts 5 (order 2), 5 (order 1) and 9 sort as 9, order 1, order 2.
            _subList.Sort((a, b) => a.Key == "o" ? 1 : b.Key == "o" ? -1
                : b.Count != a.Count ? b.Count.CompareTo(a.Count) : a.Order.CompareTo(b.Order));
            // A selection whose group disappeared, for example after a search, falls back to All.
            if (_subSel != null && !_subMap.ContainsKey(_subSel)) { _subSel = null; }
            if (_subSel == null) { return; }
            // Compacts in place in the original order, then trims the tail.
            int n = 0;
            for (int i = 0; i < _visible.Count; i++)
            {
                if (_subKeys.TryGetValue(_visible[i], out string key) && key == _subSel)
                {
                    _visible[n++] = _visible[i];
                }
            }
            _visible.RemoveRange(n, _visible.Count - n);
        }

        // ---- sub-category strip ----------------------------------------------------
        private readonly List<Sub> _subList = new List<Sub>(16);
        private readonly Dictionary<string, Sub> _subMap = new Dictionary<string, Sub>(16);
        private readonly List<SubChip> _subChips = new List<SubChip>(16);
        private readonly Dictionary<Piece, string> _subKeys = new Dictionary<Piece, string>(512);
        private RectTransform _subRoot;
        private Sprite _subOn, _subOff, _subHover;
        private int _subSig = int.MinValue;
        /// <summary>
        /// Packed list/tag key from the last Collect. A change clears the sub selection and the key
        /// cache.
        /// </summary>
        private int _subTag = int.MinValue;   // forces the first reset
        private string _subSel;              // null = All

        // Wrapping band of the selected category's sub-categories, under the category strip. Its
        // height pushes the grid down when it needs a second row.
        private void PaintSub(SubChip c)
        {
            // Selected chips use the on sprite and a gold count; hover changes only the
            // background.
            c.Bg.sprite = c.On ? _subOn : c.Hover ? _subHover : _subOff;
            c.Text.color = c.On ? Palette.Parchment : c.Hover ? Palette.Parchment : Palette.Linen;
            c.Count.color = c.On ? Palette.Gold : Palette.Ash;
        }

        /// <summary>
        /// Shows the band only when advanced mode is visible and there are two or more groups. The
        /// signature covers the group count, the selection and each group's key and count, so
        /// unchanged frames return at once.
        /// </summary>
        private void SyncSubs()
        {
            bool show = !_hideAdvanced && _subList.Count > 1;
            int sig = show ? _subList.Count * 7919 + (_subSel != null ? _subSel.GetHashCode() : 1) : -1;
            for (int i = 0; i < _subList.Count; i++) { sig = sig * 31 + _subList[i].Count + _subList[i].Key.GetHashCode(); }
            if (sig == _subSig) { return; }
            _subSig = sig;
            if (_subRoot.gameObject.activeSelf != show) { _subRoot.gameObject.SetActive(show); }
            int used = 0;
            float bandH = 0;
            if (show)
            {
                float x = 0, y = 0;
                int total = 0;
                for (int i = 0; i < _subList.Count; i++) { total += _subList[i].Count; }
                // The All chip comes first with a null key. Its total is the sum of all group
                // counts, the category's piece count after search and before the sub filter.
                PlaceSub(GetSub(used++), null, Localization.instance.Localize("$hud_all"), total, ref x, ref y);
                for (int i = 0; i < _subList.Count; i++)
                {
                    PlaceSub(GetSub(used++), _subList[i].Key, _subList[i].Name, _subList[i].Count, ref x, ref y);
                }
                // One row gives 0 + 26 + 10 = 36; a wrapped second row starts at 32, giving 68.
                bandH = y + SubH + 10f;   // y = top of the last row, plus a gap before the grid
            }
            for (int i = used; i < _subChips.Count; i++)
            {
                if (_subChips[i].Root.gameObject.activeSelf) { _subChips[i].Root.gameObject.SetActive(false); }
            }
            // Example: one row makes _stripH 34 + 36 = 70, so the grid top moves from 112 to 148
            // and its height falls from 456 to 420.
            float stripH = ChipH + bandH;
            if (stripH != _stripH)
            {
                _stripH = stripH;
                _subRoot.sizeDelta = new Vector2(StripW, Mathf.Max(SubH, bandH));
                PlaceGrid(_hideAdvanced);   // moves the grid under the band
            }
        }

        /// <summary>
        /// Chips are pooled by index: an existing chip is reactivated and a new one is created only
        /// past the end. Chips beyond the current need are hidden by SyncSubs, not destroyed.
        /// </summary>
        private SubChip GetSub(int i)
        {
            if (i < _subChips.Count)
            {
                var r = _subChips[i];
                if (!r.Root.gameObject.activeSelf) { r.Root.gameObject.SetActive(true); }
                return r;
            }
            var c = new SubChip();
            c.Root = TL(_subRoot, "s" + i, 0, 0, 80, SubH);
            c.Bg = Img(c.Root, _subOff, Color.white);
            c.Bg.type = Image.Type.Sliced;
            c.Bg.raycastTarget = true;
            var st = TextStyle.Medium(13f, Palette.Linen);
            float by = (SubH - st.Size * 1.3f) * 0.5f + st.Baseline(1.3f);
            c.Text = Label(c.Root, "t", st, 0, 11, by, 200, TextAlignmentOptions.TopLeft);
            c.Count = Label(c.Root, "n", TextStyle.SemiBold(11f, Palette.Ash), 0, 0, by, TagH, TextAlignmentOptions.TopLeft);
            var h = c.Root.gameObject.AddComponent<UIInputHandler>();
            var cc = c;
            h.m_onPointerEnter = (UIInputHandler _) => { cc.Hover = true; PaintSub(cc); };
            h.m_onPointerExit = (UIInputHandler _) => { cc.Hover = false; PaintSub(cc); };
            // Choosing a sub-category clears the station filter, forces the piece and band syncs,
            // and scrolls the grid to the top.
            h.m_onLeftClick = (UIInputHandler _) => { if (!Plugin.Active) { return; } _subSel = cc.Key; _stationSel = null; _pieceSig = int.MinValue; _subSig = int.MinValue; _grid.ScrollTop(); };
            _subChips.Add(c);
            return c;
        }

        /// <summary>
        /// The width is 11 padding, label, 6 gap, count, 11 padding, rounded up. Example: label 50
        /// and count 14 give 92. The chip wraps only when it is not first in its row, and the next
        /// row starts HeaderH (32) lower.
        /// </summary>
        private void PlaceSub(SubChip c, string key, string text, int count, ref float x, ref float y)
        {
            // Wraps to the next row when this chip would overflow the strip width.
            c.Key = key; c.On = key == _subSel; c.Text.text = text; c.Count.text = count.ToString();
            float tw = Measure(c.Text, text).x, cw = Measure(c.Count, c.Count.text).x;
            c.Count.rectTransform.anchoredPosition = new Vector2(11 + tw + 6, c.Count.rectTransform.anchoredPosition.y);
            float p = Mathf.Ceil(11 + tw + 6 + cw + 11);
            if (x > 0 && x + p > StripW) { x = 0; y += HeaderH; }
            c.Root.sizeDelta = new Vector2(p, SubH);
            c.Root.anchoredPosition = new Vector2(x, -y);
            x += p + SubGap;
            PaintSub(c);
        }

        /// <summary>
        /// Pieces are grouped by the station's m_name, so stations sharing a name form one row.
        /// </summary>
        private static string StationKey(Piece p)
        {
            if (!p.m_craftingStation)
            {
                return "-";  // Piece.m_craftingStation == null
            }
            return p.m_craftingStation.m_name;
        }

        /// <summary>
        /// Builds the station rows from the current visible pieces and, when a station is selected,
        /// keeps only its pieces. Lists without tags get no rows and lose any selection.
        /// </summary>
        private void GroupStations(bool tags)
        {
            _stationMap.Clear();
            _stations.Clear();
            if (!tags)
            {
                _stationSel = null;
                return;
            }
            for (int i = 0; i < _visible.Count; i++)
            {
                var p = _visible[i];
                string key = StationKey(p);
                if (!_stationMap.TryGetValue(key, out var s))
                {
                    s = new Station { Key = key };
                    var cs = p.m_craftingStation;
                    if (cs)
                    {
                        var host = cs.GetComponent<Piece>();
                        // The icon comes from the station's own Piece when it has one, otherwise
                        // from the station's icon; the name is localized once, when the row is
                        // first made.
                        s.Icon = host ? host.m_icon : cs.m_icon;
                        s.Name = Localization.instance.Localize(cs.m_name);
                    }
                    else
                    {
                        s.Icon = Icons.Get("hammer");
                        s.Name = Loc.NoStation;
                    }
                    _stationMap[key] = s;
                    _stations.Add(s);
                }
                s.Count++;
            }
            // Pieces without a station sink below every real station.
            _stations.Sort((a, b) => a.Key == NoStation ? 1 : b.Key == NoStation ? -1 : b.Count.CompareTo(a.Count));
            // A selected station that no longer has pieces reverts to All.
            if (_stationSel != null && !_stationMap.ContainsKey(_stationSel))
            {
                _stationSel = null;
            }
            if (_stationSel == null)
            {
                return;
            }
            // In-place compaction, the same as the sub filter, keeping grid order.
            int n = 0;
            for (int i = 0; i < _visible.Count; i++)
            {
                if (StationKey(_visible[i]) == _stationSel)
                {
                    _visible[n++] = _visible[i];
                }
            }
            _visible.RemoveRange(n, _visible.Count - n);
        }

        private void HoverSpecial(bool on)
        {
            // Hover info shows the special action while the pointer is over its band and is
            // cleared on leave.
            _hud.OnHoverPiece(on ? _specialPiece : null);
        }

        // Clicks go through the game, so the hammer's destroy and repair work the way the vanilla
        // menu drives them.
        private void ClickSpecial()
        {
            // Does nothing when there is no special action, the plugin is inactive or there is no
            // BuildUi.
            if (_specialPiece && Plugin.Active && Ui)
            {
                Ui.OnSelectPiece(_specialPiece);
            }
        }

        /// <summary>
        /// Station rows are pooled like sub chips: reused by index and hidden beyond the count
        /// SyncStations needs.
        /// </summary>
        private TagRow GetTag(int i)
        {
            if (i < _tags.Count)
            {
                var r = _tags[i];
                if (!r.Root.gameObject.activeSelf) { r.Root.gameObject.SetActive(true); }
                return r;
            }
            var t = new TagRow();
            t.Root = TL(_tagBox.Content, "t" + i, 0, 0, TagW, TagH);

            // Subtle wash and left bar instead of plate fills.
            t.Band = Img(t.Root, null, Palette.Clear);
            t.Band.raycastTarget = true;
            // A 3-wide gold bar, 26 high, on the row's left edge; PaintTag shows it only on the
            // selected row.
            t.Bar = Components.Ui.Place(Node(t.Root, "bar"), 0, 0.5f, 0, 0, 3, TagH - 14);
            Img(t.Bar, null, Palette.Gold);

            // A 30-unit frame with a 24-unit icon inside it, then the name from x 54 and a
            // right-aligned count.
            t.Frame = Img(Components.Ui.Place(Node(t.Root, "fr"), 0, 0.5f, 12, 0, 30, 30), Skin.Box(30, 30, Styles.SlotEmpty), Color.white);
            t.Icon = Icon(t.Root, "i", null, Color.white, 0, 0.5f, 15, 0, 24);
            t.Icon.preserveAspect = true;
            var st = TextStyle.Medium(15f, Palette.Linen);
            float by = (TagH - st.Size * 1.3f) * 0.5f + st.Baseline(1.3f);
            t.Text = Label(t.Root, "n", st, 0, 54, by, 120, TextAlignmentOptions.TopLeft);
            t.Text.overflowMode = TextOverflowModes.Ellipsis;
            var cs = TextStyle.SemiBold(12f, Palette.Ash);
            t.Count = Label(t.Root, "c", cs, 1, -12, (TagH - cs.Size * 1.3f) * 0.5f + cs.Baseline(1.3f), 44, TextAlignmentOptions.TopRight);
            var h = t.Root.gameObject.AddComponent<UIInputHandler>();
            var tt = t;
            h.m_onPointerEnter = (UIInputHandler _) => { tt.Hover = true; PaintTag(tt); };
            h.m_onPointerExit = (UIInputHandler _) => { tt.Hover = false; PaintTag(tt); };
            // Row clicks set the station filter; the All row has a null key, so it clears it. The
            // piece and station signatures are reset and the grid scrolls to the top.
            h.m_onLeftClick = (UIInputHandler _) => { if (!Plugin.Active) { return; } _stationSel = tt.Key; _pieceSig = int.MinValue; _stationSig = int.MinValue; _grid.ScrollTop(); };
            _tags.Add(t);
            return t;
        }

        private void PaintTag(TagRow t)
        {
            // The selected row gets a 12% gold wash and the hovered row 6%. Alpha 0.45 on the
            // text, icon and count dims stations that are out of range.
            t.Band.color = t.On ? Palette.Rgba(217, 183, 109, 0.12f)
                : t.Hover ? Palette.Rgba(217, 183, 109, 0.06f) : Palette.Clear;
            if (t.Bar.gameObject.activeSelf != t.On)
            {
                t.Bar.gameObject.SetActive(t.On);
            }
            // Stations out of range are dimmed.
            float a = t.Near ? 1f : 0.45f;
            var col = t.On ? Palette.Gold : t.Hover ? Palette.Parchment : Palette.Linen;
            col.a = a;
            t.Text.color = col;
            t.Icon.color = new Color(1f, 1f, 1f, a);
            var cc = t.On ? Palette.Brass : Palette.Ash;
            cc.a = a;
            t.Count.color = cc;
        }

        /// <summary>
        /// Category chips are pooled by index, the same way as station rows.
        /// </summary>
        private TagChip GetChip(int i)
        {
            if (i < _chips.Count)
            {
                var r = _chips[i];
                if (!r.Root.gameObject.activeSelf)
                    r.Root.gameObject.SetActive(true);
                return r;
            }
            var c = new TagChip();
            c.Root = TL(_stripContent, "c" + i, 0, 0, 100, ChipH);
            Img(c.Root, null, Palette.Clear).raycastTarget = true;

            // Label and count share a line.
            var st = TextStyle.Medium(15f, Palette.Linen);
            // The line box is centred in 31 units rather than 34, leaving the bottom for the
            // underline.
            float by = (ChipH - 3f - st.Size * 1.3f) * 0.5f + st.Baseline(1.3f);
            c.Text = Label(c.Root, "t", st, 0, 12, by, 260, TextAlignmentOptions.TopLeft);
            // Smaller face, nudged down to track the larger label.
            var cs = TextStyle.SemiBold(11f, Palette.Ash);
            c.Count = Label(c.Root, "n", cs, 0, 0, by - st.Size * 0.38f, 60, TextAlignmentOptions.TopLeft);

            // Gold underline when selected or hovered, so the state does not rest on hue alone.
            c.Under = Components.Ui.Place(Node(c.Root, "u"), 0, 0, 12, 1, TagH, 2);
            Img(c.Under, null, Palette.Gold);
            var h = c.Root.gameObject.AddComponent<UIInputHandler>();
            var cc = c;
            h.m_onPointerEnter = (UIInputHandler _) => { cc.Hover = true; PaintChip(cc); };
            h.m_onPointerExit = (UIInputHandler _) => { cc.Hover = false; PaintChip(cc); };
            h.m_onLeftClick = (UIInputHandler _) => OnChip(cc);
            // Middle-click only offers deletion on chips the game marks as deletable.
            h.m_onMiddleClick = (UIInputHandler _) => { if (Plugin.Active && Ui && cc.Custom) { AskDelete(cc); } };
            _chips.Add(c);
            return c;
        }

        /// <summary>
        /// TagId -10 is the add-category chip: it opens the name prompt and adds the tag to the
        /// favourites list when the name passes the game's validation. Any other chip clears the
        /// station filter and selects its tag through the game.
        /// </summary>
        private void OnChip(TagChip c)
        {
            var bui = Ui;
            if (!Plugin.Active || !bui)
                return;
            if (c.TagId == -10)
            {
                var fav = FavList(bui);
                _dlg.ShowAdd(n => { if (fav != null && FavoritePieceList.ValidateTagName(n)) { fav.AddTag(n); _tagSig = int.MinValue; } });
                return;
            }
            // Picking a category clears the station filter.
            _stationSel = null;
            SelectTag(bui, c.TagId);
        }

        // Middle-click deletes a custom category, after a confirmation.
        private void AskDelete(TagChip c)
        {
            // The chip's id is captured now and checked against TagCount when the user confirms.
            int id = c.TagId;
            _dlg.ShowDelete(c.Text.text, () =>
            {
                var bui = Ui;
                var fav = bui ? FavList(bui) : null;
                if (fav == null || id < 0 || id >= fav.TagCount)
                    return;
                int cur = CurrentTag(bui);
                fav.RemoveTag(id);
                // Removing the current tag, or one that leaves the current id past the end,
                // switches to All (-1).
                if (cur == id || cur >= fav.TagCount)
                {
                    SelectTag(bui, -1);      // all
                }
                _tagSig = int.MinValue;
                _pieceSig = int.MinValue;
            });
        }

        /// <summary>
        /// Gold text and brass count mark the selected chip; a hovered chip shows the underline at
        /// 35% alpha.
        /// </summary>
        private void PaintChip(TagChip c)
        {
            c.Text.color = c.On ? Palette.Gold : c.Hover ? Palette.Parchment : Palette.Linen;
            c.Count.color = c.On ? Palette.Brass : Palette.Ash;
            bool u = c.On || c.Hover;
            if (c.Under.gameObject.activeSelf != u)
            {
                c.Under.gameObject.SetActive(u);
            }
            var gc = Palette.Gold;
            // Hovered but not chosen reads at a lower alpha.
            gc.a = c.On ? 1f : 0.35f;
            c.Under.GetComponent<Image>().color = gc;
        }

        /// <summary>
        /// Cells are pooled by index and positioned by Virtualize; each owns its click handlers,
        /// which read the piece it currently holds.
        /// </summary>
        private PieceCell GetCell(int i)
        {
            if (i < _cells.Count)
            {
                var r = _cells[i];
                if (!r.Slot.Root.gameObject.activeSelf)
                    r.Slot.Root.gameObject.SetActive(true);
                return r;
            }
            var c = new PieceCell();
            c.Slot = new Slot(_grid.Content, "p" + i, 0, 0, Cell, 58, null, false);

            // Full-cell hit target.
            var hit = c.Slot.Root;
            Img(hit, null, Palette.Clear).raycastTarget = true;
            var h = hit.gameObject.AddComponent<UIInputHandler>();
            var cc = c;
            h.m_onLeftClick = (UIInputHandler _) =>
            {
                if (Plugin.Active && cc.Piece && Ui)
                {
                    Ui.OnSelectPiece(cc.Piece);
                }
            };
            // Middle-click favourites the cell's piece and anchors the popover at the cell's world
            // position.
            h.m_onMiddleClick = (UIInputHandler _) => Favorite(cc.Piece, cc.Slot.Root.position);

            // "Ready to place" mark, stretched over the cell.
            c.Mark = Img(Stretch(hit, "mk", MarkPad), null, Color.white);
            c.Mark.enabled = false;

            // Star (favourite) and up-arrow (upgrade) badges in the outer corners.
            c.Star = TR(hit, "star", 5f, 5f, 14f, 14f);
            Icon(c.Star, "i", Icons.Get("star"), Palette.Gold, 0.5f, 0.5f, 0f, 0f, 14f);
            c.Star.gameObject.SetActive(false);
            c.Up = TL(hit, "up", 5f, 5f, 14f, 14f);
            Icon(c.Up, "i", Icons.Get("up"), Palette.Moss, 0.5f, 0.5f, 0f, 0f, 12f);
            c.Up.gameObject.SetActive(false);
            _cells.Add(c);
            return c;
        }


        /// <summary>
        /// A piece not yet favourite is added first. If custom categories exist, a popover lists
        /// them with this piece's membership and offers removal from favourites. With none, a piece
        /// that was already favourite is removed, so middle-click toggles.
        /// </summary>
        private void Favorite(Piece piece, Vector3 at)
        {
            var bui = Ui;
            if (!Plugin.Active || !bui || !piece)
                return;
            bool wasFav = bui.IsFavoritePiece(piece);
            // First favourite goes straight into the Favorites category.
            if (!wasFav)
            {
                bui.ToggleFavorite(piece, -1);
            }
            var fav = FavList(bui);
            // With custom categories, a popover lets the piece join or leave each of them.
            if (fav.TagCount > 0)
            {
                _favNames.Clear();
                for (int i = 0; i < fav.TagCount; i++)
                    _favNames.Add(fav.GetTagDisplayName(i));
                // Category membership is keyed by prefab name, which the popover callbacks also
                // use.
                string pname = piece.gameObject.name;
                HashSet<int> inTags = FavTags(fav, pname);
                _dlg.ShowFav(Loc.Item(piece.m_name), _favNames, inTags,
                    (idx, v) => { if (!Plugin.Active) { return; } if (v) fav.AddPieceTag(pname, idx); else fav.RemovePieceTag(pname, idx); _pieceSig = int.MinValue; _tagSig = int.MinValue; },
                    () => { var b = Ui; if (b) b.RemoveFromFavorites(piece); _pieceSig = int.MinValue; _tagSig = int.MinValue; },
                    at);
            }
            else if (wasFav)
            {
                bui.RemoveFromFavorites(piece);
            }
            _pieceSig = int.MinValue;
        }

        private void SyncSize()
        {
            // Example: HUD 1920 by 1080 at scale 1.2 gives a root of 1600 by 900 that scales back
            // up to cover the whole HUD.
            var size = _hudroot.rect.size;
            float s = Scale;
            if (size == _lastSize && s == _lastScale)
                return;
            _lastSize = size;
            _lastScale = s;
            _root.localScale = new Vector3(s, s, 1f);

            // The root covers the HUD at its own scale; the panel sits centered in it.
            _root.sizeDelta = size / s;
        }

        // The title names the held build tool, or the generic menu name for the hammer.
        private void SyncTitle(BuildUi ui, Player player)
        {
            // Runs only when the tool's instance id changes. The held item names the title only
            // when it carries build pieces and is not the hammer.
            var table = Tool(ui);
            int id = table ? table.GetInstanceID() : 0;
            if (id == _toolId)
                return;
            _toolId = id;
            var held = player.RightItem;
            var data = held != null && held.m_shared.m_buildPieces != null ? held.m_shared
                : null;
            _title.text = data == null || data.m_name == "$item_hammer" ? Loc.BuildMenu
                : Loc.Item(data.m_name);
        }

        /// <summary>
        /// Forces the title to refresh and relabels the tabs from the first four piece lists, with
        /// an empty label where a list is missing. Every signature is reset so all text rebuilds.
        /// </summary>
        private void Relocalize()
        {
            _toolId = -1;
            var bui = Ui;
            var lists = bui ? Lists(bui) : null;
            var names = new string[4];
            for (int i = 0; i < 4; i++)
                names[i] = lists != null && i < lists.Count
                    ? Localization.instance.Localize(lists[i].DisplayName) : "";
            _tabs.SetLabels(names, false);

            _search.SetPlaceholder(Loc.SearchPiece);
            _esc.Set("Esc");
            _escText.text = Loc.HintClose;
            PlaceEsc();
            Hints();
            _tagSig = int.MinValue;
            _pieceSig = int.MinValue;
            _stationSig = int.MinValue;
            _subSig = int.MinValue;
            FlagNames.Clear();   // flag names are localized too
        }

        // The shortcut row, for pad or for mouse and keyboard.
        private void Hints()
        {
            // Items are laid left to right. x collects each item's width plus 22 (PadBottom) of
            // spacing, and items past the ones used are hidden.
            float x = 0;
            int used = 0;
            if (_hintPad)
            {
                // Pad: A places, X favourites. No B entry: Esc shows the pad's back glyph instead.
                x += HintBar.PadFill(HintBar.Get(_hintRoot, _hintItems, used), Loc.HintPlace, Pad.Btn.A, null, "+") + PadBottom;
                _hintItems[used++].Root.anchoredPosition = Vector2.zero;
                HintBar.PadFill(HintBar.Get(_hintRoot, _hintItems, used), Loc.HintFavorite, Pad.Btn.X, null, "+");
                _hintItems[used].Root.anchoredPosition = new Vector2(x, 0);
                x += _hintItems[used++].Width + PadBottom;
                HintBar.PadFill(HintBar.Get(_hintRoot, _hintItems, used), Loc.HintPadCategory, Pad.Btn.RT, Pad.Btn.LT, "/");
                _hintItems[used].Root.anchoredPosition = new Vector2(x, 0);
                x += _hintItems[used++].Width + PadBottom;
                HintBar.PadFill(HintBar.Get(_hintRoot, _hintItems, used), Loc.HintPadTab, Pad.Btn.RB, Pad.Btn.LB, "/");
                _hintItems[used++].Root.anchoredPosition = new Vector2(x, 0);
                // Under pad control the esc cap shows the pad's B glyph and tint; keyboard mode
                // restores "Esc".
                _esc.Set(Pad.Label(Pad.Btn.B));
                _esc.Tint(Pad.Tint(Pad.Btn.B));
            }
            else
            {
                // Keyboard hints show the names of the left and middle mouse buttons and the
                // configured search key.
                string place = Plugin.KeyName(new KeyboardShortcut(KeyCode.Mouse0));
                string fav = Plugin.KeyName(new KeyboardShortcut(KeyCode.Mouse2));
                x += HintBar.Fill(HintBar.Get(_hintRoot, _hintItems, used), Loc.HintPlace, place, null, "+") + PadBottom;
                _hintItems[used].Keys[0].Tint(TextStyles.Key.Color);
                _hintItems[used++].Root.anchoredPosition = Vector2.zero;
                HintBar.Fill(HintBar.Get(_hintRoot, _hintItems, used), Loc.HintFavorite, fav, null, "+");
                _hintItems[used].Keys[0].Tint(TextStyles.Key.Color);
                _hintItems[used].Root.anchoredPosition = new Vector2(x, 0);
                x += _hintItems[used++].Width + PadBottom;
                HintBar.Fill(HintBar.Get(_hintRoot, _hintItems, used), Loc.HintSearch, Plugin.SearchName, null, "+");
                _hintItems[used].Keys[0].Tint(TextStyles.Key.Color);
                _hintItems[used++].Root.anchoredPosition = new Vector2(x, 0);
                _esc.Set("Esc");
                _esc.Tint(TextStyles.Key.Color);
            }
            for (int i = used; i < _hintItems.Count; i++) { if (_hintItems[i].Root.gameObject.activeSelf) { _hintItems[i].Root.gameObject.SetActive(false); } }
            // The hint widths can change the esc layout, so it is placed again.
            PlaceEsc();
        }

        // ---- pad ----------------------------------------------------------------

        private enum PadKind { None, Piece, Tag, Sub, Special }

        /// <summary>
        /// True while gamepad navigation drives this menu.
        /// </summary>
        public static bool PadOwns { get { return _instance != null && _instance._padOn; } }

        private void PadOff()
        {
            // Releases pad control: tells Pad.NavOff to stop with false, clears the pad-hovered
            // cell and hides the focus ring immediately.
            if (!_padOn)
                return;
            _padOn = false;
            Pad.NavOff(2, false);
            if (_padCell != null)
            {
                _padCell.Hover = false;
                _padCell.Slot.SetHover(false);
            }
            _padCell = null;
            _padKind = PadKind.None;
            if (_padRing != null)
            {
                _padRing.Hide();
                _padRing.Tick();
            }
        }

        // Grid cells share one size and sit at (col*Cell, -row*Cell) inside the scroll box's
        // content, so their rects compute from the index without building the cells.
        private void PieceRect(int idx, out Vector3 min, out Vector3 max)
        {
            // Example: with 10 columns, index 23 is column 3, row 2, so the cell's top-left is 240
            // right of and 160 below the content's top-left. Both corners go to world space, which
            // takes in the scroll offset.
            float s = Cell + CellGap;
            var r = _grid.Content.rect;
            float x = r.xMin + (idx % _cols) * s, y = r.yMax - (idx / _cols) * s;
            min = _grid.Content.TransformPoint(new Vector3(x, y - Cell, 0f));
            max = _grid.Content.TransformPoint(new Vector3(x + Cell, y, 0f));
        }

        private void Rect(RectTransform rt, out Vector3 min, out Vector3 max)
        {
            // World corners 0 and 2 are the bottom-left and top-right.
            rt.GetWorldCorners(_padCorners);
            min = _padCorners[0];
            max = _padCorners[2];
        }

        private void Add(PadKind kind, Piece piece, TagRow tag, SubChip sub, Vector3 a, Vector3 b)
        {
            // Only the centre is kept for scoring; the rect is not stored.
            _padTargets.Add(new PadTarget { Kind = kind, Piece = piece, Tag = tag, Sub = sub,
                Center = (Vector2)((a + b) * 0.5f) });
        }

        // Built rather than kept: the member sets change with every category and filter. Pieces
        // scrolled off the grid still collect, so navigation can reach them.
        private void PadCollect()
        {
            // Order: every visible piece, then active station rows, then active sub chips, then
            // the special action. PadFirst relies on this order when the grid is empty.
            _padTargets.Clear();
            for (int i = 0; i < _visible.Count; i++)
            {
                PieceRect(i, out var min, out var max);
                Add(PadKind.Piece, _visible[i], null, null, min, max);
            }
            if (_tagBox.Root.gameObject.activeInHierarchy)
            {
                for (int i = 0; i < _tags.Count; i++)
                {
                    var t = _tags[i];
                    if (!t.Root.gameObject.activeSelf)
                    {
                        continue;
                    }
                    Rect(t.Root, out var min, out var max);
                    Add(PadKind.Tag, null, t, null, min, max);
                }
            }
            if (_subRoot != null && _subRoot.gameObject.activeInHierarchy)
            {
                for (int i = 0; i < _subChips.Count; i++)
                {
                    var s = _subChips[i];
                    if (!s.Root.gameObject.activeSelf) { continue; }
                    Rect(s.Root, out var min, out var max);
                    Add(PadKind.Sub, null, null, s, min, max);
                }
            }
            if (_specialRoot.gameObject.activeInHierarchy && _specialPiece)
            {
                Rect(_special.Root, out var min, out var max);
                Add(PadKind.Special, null, null, null, min, max);
            }
        }

        // Recomputed from the member's current rect every time, because the grid, list and strip
        // all move as filters and scrolling change.
        private bool PadCurrent(out Vector3 min, out Vector3 max)
        {
            // Returns false when the focused member has gone: its piece was filtered out, or its
            // row, chip or band is inactive. PadTick then picks a new starting point.
            min = max = Vector3.zero;
            switch (_padKind)
            {
                case PadKind.Piece:
                {
                    // Linear search, since pieces are located by their position in _visible.
                    int idx = _visible.IndexOf(_padPiece);
                    if (idx < 0) { return false; }
                    PieceRect(idx, out min, out max);
                    return true;
                }
                case PadKind.Tag:
                {
                    if (_padTag == null || !_padTag.Root.gameObject.activeInHierarchy) { return false; }
                    Rect(_padTag.Root, out min, out max);
                    return true;
                }
                case PadKind.Sub:
                {
                    if (_padSub == null || !_padSub.Root.gameObject.activeInHierarchy) { return false; }
                    Rect(_padSub.Root, out min, out max);
                    return true;
                }
                case PadKind.Special:
                {
                    if (!_specialRoot.gameObject.activeInHierarchy || !_specialPiece) { return false; }
                    Rect(_special.Root, out min, out max);
                    return true;
                }
            }
            return false;
        }

        private bool IsCurrent(PadTarget t)
        {
            // The special action is a single member, so any Special target matches it.
            if (t.Kind != _padKind) { return false; }
            switch (t.Kind)
            {
                case PadKind.Piece: return t.Piece == _padPiece;
                case PadKind.Tag: return t.Tag == _padTag;
                case PadKind.Sub: return t.Sub == _padSub;
            }
            return true;
        }

        private void PadFocus(PadTarget t)
        {
            _padKind = t.Kind;
            _padPiece = t.Piece;
            _padTag = t.Tag;
            _padSub = t.Sub;
            if (t.Kind == PadKind.Piece)
            {
                // Example: index 23 with 10 columns is row 2, top 160; Reveal scrolls the grid so
                // 160 to 232 is in view with 8 of margin.
                float top = _visible.IndexOf(t.Piece) / _cols * (Cell + CellGap);
                _grid.Reveal(top, top + Cell, CellGap);
                _hud.OnHoverPiece(t.Piece);
                return;
            }
            if (t.Kind == PadKind.Tag)
            {
                // Rows sit at negative anchored y, so negating it gives the distance from the
                // list's top.
                float top = -t.Tag.Root.anchoredPosition.y;
                _tagBox.Reveal(top, top + t.Tag.Root.sizeDelta.y, 8f);
                _hud.OnHoverPiece(null);
                return;
            }
            // Sub chips and the special action need no scrolling; hover info is set to the special
            // piece or cleared.
            _hud.OnHoverPiece(t.Kind == PadKind.Special ? _specialPiece : null);
        }

        // Starts on the piece currently selected for building, found by name, or the first piece.
        private void PadFirst(Player player)
        {
            // With no pieces, focus goes to the first collected target, which in this case is the
            // first station row or chip; with none at all focus stays empty.
            if (_visible.Count == 0)
            {
                PadCollect();
                if (_padTargets.Count > 0) { PadFocus(_padTargets[0]); } else { _padKind = PadKind.None; }
                return;
            }
            // Matched by prefab name. When the build selection is not in the grid, focus starts on
            // the first piece.
            player.GetBuildSelection(out var selected, out _, out _, out _, out _);
            int start = 0;
            if (selected)
            {
                string name = selected.gameObject.name;
                for (int i = 0; i < _visible.Count; i++)
                {
                    if (_visible[i].gameObject.name == name)
                    {
                        start = i;
                        break;
                    }
                }
            }
            PadFocus(new PadTarget { Kind = PadKind.Piece, Piece = _visible[start] });
        }

        private void PadMove(Vector2 dir)
        {
            // Scores every other target from the current one's centre. A target must lie at least
            // dead units along the direction, and the lowest score of along + 2.5 * across wins.
            // Example: straight ahead at 160 scores 160, beating a diagonal one at 80 along and 80
            // across, which scores 280.
            if (!PadCurrent(out var min, out var max))
            {
                return;
            }
            PadCollect();
            Vector2 c = (Vector2)((min + max) * 0.5f);
            int best = -1;
            float bestScore = float.MaxValue;
            // A small minimum along the ray keeps a sideways step off the cell it started on.
            float dead = Mathf.Max(1f, (max.x - min.x) * 0.15f);
            for (int i = 0; i < _padTargets.Count; i++)
            {
                var t = _padTargets[i];
                if (IsCurrent(t))
                {
                    continue;
                }
                Vector2 v = t.Center - c;
                float along = v.x * dir.x + v.y * dir.y;
                if (along < dead)
                {
                    continue;
                }
                // Perpendicular distance counts more than parallel, so a step settles on the
                // nearest member in line rather than a closer one off to the side.
                float across = Mathf.Abs(v.x * dir.y - v.y * dir.x);
                float score = along + across * 2.5f;
                if (score < bestScore)
                {
                    bestScore = score;
                    best = i;
                }
            }
            // With nothing in that direction the focus stays put and no click sound plays.
            if (best < 0)
            {
                return;
            }
            PadFocus(_padTargets[best]);
            Click.Play();
        }

        // LT/RT step along the category chips, which are already in game order, stopping at
        // either end and skipping the "add category" chip.
        private void PadChip(int dir)
        {
            // Only the leading run of active chips counts, since pooled chips beyond the strip are
            // inactive. With no chip on, stepping left finds nothing and stepping right starts at
            // the first chip.
            int cur = -1, n = 0;
            for (int i = 0; i < _chips.Count; i++)
            {
                if (!_chips[i].Root.gameObject.activeSelf)
                {
                    break;
                }
                n = i + 1;
                if (_chips[i].On)
                {
                    cur = i;
                }
            }
            for (int i = cur + dir; i >= 0 && i < n; i += dir)
            {
                if (_chips[i].TagId != -10)
                {
                    OnChip(_chips[i]);
                    Click.Play();
                    // The chip strip changes, so the old members are stale: the next pass re-finds
                    // a fresh first.
                    _padKind = PadKind.None;
                    return;
                }
            }
        }

        /// <summary>
        /// Each frame under pad control: take over, hand input to the dialog when it is open,
        /// recover lost focus, move, then act on buttons. Actions are skipped during the first
        /// frames after taking over.
        /// </summary>
        private void PadTick(BuildUi ui)
        {
            var player = Player.m_localPlayer;
            if (!player)
            {
                return;
            }
            // Taking over drops any mouse hover state and clears focus, so PadFirst picks a fresh
            // starting point.
            if (!_padOn)
            {
                _padOn = true;
                _padStart = Time.frameCount;
                if (_hoverCell != null)
                {
                    _hoverCell.Hover = false;
                    _hoverCell.Slot.SetHover(false);
                }
                _hoverCell = null;
                _hoverPiece = null;
                _padKind = PadKind.None;
            }
            Pad.NavOff(2, true);
            if (_dlg.Open)
            {
                if (_dlgPad == null)
                {
                    // B inside the dialog closes it.
                    _dlgPad = new PadScope(_dlg.Box) { Back = _dlg.Close };
                }
                _dlgPad.Drive();
                PadRing(false);
                return;
            }
            // Once the dialog has closed its scope is released, and the menu's own navigation
            // resumes this frame.
            _dlgPad?.Release();
            if (_padKind == PadKind.None || !PadCurrent(out _, out _))
            {
                PadFirst(player);
            }
            var d = Pad.Dir();
            if (d != Vector2Int.zero)
            {
                PadMove(new Vector2(d.x, d.y));
            }
            // Buttons are swallowed for the first frames after the pad takes over, so the press
            // that opened the menu does not also act in it.
            if (Time.frameCount <= _padStart + 2)
            {
                Pad.Eat(Pad.Btn.A);
                Pad.Eat(Pad.Btn.B);
                Pad.Eat(Pad.Btn.X);
                Pad.Eat(Pad.Btn.Y);
                PadRing(true);
                return;
            }
            if (Pad.Down(Pad.Btn.A))
            {
                Pad.Eat(Pad.Btn.A);
                switch (_padKind)
                {
                    case PadKind.Piece:
                        if (Plugin.Active && _padPiece)
                        {
                            ui.OnSelectPiece(_padPiece);
                        }
                        break;
                    case PadKind.Tag:
                    case PadKind.Sub:
                    {
                        // The row's own click handler, so selection and clearing stay in one place.
                        var rt = _padKind == PadKind.Tag ? _padTag.Root : _padSub.Root;
                        var h = rt.GetComponent<UIInputHandler>();
                        if (h != null) { h.m_onLeftClick?.Invoke(h); }
                        Click.Play();
                        break;
                    }
                    case PadKind.Special:
                        ClickSpecial();
                        break;
                }
                return;
            }
            if (Pad.Down(Pad.Btn.X))
            {
                Pad.Eat(Pad.Btn.X);
                // X favourites only a focused piece; the popover is anchored at its cell centre.
                if (_padKind == PadKind.Piece && PadCurrent(out var min, out var max))
                {
                    Favorite(_padPiece, (min + max) * 0.5f);
                }
                return;
            }
            if (Pad.Down(Pad.Btn.Y))
            {
                Pad.Eat(Pad.Btn.Y);
                ClickSpecial();
                return;
            }
            // B closes the whole build menu through the game's HUD.
            if (Pad.Down(Pad.Btn.B))
            {
                Pad.Eat(Pad.Btn.B);
                global::Hud.CloseBuildUi();
                return;
            }
            // Triggers are checked only when no face button acted this frame, and LT wins over RT.
            if (Pad.Down(Pad.Btn.LT))
            {
                PadChip(-1);
            }
            else if (Pad.Down(Pad.Btn.RT))
            {
                PadChip(1);
            }
            PadRing(true);
        }

        // The focus ring follows its member's rect; a focused piece cell also gets its hover look.
        private void PadRing(bool on)
        {
            // Creates the ring on first use. A pooled cell showing the focused piece gets the
            // hover look; a piece scrolled out of the pool gets the ring only, and the ring
            // follows the member's current rect.
            if (_padRing == null)
            {
                _padRing = new FocusRing(_panel, "padfocus");
            }
            PieceCell piece = null;
            if (on && _padKind == PadKind.Piece)
            {
                for (int i = 0; i < _cells.Count; i++)
                {
                    if (_cells[i].Piece == _padPiece && _cells[i].Slot.Root.gameObject.activeSelf)
                    {
                        piece = _cells[i];
                        break;
                    }
                }
            }
            if (piece != _padCell)
            {
                if (_padCell != null)
                {
                    _padCell.Hover = false;
                    _padCell.Slot.SetHover(false);
                }
                _padCell = piece;
                if (piece != null)
                {
                    piece.Hover = true;
                    piece.Slot.SetHover(true);
                }
            }
            if (on && PadCurrent(out var min, out var max))
            {
                _padRing.TargetWorld(min, max);
            }
            else
            {
                _padRing.Hide();
            }
            _padRing.Tick();
        }

        // Pieces of one tag in the current list, without special actions and matching the search.
        private int CountTag(BuildUi ui, int tagId)
        {
            // Applies the same exclusions and search as Collect, but no station or sub filter, so
            // chip counts reflect the whole category.
            var lists = Lists(ui);
            int list = CurrentList(ui);
            PieceTable tool = Tool(ui);
            if (lists == null || list < 0 || list >= lists.Count || !tool)
            {
                return 0;
            }
            _tagTemp.Clear();
            lists[list].GetAvailablePiecesWithTag(tagId, tool, _tagTemp);
            int n = 0;
            bool hasTerm = _term.Length > 0;
            for (int i = 0; i < _tagTemp.Count; i++)
            {
                var p = _tagTemp[i];
                if (p.m_repairPiece || p.m_removePiece)
                {
                    continue;
                }
                if (hasTerm && !TermsOf(p).Contains(_term))
                {
                    continue;
                }
                n++;
            }
            _tagTemp.Clear();
            return n;
        }

        // Mirrors the game's tag buttons into the category strip.
        private void SyncTags(BuildUi ui)
        {
            // The strip follows the game's tag list container: hidden when the container is absent
            // or inactive.
            var buttons = TagButtons(ui);
            var add = AddFav(ui);
            int cur = CurrentTag(ui);
            bool show = TagList(ui) && TagList(ui).gameObject.activeSelf;
            bool hasTerm = _term.Length > 0;

            // Everything a chip shows, plus the counts, which are re-derived on a timer rather
            // than every frame because they walk the whole piece list.
            int sig = (show ? 1 : 0) * 7 + cur * 31 + buttons.Count * 977
                + (add && add.gameObject.activeSelf ? 3 : 0)
                + CurrentList(ui) * 7919 + _term.GetHashCode() * 13;
            for (int i = 0; i < buttons.Count; i++)
                sig = sig * 17 + buttons[i].m_tagId;
            // Counts walk every piece of each tag, so they are refreshed when the signature
            // changes or at most every 120 frames.
            bool recount = Time.frameCount - _countFrame > 120;
            if (sig == _tagSig && !recount)
                return;
            // Remembered separately so the auto-scroll below reacts only to real changes, not to
            // the timed recount.
            bool sigChanged = sig != _tagSig;
            _tagSig = sig;
            _countFrame = Time.frameCount;
            // No tag bar, no strip.
            if (!show)
            {
                if (_strip.gameObject.activeSelf) { _strip.gameObject.SetActive(false); }
                return;
            }
            if (!_strip.gameObject.activeSelf) { _strip.gameObject.SetActive(true); }
            int n = 0;
            float x = 0;
            TagChip sel = null;
            // The All chip is tag -1 and is selected when the current tag is -1.
            Place(GetChip(n++), -1, Localization.instance.Localize("$hud_all"), cur == -1, false,
                CountTag(ui, -1), ref x);
            for (int i = 0; i < buttons.Count; i++)
            {
                var b = buttons[i];
                int cnt = CountTag(ui, b.m_tagId);
                // A category emptied by the filter hides rather than reading "Stuff 0".
                if (hasTerm && cnt == 0 && cur != b.m_tagId)
                    continue;
                Place(GetChip(n++), b.m_tagId, Localization.instance.Localize(b.m_displayName),
                    cur == b.m_tagId, b.m_canDeleteTag, cnt, ref x);
            }
            // The add-category chip is omitted during a search and carries no count.
            if (!hasTerm && add && add.gameObject.activeSelf)
            {
                // No count on the "add category" chip.
                Place(GetChip(n++), -10, "+ " + Localization.instance.Localize("$hud_addfavoritecategory"),
                    false, false, -1, ref x);
            }
            for (int i = n; i < _chips.Count; i++)
            {
                if (_chips[i].Root.gameObject.activeSelf) _chips[i].Root.gameObject.SetActive(false);
            }
            // The selected chip, if any, is the one to bring into view.
            for (int i = 0; i < n; i++)
            {
                if (_chips[i].On) sel = _chips[i];
            }

            // x includes a trailing spacing the last chip never used.
            float w = Mathf.Max(0, x - 4);
            _stripContent.sizeDelta = new Vector2(w, ChipH);
            _stripMax = Mathf.Max(0, w - StripW);
            // The old offset could sit past the end of a shorter strip.
            if (_stripOff > _stripMax)
            {
                _stripOff = _stripMax;
                _stripContent.anchoredPosition = new Vector2(-_stripOff, 0);
            }
            // Scroll the active chip into view only when the strip changed, so a mouse wheel
            // scroll is not dragged back.
            if (sigChanged && sel != null)
            {
                // The active chip is centred only when it is partly outside the window. Example: X
                // 900, W 100 aims at 950 - 406 = 544, clamped to the maximum.
                if (sel.X < _stripOff || sel.X + sel.W > _stripOff + StripW)
                    _stripAim = Mathf.Clamp(sel.X + sel.W * 0.5f - StripW * 0.5f, 0f, _stripMax);
            }
        }

        // Lays out one category chip at x and advances x past it.
        private void Place(TagChip c, int tagId, string text,
            bool on, bool custom, int count, ref float x)
        {
            // Text and count labels are set only when they change; Last caches the count, and -1
            // means no count label.
            c.TagId = tagId;
            c.On = on;
            c.Custom = custom;
            if (c.Text.text != text) { c.Text.text = text; }
            // -1 = no count at all.
            if (count != c.Last)
            {
                c.Last = count;
                c.Count.text = count >= 0 ? count.ToString() : "";
            }
            float tw = Measure(c.Text, text).x;
            float cw = count >= 0 ? Measure(c.Count, c.Count.text).x : 0;
            c.Count.rectTransform.anchoredPosition = new Vector2(12 + tw + 4, c.Count.rectTransform.anchoredPosition.y);
            // 12 padding, label, then 4 gap and count when present, 12 padding, rounded up.
            // Example: label 60 and count 16 give 104.
            float w = Mathf.Ceil(12 + tw + (count >= 0 ? 4 + cw : 0) + 12);
            c.Root.sizeDelta = new Vector2(w, ChipH);
            c.Root.anchoredPosition = new Vector2(x, 0);
            c.Under.sizeDelta = new Vector2(tw, 2);
            // The chip's strip position and width are kept for the scroll-into-view check in
            // SyncTags.
            c.X = x; c.W = w;
            x += w + ChipGap;
            PaintChip(c);
        }

        // Marks which stations are in build range; with no build cost everything counts as near.
        private void Nearness(Player player)
        {
            // With the no-cost cheat or the no-build-cost global key every station counts as near;
            // the no-station row is always near.
            bool global = player.NoCostCheat() || ZoneSystem.instance.GetGlobalKey(GlobalKeys.NoBuildCost);
            Vector3 at = player.transform.position;
            for (int i = 0; i < _stations.Count; i++)
            {
                var s = _stations[i];
                // Range is tested from the player's position for each station name.
                s.Near = global || s.Key == NoStation
                    || (bool)CraftingStation.HaveBuildStationInRange(s.Key, at);
            }
        }

        private void SyncStations(bool show)
        {
            // The signature includes each row's nearness, so a station coming into range repaints
            // even when nothing else changed.
            int sig = show ? _stations.Count * 7919 + (_stationSel != null ? _stationSel.GetHashCode() : 1) : -1;
            for (int i = 0; i < _stations.Count; i++)
                sig = sig * 31 + _stations[i].Count + _stations[i].Key.GetHashCode()
                    + (_stations[i].Near ? 1 : 0);
            if (sig == _stationSig)
                return;
            _stationSig = sig;
            _tagBox.SetActive(show);

            int n = 0;
            float y = 0;
            if (show)
            {
                int total = 0;
                for (int i = 0; i < _stations.Count; i++)
                {
                    total += _stations[i].Count;
                }
                var all = Icons.Get("cat");
                // The All row has a null key, so it is selected whenever no station is, and it is
                // never dimmed.
                Row(GetTag(n++), null, all, Localization.instance.Localize("$hud_all"), total, true, ref y);
                for (int i = 0; i < _stations.Count; i++)
                {
                    var s = _stations[i];
                    Row(GetTag(n++), s.Key, s.Icon, s.Name, s.Count, s.Near, ref y);
                }
            }
            for (int i = n; i < _tags.Count; i++)
            {
                if (_tags[i].Root.gameObject.activeSelf) _tags[i].Root.gameObject.SetActive(false);
            }
            // The trailing gap is dropped. Example: 4 rows give 4 * 43 - 3 = 169.
            _tagBox.SetContentHeight(Mathf.Max(0, y - TagGap));
        }

        private void Row(TagRow t, string key, Sprite icon,
            string name, int count, bool near, ref float y)
        {
            // Only the row's data, selection and position are set here; PaintTag turns them into
            // colours.
            t.Key = key;
            t.Near = near;
            t.On = key == _stationSel;
            if (t.Icon.sprite != icon)
            {
                t.Icon.sprite = icon;
            }
            t.Text.text = name;
            t.Count.text = count.ToString();
            t.Root.anchoredPosition = new Vector2(0, -y);
            PaintTag(t);
            y += TagH + TagGap;
        }

        /// <summary>
        /// Rebuilds the piece set when its inputs change, and every 16th frame refreshes anyway.
        /// The signature covers the selected piece's name, list, tag, tool and its piece count,
        /// search, station and sub selection.
        /// </summary>
        private void SyncPieces(BuildUi ui, Player player)
        {
            // A periodic refresh catches changes the signature cannot see.
            bool recount = (Time.frameCount & 15) == 0;
            player.GetBuildSelection(out var piece, out _, out _, out _, out _);
            var table = Tool(ui);
            int sig = (piece ? piece.gameObject.name.GetHashCode() : 0) * 31
                + CurrentList(ui) * 7919 + CurrentTag(ui) * 104729
                + (table ? table.m_availablePieces.Count * 13 + table.GetInstanceID() : 0)
                + _term.GetHashCode() + (_stationSel != null ? _stationSel.GetHashCode() * 3 : 0)
                + (_subSel != null ? _subSel.GetHashCode() * 5 : 0);
            if (sig == _pieceSig && !recount)
                return;
            bool pieceChanged = sig != _pieceSig;

            // A change in favourites also counts as a change in the visible set.
            if (pieceChanged || recount) { Collect(ui); int fv = 0; for (int i = 0; i < _visible.Count; i++) fv = fv * 31 + (ui.IsFavoritePiece(_visible[i]) ? 1 : 0); if (fv != _favSig) { _favSig = fv; pieceChanged = true; } }
            if (!pieceChanged && !recount)
                return;
            _pieceSig = sig;

            // Compared by name rather than reference.
            _selectedName = piece ? piece.gameObject.name : null;
            _firstRow = -1;
            // Periodic refreshes only retint the cells.
            if (!pieceChanged)
            {
                _tintDirty = true;
                return;
            }

            // Stations and subs are rebuilt from what Collect produced, and the subs may move the
            // grid before its height is set.
            SyncStations(!_hideAdvanced && _stations.Count > 0);
            SyncSubs();

            // Example: 23 pieces in 10 columns take 3 rows, a content height of 3 * 80 - 8 = 232;
            // no pieces gives 0.
            int rows = (_visible.Count + _cols - 1) / _cols;
            _grid.SetContentHeight(rows == 0 ? 0f : rows * (Cell + CellGap) - CellGap);

            var so = _specialPiece;
            bool showSo = so != null;
            if (_specialRoot.gameObject.activeSelf != showSo)
            {
                _specialRoot.gameObject.SetActive(showSo);
            }
            if (showSo)
            {
                // The special slot looks selected when the player's build selection is that same
                // prefab.
                _special.SetIcon(so.m_icon, piece && piece.gameObject.name == so.gameObject.name);
                _specialText.text = Localization.instance.Localize(so.m_name);
            }
        }

        // Builds the pools ahead of first use, a few objects per call, so opening the menu does
        // not stall a frame.
        public void Warm()
        {
            // Runs only while applied and not yet complete. The first call does only Relocalize;
            // each later call builds at most 4 pooled objects and hides them when the panel is not
            // on screen.
            if (_warmed || !_applied)
            {
                return;
            }
            // First step is Relocalize, alone in its frame.
            if (_warmI < 0)
            {
                _lang = Loc.Stamp;
                _keyVersion = Plugin.KeyVersion;
                Relocalize();
                _warmI = 0;
                return;
            }
            const float s = Cell + CellGap;
            // Example: a grid 456 high holds ceil(5.7) + 1 = 7 rows, so 70 cells; with 8 rows and
            // 14 chips that is 92 objects, about 23 calls.
            int visible = (Mathf.CeilToInt(_grid.Root.sizeDelta.y / s) + 1) * _cols;
            // Grid cells, then 8 station rows, then 14 category chips.
            int total = visible + 8 + 14;
            bool shown = _panel.gameObject.activeInHierarchy;
            int spread = 0;
            while (spread < 4 && _warmI < total)
            {
                GameObject go;
                if (_warmI < visible)
                    go = GetCell(_warmI).Slot.Root.gameObject;
                else if (_warmI < visible + 8)
                    go = GetTag(_warmI - visible).Root.gameObject;
                else
                    go = GetChip(_warmI - visible - 8).Root.gameObject;
                if (!shown && go.activeSelf)
                    go.SetActive(false);
                ++spread;
                ++_warmI;
            }
            if (_warmI < total)
            {
                return;
            }
            _warmed = true;
            // Building cells can leave hover state behind, so it is cleared once warming ends.
            if (_hoverCell != null)
            {
                _hoverCell.Hover = false;
                _hoverCell.Slot.SetHover(false);
            }
            _hoverCell = null;
            _hoverPiece = null;
        }

        // Only the rows the viewport can show carry objects; the whole set is a pointer list.
        private void Virtualize(BuildUi ui, Player player)
        {
            // The first row comes from the scroll offset, and the pool covers one more row than
            // fits. Example: offset 250 gives row 3, and with 7 rows of 10 cells, indexes 30 to
            // 99. Work happens only when the first row changes or tints are dirty.
            const float s = Cell + CellGap;
            int visRows = Mathf.CeilToInt(_grid.Root.sizeDelta.y / s) + 1;
            int first = Mathf.Max(0, Mathf.FloorToInt(_grid.Offset / s));
            int budget = visRows * _cols;
            bool repos = first != _firstRow;
            if (!repos && !_tintDirty)
                return;

            bool free = player.NoCostCheat();
            _firstRow = first;
            _tintDirty = false;
            for (int r = 0; r < budget; r++)
            {
                // Pooled cell r shows piece first * cols + r. It is rebound and repositioned only
                // when the row window moved or its piece changed.
                int i = first * _cols + r;
                var c = GetCell(r);
                if (i >= _visible.Count)
                {
                    if (c.Slot.Root.gameObject.activeSelf) { c.Slot.Root.gameObject.SetActive(false); }
                    c.Piece = null;
                    continue;
                }
                var p = _visible[i];
                if (repos || c.Piece != p)
                {
                    int col = i % _cols;
                    int row = i / _cols;
                    c.Slot.Root.anchoredPosition = new Vector2(col * s, -(row * s));
                    c.Piece = p;
                    c.Slot.SetIcon(p.m_icon,
                        _selectedName != null && _selectedName == p.gameObject.name);
                    // Favourite and upgrade badges.
                    bool fav = ui.IsFavoritePiece(p);
                    if (c.Star.gameObject.activeSelf != fav) { c.Star.gameObject.SetActive(fav); }
                    bool upg = p.m_isUpgrade;
                    if (c.Up.gameObject.activeSelf != upg) { c.Up.gameObject.SetActive(upg); }
                    // -1 matches no real state, so the tint block below always runs for a rebound
                    // cell.
                    c.State = -1;               // forces these cells to recompute their tint
                }
                // Requirements are rechecked for every cell in the window, even when it was not
                // rebound.
                bool have = free || player.HaveRequirements(p, Player.RequirementMode.CanBuild);
                // Greyed icon when the materials are missing.
                var grey = have ? null : Gray.Get(p.m_icon);
                // A buildable cell takes the mark mode (0 or 1). A missing one is 3 with a grey
                // icon or 2 without, so the ready mark shows only in state 1.
                int state = have ? _markMode : grey != null ? 3 : 2;
                if (state != c.State)
                {
                    c.State = state;
                    c.Slot.SetIcon(grey ?? p.m_icon,
                        _selectedName != null && _selectedName == p.gameObject.name);
                    c.Slot.SetTint(have ? Color.white : grey != null ? Dimmed : DimFallback);
                    c.Slot.SetMuted(!have);
                    if (state != 1)
                    {
                        c.Mark.enabled = false;
                    }
                    else
                    {
                        c.Mark.sprite = _sprReady;
                        c.Mark.enabled = true;
                    }
                }
            }
            // Cells past the budget, for example after a layout change shrinks the window, are
            // hidden and lose their piece.
            for (int i = budget; i < _cells.Count; i++)
            {
                if (_cells[i].Slot.Root.gameObject.activeSelf) { _cells[i].Slot.Root.gameObject.SetActive(false); _cells[i].Piece = null; }
            }
        }

        // Hover is found by geometry rather than through the EventSystem.
        private void TickCellHover()
        {
            // Hover is found by testing the pointer against the grid, then each active cell that
            // holds a piece. Nothing hovers while the dialog is open.
            var canvas = CanvasCam();
            var pointer = ZInput.pointerPosition;

            PieceCell cell = null;
            if (!_dlg.Open && RectTransformUtility.RectangleContainsScreenPoint(_grid.Root, pointer, canvas))
            {
                for (int i = 0; i < _cells.Count; i++)
                {
                    var c = _cells[i];
                    if (c.Piece && c.Slot.Root.gameObject.activeSelf
                        && RectTransformUtility.RectangleContainsScreenPoint(c.Slot.Root, pointer, canvas))
                    {
                        cell = c;
                        break;
                    }
                }
            }
            var piece = cell?.Piece;
            // Only a change in the hovered cell or piece touches hover state and the hover info.
            if (cell == _hoverCell && piece == _hoverPiece)
                return;

            if (_hoverCell != null && _hoverCell != cell)
            {
                _hoverCell.Hover = false;
                _hoverCell.Slot.SetHover(false);
            }
            _hoverCell = cell;
            _hoverPiece = piece;

            if (cell != null)
            {
                cell.Hover = true;
                cell.Slot.SetHover(true);
                _hud.OnHoverPiece(piece);
            }
            else if (!Dropdown(Ui) || !Dropdown(Ui).IsOpen())
            {
                _hud.OnHoverPiece(null);
            }
        }

        /// <summary>
        /// Per-frame driver, in order: open/close and fade, size and position, localization, title,
        /// advanced layout, tabs, category strip, mark mode and tint triggers, pieces, station
        /// nearness, cells, hints, pad or mouse, strip scroll, search and dialog, scroll boxes.
        /// </summary>
        public void Tick(Player player)
        {
            if (!_applied)
                return;
            var bui = Ui;
            if (!bui)
                return;
            // The menu counts as shown only while the game's build UI is active and the player is
            // in place mode.
            bool shown = bui.gameObject.activeSelf && player.InPlaceMode();
            if (shown != _shown)
            {
                _shown = shown;
                _anim = Flip(_anim, shown);
                if (shown)
                {
                    _root.gameObject.SetActive(true);
                    // Opening resets scroll, signatures and the first row so everything rebuilds,
                    // and it starts the fade at zero alpha when coming from fully hidden.
                    if (_anim <= 0f)
                        _group.alpha = 0f;
                    _grid.ScrollTop();
                    _tagBox.ScrollTop();
                    _pieceSig = int.MinValue;
                    _tagSig = int.MinValue;
                    _firstRow = -1;
                    // Reopening starts from a clean search box rather than remembered text.
                    if (_term.Length > 0)
                    {
                        _search.Clear();
                        _term = "";
                    }
                }
                else
                {
                    // Closing drops focus, the dialog, typing and pad control at once, while the
                    // fade-out continues.
                    _search.Blur();
                    _dlg.Close();
                    Typing = false;
                    PadOff();
                }
            }
            float target = shown ? 1f : 0f;
            if (_anim != target)
            {
                // The fade runs at 5 per second in (0.2 s) and 7 per second out (about 0.14 s). It
                // eases out on the way in and in on the way out, and the panel slides up to 10
                // units toward its rest position.
                _anim = Mathf.MoveTowards(_anim, target, Time.unscaledDeltaTime * (shown ? 5f : 7f));
                float ease = shown ? 1f - (1f - _anim) * (1f - _anim) : _anim * _anim;
                _group.alpha = ease;
                _panel.anchoredPosition = new Vector2(0f, _dy - (1f - ease) * 10f);
                if (!shown && _anim <= 0f)
                {
                    _root.gameObject.SetActive(false);
                    HudRoot.BuildOnTop(false);   // only once it has actually gone
                }
            }
            if (!shown)
                return;

            SyncSize();
            HudRoot.BuildOnTop(true);
            var hs = _hudroot.rect.size;
            float ps = Scale;
            // The panel keeps clear of the HUD's reserved area, without leaving the screen.
            float need = Mathf.Max(DY, Mathf.Min((HudRoot.BuildReserve + 12f - hs.y * 0.5f) / ps + 320f, (hs.y * 0.5f - 8f) / ps - 320f));
            if (need != _dy)
            {
                _dy = need;
                // During a fade the animation applies _dy itself, so only a fully shown panel is
                // moved here.
                if (_anim >= 1f)
                {
                    _panel.anchoredPosition = new Vector2(0f, need);
                }
            }

            string lang = Loc.Stamp;
            // A new language stamp or a key-binding change relabels everything.
            if (lang != _lang || _keyVersion != Plugin.KeyVersion)
            {
                _lang = lang;
                _keyVersion = Plugin.KeyVersion;
                Relocalize();
            }
            SyncTitle(bui, player);
            var table = Tool(bui);

            // Runs on the first frame (_list -1) and whenever the tool's hide flag changes. The
            // grid then takes the area of the widgets that are hidden.
            bool hideAdv = table && table.m_hideAdvancedMenu;
            if (hideAdv != _hideAdvanced || _list < 0)
            {
                _hideAdvanced = hideAdv;
                _tabs.Root.gameObject.SetActive(!hideAdv);
                _search.Root.gameObject.SetActive(!hideAdv);
                _hintRoot.gameObject.SetActive(!hideAdv);
                // The grid takes over whichever widgets a toolset hides.
                PlaceGrid(hideAdv);
                PlaceEsc();
            }

            // The tabs follow the game's own list index, whoever changed it.
            int list = CurrentList(bui);
            if (list != _list)
            {
                _list = list;
                _tabs.SetOn(list);
            }

            SyncTags(bui, hideAdv);

            // Turning the highlight setting on or off rebuilds the ready sprite and makes every
            // cell recompute its state.
            int mark = Plugin.BuildHighlight.Value ? 1 : 0;
            if (mark != _markMode)
            {
                _markMode = mark;
                int markPad = MarkPad;
                _sprReady = Skin.Box(Cell, Cell, Styles.BuildReady, markPad);
                for (int i = 0; i < _cells.Count; i++)
                {
                    _cells[i].State = -1;
                }
                _tintDirty = true;
            }
            // Re-tints only when the grey icons changed.
            Gray.Tick();
            if (Gray.Version != _grayVer)
            {
                _grayVer = Gray.Version;
                _tintDirty = true;
            }
            if (player.NoCostCheat() != _free)
            {
                _free = player.NoCostCheat();
                _tintDirty = true;
            }

            SyncPieces(bui, player);
            // Station range is rechecked every 30 frames, and the tints are refreshed with it.
            if (Time.frameCount - _nearFrame > 30)
            {
                _nearFrame = Time.frameCount;
                Nearness(player);
                SyncStations(!_hideAdvanced && _stations.Count > 0);
                _tintDirty = true;
            }
            Virtualize(bui, player);
            // Pad mode is off while typing, so keys go to the text field. The hints rebuild on a
            // mode change or when Pad's version changes.
            bool pad = Pad.On && !Typing;
            int pv = pad ? Pad.Version : -1;
            if (pad != _hintPad || pv != _hintVer)
            {
                _hintPad = pad;
                _hintVer = pv;
                Hints();
            }
            if (pad)
            {
                PadTick(bui);
            }
            else
            {
                PadOff();
            }
            // Mouse hover is skipped under pad control, so it does not fight the focus ring.
            if (!pad)
            {
                TickCellHover();
            }
            TickStrip();
            // CraftView.Probe is held true only around these input reads. Any click, Esc or Enter
            // this frame is passed to the search box as a possible blur, except while the dialog
            // is open.
            CraftView.Probe = true;
            bool click = ZInput.GetMouseButtonDown(0) || ZInput.GetMouseButtonDown(1)
                || ZInput.GetKeyDown(KeyCode.Escape, true) || ZInput.GetKeyDown(KeyCode.Return, true)
                || ZInput.GetKeyDown(KeyCode.KeypadEnter, true);
            CraftView.Probe = false;
            _search.Tick(click && !_dlg.Open);
            _dlg.Tick();
            Typing = _search.Focused || _dlg.Typing;
            // The search key focuses the search box.
            if (!Typing && !hideAdv && Plugin.Pressed(Plugin.SearchKey.Value)) { _search.Focus(); }

            // The scroll boxes tick last, after all layout for the frame.
            _tagBox.Tick(_hud);
            _grid.Tick(_hud);
        }

        // Skips the tag walk entirely while Advanced Build keeps the strip hidden.
        private void SyncTags(BuildUi ui, bool hideAdv)
        {
            // With the advanced menu hidden, the station list, strip and sub band are hidden and
            // their signatures reset, so they rebuild fully when they come back.
            if (hideAdv)
            {
                _tagBox.SetActive(false);
                if (_strip.gameObject.activeSelf) { _strip.gameObject.SetActive(false); }
                if (_subRoot.gameObject.activeSelf) { _subRoot.gameObject.SetActive(false); }
                _subSig = int.MinValue; _tagSig = int.MinValue;
                _stationSig = int.MinValue;
                return;
            }
            SyncTags(ui);
        }

        /// <summary>
        /// Reflected accessors for BuildUi's private fields, read fresh on every call so a rebuilt
        /// BuildUi is followed.
        /// </summary>
        private static readonly AccessTools.FieldRef<BuildUi, List<BuildUiTagButton>> TagButtons =
            AccessTools.FieldRefAccess<BuildUi, List<BuildUiTagButton>>("m_tagButtons");
        private static readonly AccessTools.FieldRef<BuildUi, BuildUiTagButton> AddFav =
            AccessTools.FieldRefAccess<BuildUi, BuildUiTagButton>("m_addFavoriteTagButton");
        private static readonly AccessTools.FieldRef<BuildUi, RectTransform> TagList =
            AccessTools.FieldRefAccess<BuildUi, RectTransform>("m_tagListContainer");
        private static readonly AccessTools.FieldRef<BuildUi, PieceTable> Tool =
            AccessTools.FieldRefAccess<BuildUi, PieceTable>("m_currentBuildTool");
        private static readonly AccessTools.FieldRef<BuildUi, int> CurrentList =
            AccessTools.FieldRefAccess<BuildUi, int>("m_currentPieceList");
        private static readonly AccessTools.FieldRef<BuildUi, int> CurrentTag =
            AccessTools.FieldRefAccess<BuildUi, int>("m_currentTagId");
        private static readonly AccessTools.FieldRef<BuildUi, List<IPieceList>> Lists =
            AccessTools.FieldRefAccess<BuildUi, List<IPieceList>>("m_pieceLists");
        private static readonly AccessTools.FieldRef<BuildUi, FavoritePieceList> FavList =
            AccessTools.FieldRefAccess<BuildUi, FavoritePieceList>("m_favoritePieceList");
        private static readonly AccessTools.FieldRef<BuildUi, BuildUiFavoritesDropdown> Dropdown =
            AccessTools.FieldRefAccess<BuildUi, BuildUiFavoritesDropdown>("m_favoritesDropdown");
        /// <summary>
        /// Delegate to BuildUi's private OnSelectTag, so tag changes run the game's own selection
        /// code.
        /// </summary>
        private static readonly System.Action<BuildUi, int> SelectTag =
            AccessTools.MethodDelegate<System.Action<BuildUi, int>>(
                AccessTools.Method(typeof(BuildUi), "OnSelectTag"));
        // The custom categories a piece belongs to.
        private static readonly System.Func<FavoritePieceList, string, HashSet<int>> FavTags =
            AccessTools.MethodDelegate<System.Func<FavoritePieceList, string, HashSet<int>>>(
                AccessTools.Method(typeof(FavoritePieceList), "GetTags"));
        /// <summary>
        /// Tint for unaffordable pieces that have a grey icon: full colour at half alpha.
        /// </summary>
        private static readonly Color Dimmed = new Color(1f, 1f, 1f, 0.5f);

        // No grey icon available: a mid grey at half alpha instead.
        private static readonly Color DimFallback = new Color(0.42f, 0.42f, 0.42f, 0.5f);

        // Usage flag display names, resolved once per language. Cleared with the language.
        private static readonly Dictionary<Piece.UsageTagFlags, string> FlagNames = new Dictionary<Piece.UsageTagFlags, string>(24);
        /// <summary>
        /// One pooled row of the station list. Key is null for the All row.
        /// </summary>
        private sealed class TagRow
        {
            public RectTransform Root;
            public TextMeshProUGUI Text;
            public TextMeshProUGUI Count;
            public Image Icon;
            public Image Band;
            public Image Frame;
            public RectTransform Bar;
            public string Key;
            public bool Hover;
            public bool On;

            /// <summary>
            /// Rows start near, so nothing draws dimmed before the first range check.
            /// </summary>
            public bool Near = true;
        }

        // One chip of the category strip.
        private sealed class TagChip
        {
            public RectTransform Root;
            public RectTransform Under;
            public TextMeshProUGUI Text;
            public TextMeshProUGUI Count;
            /// <summary>
            /// -1 for All, -10 for the add-category chip, otherwise the game's tag id.
            /// </summary>
            public int TagId;
            public bool Hover;
            public bool On;
            public bool Custom;
            /// <summary>
            /// The chip's x and width inside the strip content, used to scroll it into view.
            /// </summary>
            public float X, W;
            /// <summary>
            /// Last count shown; -1 matches the no-count state.
            /// </summary>
            public int Last = -1;
        }

        // One crafting station in the station list.
        private sealed class Station
        {
            /// <summary>
            /// The station's m_name, or "-" for pieces without a station.
            /// </summary>
            public string Key;
            public Sprite Icon;
            public string Name;
            public int Count;
            public bool Near = true;
        }

        /// <summary>
        /// One sub-category: its key from SubKey, display name, piece count and sort order.
        /// </summary>
        private sealed class Sub
        {
            public string Key;
            public string Name;
            public int Count;
            public int Order;
        }

        /// <summary>
        /// One pooled chip of the sub-category band; a null Key is the All chip.
        /// </summary>
        private sealed class SubChip
        {
            public RectTransform Root;
            public Image Bg;
            public TextMeshProUGUI Text;
            public TextMeshProUGUI Count;
            public string Key;
            public bool On;
            public bool Hover;
        }

        /// <summary>
        /// One pooled grid cell. Piece is null while the cell is unused. State is -1 when unknown,
        /// 0 or 1 for buildable (the mark mode), and 2 or 3 for missing materials without or with a
        /// grey icon.
        /// </summary>
        private sealed class PieceCell
        {
            public Slot Slot;
            public RectTransform Star;
            public RectTransform Up;
            public Piece Piece;
            public bool Hover;
            public Image Mark;
            public int State = -1;
        }

        /// <summary>
        /// A navigation candidate: its kind, the member it refers to, and its world-space centre,
        /// used for scoring.
        /// </summary>
        private struct PadTarget
        {
            public PadKind Kind;
            public Piece Piece;
            public TagRow Tag;
            public SubChip Sub;
            public Vector2 Center;
        }
    }
}
