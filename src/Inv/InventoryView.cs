/*
 * Replaces the game's inventory panel layout with a custom one built under
 * InventoryGui.m_inventoryRoot. The constructor creates the panel, header chips, sort and stack
 * buttons, trash slot and equipment toggle; Apply(true) moves the game's own player grid into it,
 * and Apply(false) restores the recorded layout. Tick runs every frame: it drives the fade and
 * slide, centring and window following, then calls Sync, which packs slot counts and settings into
 * a key and, when it changes, recomputes rows, doll columns and titles and releases the GridSkin
 * so it re-adopts cells. GridSkin asks Place, PlaceAzu, CustomPlace or QuiverPlace where each cell
 * goes, as offsets from BodyTop in the grid host. Geometry lives in static properties that read
 * shared static fields such as _hdy, _labels, _doll, _footRows and the key rooms, so those fields
 * must be set before positions are recomputed and the panel is resized.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Text;
using BepInEx.Bootstrap;
using HarmonyLib;
using TalmeVik.API;
using LanlaNia.Components;
using LanlaNia.Core;
using LanlaNia.Hud;
using LanlaNia.Mods;
using LanlaNia.Patches;
using LanlaNia.Theme;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace LanlaNia.Inv
{
    /// <summary>
    /// Geometry is kept in static fields and properties while the instance fields hold the UI
    /// objects, so the static layout reflects whichever instance last wrote it.
    /// </summary>
    public sealed class InventoryView
    {
        /// <summary>
        /// Panel offset from the root's top-left, in unscaled units. Apply and SyncSize multiply
        /// both values by Scale to position the game's m_player rect, and WidthFit and MaxDollCols
        /// reserve Left on each side of the panel.
        /// </summary>
        public const float Left = 32f;
        public const float Top = 32f;
        public const float BaseW = 820f;
        /// <summary>
        /// Header padding: PadX is the left and right inset used by every row, PadTop is the inset
        /// above the header, and HeaderH is the height the title is centred in.
        /// </summary>
        private const float PadX = 22f;
        private const float PadTop = 18f;
        private const float HeaderH = 32f;
        /// <summary>
        /// Extra height the header gains when the sort segment wraps under the title. _hdy animates
        /// between 0 and this value and pushes BodyTop, and every row below it, down by the same
        /// amount.
        /// </summary>
        private const float HeaderWrap = 40f;
        /// <summary>
        /// Gap from BodyTop to the first backpack row; it leaves room for the stats line, which is
        /// drawn at StatsTop and so at BodyTop.
        /// </summary>
        private const float GridOff = 22f;
        private const float SectionGap = 14f;
        private const float TitleH = 22f;
        /// <summary>
        /// Also the base of BodyTop: with no header drop, the body starts 64 units below the panel
        /// top. A footer row reserves this height for its cells.
        /// </summary>
        private const float FooterH = 64f;
        /// <summary>
        /// Cell is the drawn slot size and Space is the pitch between slot origins, leaving a
        /// 6-unit gutter. This is why widths such as 8 * 70 - 6 = 554 and 4 * 70 - 6 = 274 appear
        /// in the layout.
        /// </summary>
        private const int Cell = 64;
        private const int Space = 70;
        private const float GridR = 576f;
        /// <summary>
        /// DollPitch is the vertical step between doll rows and between stacked foot slots. It
        /// equals Space, and RowStep and QuiverStep start from it.
        /// </summary>
        private const float DollGap = 18f;
        private const float DollPitch = 70f;
        /// <summary>
        /// Children of the game's m_player whose names start with this prefix, followed by up to
        /// four digits, are mirrored as header chips; the digits become the rank that orders them.
        /// </summary>
        private const string PlatePrefix = "PlateColumn_plate_";
        /// <summary>
        /// A child with exactly this name is mirrored too. Its fixed rank falls in the 300-and-up
        /// band, which is placed right of the weight chip.
        /// </summary>
        private const string SynergyPlate = "Jewelcrafting Synergy";
        private const int SynergyRank = 450;
        /// <summary>
        /// Seconds for the equipment column to slide fully open or shut; Sync advances _dollT by
        /// frame time divided by this value.
        /// </summary>
        private const float DollAnim = 0.32f;
        private const float RightGap = 32f;
        /// <summary>
        /// Size of the square equipment-toggle and looks buttons in the header.
        /// </summary>
        private const int DollBtn = 20;
        // Group ids for RightAdd: tabs, crafting and the container.
        public const int GroupTabs = 0;
        public const int GroupCraft = 1;
        public const int GroupChest = 2;
        /// <summary>
        /// Size of the game's m_inventoryRoot rect in canvas units, refreshed by SyncSize at the
        /// start of every Tick. All screen-fit maths divides it by the effective scale.
        /// </summary>
        public static Vector2 ParentSize;
        /// <summary>
        /// Per-group offset in panel units that Follow produces from the group's user placement;
        /// RightAt adds it to the computed right-edge position.
        /// </summary>
        public static readonly Vector2[] RightOffs = new Vector2[3];
        /// <summary>
        /// Screen-pixel rect covering a group's registered elements, or the ghost rect for the
        /// container group; RightShown reads its width.
        /// </summary>
        public static readonly Rect[] RightUnions = new Rect[3];
        /// <summary>
        /// Unscaled size of the placeholder rect that TickWindows builds for the container group
        /// when GhostWanted is set and no container element registered this frame.
        /// </summary>
        public static Vector2 GhostSize = new Vector2(420f, 360f);
        /// <summary>
        /// Rects registered through RightAdd since the last TickWindows. Each pass copies them into
        /// RightNow and clears the list, so callers must register every frame to stay tracked.
        /// </summary>
        private static readonly List<RectTransform>[] RightAdding = new[] {
            new List<RectTransform>(2), new List<RectTransform>(2), new List<RectTransform>(2) };
        private static readonly List<RectTransform> RightNow = new List<RectTransform>(4);
        /// <summary>
        /// Frame number of each group's last union. Starting at -10 keeps RightShown false until
        /// the first registration, because it only accepts unions seen within three frames.
        /// </summary>
        private static readonly int[] RightSeen = { -10, -10, -10 };
        private static readonly bool[] RightGhost = new bool[3];
        /// <summary>
        /// SlideY captured when a group last registered, so Follow can compensate for the open
        /// animation's slide as that group saw it.
        /// </summary>
        private static readonly float[] RightSlide = new float[3];
        /// <summary>
        /// Current header drop, moved toward _hdyGoal by TickHeader; BodyTop adds it, so every body
        /// position follows the animation.
        /// </summary>
        private static float _hdy;
        private static float _hdyGoal;
        /// <summary>
        /// Set after the first LayoutHeader, so later goal changes animate instead of snapping,
        /// except while the panel is hidden.
        /// </summary>
        private static bool _hdrInit;
        /// <summary>
        /// Backpack rows beyond the first four and the height they add (rows * Space). Relayout
        /// keeps the two in step, and GridBottom adds _bodyExtra.
        /// </summary>
        private static int _extraRows;
        private static float _bodyExtra;
        public static bool Fading;
        /// <summary>
        /// Downward offset from the open and close animation: 12 units when hidden, easing to 0
        /// when open. The panel and the right-hand groups subtract it from their y.
        /// </summary>
        public static float SlideY;
        /// <summary>
        /// 18 units are reserved when key names are drawn below cells. _keyRoom covers the last
        /// footer row, _keyRoomQ the quick row when an action row follows, and _qKeyRoom the quiver
        /// row. Each adds to a row step or band end so the labels do not overlap the next row.
        /// </summary>
        private static float _keyRoom;
        private static float _keyRoomQ;
        private static float _qKeyRoom;
        /// <summary>
        /// Last panel height applied by TickQuiverKeys or LayoutCustom, so they resize the panel
        /// only when PanelH changes.
        /// </summary>
        private static float _panelH;
        private static bool _actionRow;
        /// <summary>
        /// Compact mode puts the quick slots on the last backpack row under the doll instead of in
        /// their own footer row. Sync enables it only with the doll shown, five or more backpack
        /// rows, at most three quick slots and no quiver row.
        /// </summary>
        private static bool _compact;
        /// <summary>
        /// Number of cells in the custom row: stored mod cells placed in the row, linked mod cells
        /// and extra slots not placed on the doll. CustomRow is true while it is above zero.
        /// </summary>
        private static int _cCount;
        /// <summary>
        /// Extra height added to PanelH in every case; while it is positive, Refit leaves Fit
        /// unchanged.
        /// </summary>
        public static float DockExtra;
        /// <summary>
        /// Width already reserved on the right. When positive, WidthFit and MaxDollCols subtract it
        /// from the screen width and stop reserving RightPanelW.
        /// </summary>
        public static float RightFixed;
        public static float ChestSide;
        public static float CraftSide;
        /// <summary>
        /// Horizontal shift applied to the container ghost when the container shares the crafting
        /// tab and has no placement of its own.
        /// </summary>
        public static float ChestShift {
            get { return Plugin.ChestWithTab.Value && !Prefs.Container.Placed ? CraftSide : 0f; }
        }
        /// <summary>
        /// Extra left offset that centres the panel, the gap and the right panel as one block;
        /// TickShift recomputes it.
        /// </summary>
        public static float Shift;
        /// <summary>
        /// User-placement offset of this panel in panel units, accumulated by Follow; x adds to the
        /// left edge and y to the top.
        /// </summary>
        public static Vector2 WinOff;
        /// <summary>
        /// When set, TickWindows builds a container rect beside the panel, so the container group
        /// can be placed before any container element exists.
        /// </summary>
        public static bool GhostWanted;
        /// <summary>
        /// Filled by PlanMods: the number of stored and linked mod cells that take row positions.
        /// Extra slots in the custom row are placed after both.
        /// </summary>
        private static int _rowStored;
        private static int _rowLinked;
        /// <summary>
        /// Count of items currently held in linked mod slots, written into LinkedItems by
        /// TickLinked and read by InLinked.
        /// </summary>
        private static int _linkedN;
        /// <summary>
        /// Counts of extra slots, rings and mod slots that the last Alloc run placed on the doll.
        /// </summary>
        private static int _placedA;
        private static int _placedR;
        private static int _placedM;
        /// <summary>
        /// Shrink factor from Refit, at most 1 and floored to thousandths. It is multiplied into
        /// Scale so the panel fits both screen height and width.
        /// </summary>
        public static float Fit = 1f;
        /// <summary>
        /// Current unscaled panel width. AnimateDoll interpolates it between the closed 598 and the
        /// open _eqX + _dollW + PadX.
        /// </summary>
        public static float W { get; private set; } = 820f;
        /// <summary>
        /// Effective scale of the whole view: the inventory preference resolved against the HUD
        /// scale, times Fit.
        /// </summary>
        public static float Scale {
            get { return Prefs.Inventory.Eff(HudRoot.Scale) * Fit; }
        }
        /// <summary>
        /// Height available before Fit is applied. Refit divides this by the needed height to get
        /// Fit, so Fit is not included here.
        /// </summary>
        public static float AvailH { get { return ParentSize.y / Prefs.Inventory.Eff(HudRoot.Scale); } }
        /// <summary>
        /// Screen size in panel units at the current Scale, Fit included.
        /// </summary>
        public static float ScreenH { get { return ParentSize.y / Scale; } }
        public static float ScreenWNow { get { return ParentSize.x / Scale; } }
        /// <summary>
        /// Width shrink factor, which is 1 when either the inventory or the crafting window is
        /// user-placed. Otherwise it compares the available width, less RightFixed, with the width
        /// the panel needs: margin, W, 8, margin, plus the right panel unless RightFixed already
        /// reserves it. With both scales at 1, a 1280-wide parent and W 820 need 32 + 820 + 8 + 32
        /// + 700 = 1592, giving about 0.804.
        /// </summary>
        public static float WidthFit {
            get {
                if (Prefs.Inventory.Placed || Prefs.Craft.Placed) {
                    return 1f;
                }

                float s = Prefs.Inventory.Scale;
                float fitW = ParentSize.x / Prefs.Inventory.Eff(HudRoot.Scale) * s - RightFixed;
                return Mathf.Min(1f, fitW / (s * (Left + W + 8f + Left + (RightFixed > 0f ? 0f : RightPanelW))));
            }
        }
        /// <summary>
        /// Width reserved for the content to the right of the panel in the fit, gap and centring
        /// maths.
        /// </summary>
        public static float RightPanelW = 700f;
        /// <summary>
        /// Largest gap that still fits the panel, right panel and margins on screen, floored to
        /// whole units and never negative. GapNow caps the configured gap with it.
        /// </summary>
        public static float MaxGap { get { return Mathf.Max(0f, Mathf.Floor(ScreenWNow - W - RightPanelW - Left - RightGap)); } }
        public static float GapNow { get { return Mathf.Min(Plugin.WindowGap.Value, MaxGap); } }
        /// <summary>
        /// Right-edge x of the right-hand column, measured from the screen's right and so negative.
        /// When centred, it sits at the end of the block Left + Shift + W + gap + RightPanelW;
        /// otherwise it mirrors the left margin at -Left.
        /// </summary>
        public static float RightEdgeX {
            get {
                return Shift > 0f ? -(ScreenWNow - (Left + Shift + W + GapNow + RightPanelW)) : -Left;
            }
        }
        /// <summary>
        /// Panel left and top including centring and user placement; WinOff.y is subtracted because
        /// anchored y points up.
        /// </summary>
        public static float LeftNow { get { return Left + Shift + WinOff.x; } }
        public static float TopNow { get { return Top - WinOff.y; } }
        /// <summary>
        /// Centring applies only when more than 72 units would be left over. With ScreenWNow 2560,
        /// W 820, gap 40 and right panel 700, room is 1000 and Shift becomes 500 - 32 = 468, so the
        /// block's left edge lands at 500.
        /// </summary>
        private static void TickShift() {
            float want = 0f;
            if (Plugin.CenterWindows.Value) {
                float used = W + GapNow + RightPanelW;
                float room = ScreenWNow - used;
                if (room > 72f) {
                    want = room * 0.5f - Left;
                }
            }

            if (want != Shift) { Shift = want; }
        }
        /// <summary>
        /// Registers a rect for this frame's group union and records the current slide, which
        /// Follow uses to cancel the open animation's offset.
        /// </summary>
        public static void RightAdd(int group, RectTransform rt) {
            RightAdding[group].Add(rt);
            RightSlide[group] = SlideY;
        }
        /// <summary>
        /// Anchored position for a group element whose top is top units below the panel top. It
        /// combines the right edge, the slide and the group's placement offset.
        /// </summary>
        public static Vector2 RightAt(int group, float top) {
            return new Vector2(RightEdgeX + RightOffs[group].x, -top - SlideY + RightOffs[group].y);
        }
        /// <summary>
        /// Reused buffer for GetWorldCorners, so no array is allocated each frame.
        /// </summary>
        private static readonly Vector3[] Corners = new Vector3[4];
        /// <summary>
        /// A quiver row is drawn when either quiver source reports gear equipped.
        /// </summary>
        public static bool QuiverRow { get { return Quiver.Equipped() || Bbh.Equipped(); } }
        /// <summary>
        /// _qCount is the quiver cell count, 3 until TickQuiver reads a real inventory; _qLayout
        /// caches the last quiver layout key.
        /// </summary>
        private static int _qCount = 3;
        private static int _qLayout = -1;
        public static bool CustomRow { get { return _cCount > 0; } }
        /// <summary>
        /// Bottom of the last band above the custom row: the quiver row's end when it is shown,
        /// otherwise the footer end plus any key room.
        /// </summary>
        private static float BandEnd { get { return QuiverRow ? QuiverLast + FooterH + _qKeyRoom : FootEnd + FootKeys; } }
        private static float CustomTop { get { return BandEnd + TitleGap; } }
        private static int CustomCols { get { return QuiverCols; } }
        /// <summary>
        /// Ceiling division with at least one row: 9 cells in 7 columns give (9 + 6) / 7 = 2 rows.
        /// </summary>
        private static int CustomRowsN { get { return Mathf.Max(1, (_cCount + CustomCols - 1) / CustomCols); } }
        private static float CustomLast { get { return CustomTop + (CustomRowsN - 1) * Space; } }
        /// <summary>
        /// Children of m_player that Apply(true) hid and Apply(false) shows again; only children
        /// that were active are recorded.
        /// </summary>
        private readonly List<GameObject> _hidden = new List<GameObject>(8);
        /// <summary>
        /// Header endpoints: _segA and _rsA are the single-line positions of the sort and stack
        /// segments, _segB and _rsB the wrapped ones. PlaceHeaderMovers blends between them.
        /// </summary>
        private Vector2 _segA, _segB, _rsA, _rsB;
        /// <summary>
        /// Top of the area below the panel's content, chosen by which trailing band comes last: the
        /// custom row, the quiver row or the main footer.
        /// </summary>
        public static float DockTop {
            get {
                return CustomRow ? CustomLast + FooterH + 10f
                    : QuiverRow ? QuiverLast + FooterH + 10f + _qKeyRoom : H - 12f;
            }
        }
        /// <summary>
        /// Total panel height: the custom row's end when present, H plus the quiver band when a
        /// quiver row shows, otherwise H. DockExtra is added in every case.
        /// </summary>
        public static float PanelH { get { return (CustomRow ? CustomLast + FooterH + 22f : QuiverRow ? H + QuiverExtra + _qKeyRoom : H) + DockExtra; } }
        /// <summary>
        /// Null unless the quiver grid is currently shown.
        /// </summary>
        public InventoryGrid QuiverGrid { get { return _bbhShown ? _qGrid : null; } }
        public InventoryGrid CustomGrid { get { return _cGrid; } }
        public GridSkin QuiverSkin { get { return _qSkin; } }
        /// <summary>
        /// True only once the view is closed and the fade has fully finished.
        /// </summary>
        public bool Closed { get { return !_lastOpen && _anim <= 0f; } }
        public RectTransform Panel { get { return _panel; } }
        public GridSkin CellSkin { get { return _skin; } }
        public RectTransform TrashRt { get { return _trash.Root; } }

        // Body geometry.
        private static float BodyTop { get { return FooterH + _hdy; } }
        private static float BodyExtra(int extra) { return extra * Space; }
        /// <summary>
        /// Bottom of four backpack rows (4 * 70 - 6 = 274) plus any extra rows. With no header drop
        /// and four rows this is 64 + 22 + 274 = 360.
        /// </summary>
        private static float GridBottom { get { return BodyTop + GridOff + 280f - 6f + _bodyExtra; } }
        /// <summary>
        /// Gap above a footer row: 36 when titles are drawn over rows, otherwise the plain section
        /// gap.
        /// </summary>
        private static float TitleGap { get { return _labels ? 36f : SectionGap; } }
        /// <summary>
        /// Step between footer rows: a taller pitch when titles show, plus room for quick-slot
        /// keys.
        /// </summary>
        private static float RowStep { get { return (_labels ? 100f : DollPitch) + _keyRoomQ; } }
        private static float FooterTop { get { return GridBottom + TitleGap; } }
        /// <summary>
        /// Counts the shown foot slots 9-12. DollColsFor uses it to start with four doll columns
        /// when any of them is shown.
        /// </summary>
        private static int FootCount {
            get {
                int n = 0;
                for (int i = 0; i < FootSlots.Length; i++) {
                    if (Slots.Shown(FootSlots[i])) { n++; }
                }
                return n;
            }
        }
        /// <summary>
        /// X of the fourth doll column, where the foot slots stack (3 * 70 = 210).
        /// </summary>
        private static float JewX { get { return _eqX + 210f; } }
        /// <summary>
        /// Stacks only the shown foot slots, so hidden ones leave no gap: with 9 hidden and 10 and
        /// 11 shown, slot 11 gets DollTop + 70. Returns false, with y at DollTop, for a slot that
        /// is not shown.
        /// </summary>
        private static bool FootPos(int slot, out float y) {
            y = DollTop;
            int n = 0;
            for (int i = 0; i < FootSlots.Length; i++) {
                int s = FootSlots[i];
                if (!Slots.Shown(s)) { continue; }
                if (s == slot) {
                    y = DollTop + n * DollPitch;
                    return true;
                }
                n++;
            }
            return false;
        }
        private static float StatsTop { get { return BodyTop; } }
        /// <summary>
        /// End of the footer: the grid bottom when there are no footer rows, the last pov row's end
        /// when pov rows exist, otherwise the end of the last of _footRows rows.
        /// </summary>
        private static float FootEnd {
            get {
                if (_footRows == 0) { return GridBottom; }
                if (_povRows > 0) { return PovRowTop(_povRows - 1) + FooterH; }
                return FooterTop + (_footRows - 1) * RowStep + FooterH;
            }
        }
        /// <summary>
        /// The action row follows the food (quick) row when there is one; otherwise it takes that
        /// row's place.
        /// </summary>
        private static float ActionTop { get { return _foodRow ? FooterTop + RowStep : FooterTop; } }
        private static float LastRowTop { get { return _actionRow ? ActionTop : FooterTop; } }
        /// <summary>
        /// Main panel height without quiver or custom bands: footer end, a 22-unit bottom pad and
        /// any key room.
        /// </summary>
        public static float H { get { return FootEnd + 22f + FootKeys; } }
        public static bool Compact { get { return _compact; } }
        /// <summary>
        /// Compact mode aligns the quick slots with the last backpack row; otherwise they start the
        /// footer.
        /// </summary>
        private static float QuickTop {
            get { return _compact ? BodyTop + GridOff + (_mainRows - 1) * Space : FooterTop; }
        }
        private static float DollTop { get { return BodyTop + GridOff; } }
        public static bool Labels { get { return _labels; } }
        public static bool Doll { get { return _doll; } }
        public static bool HeaderWrapped { get { return _hdyGoal > 0f; } }
        /// <summary>
        /// Top of the quiver band, below the footer and its key room.
        /// </summary>
        private static float QuiverTop { get { return FootEnd + FootKeys + TitleGap; } }
        /// <summary>
        /// Height the quiver band adds to H: its gap, one row of cells and any further wrapped
        /// rows.
        /// </summary>
        private static float QuiverExtra { get { return TitleGap + FooterH + (QuiverRows - 1) * QuiverStep; } }
        private static float QuiverStep { get { return DollPitch + _qKeyRoom; } }
        /// <summary>
        /// Quiver columns that fit across the panel. It leaves the side padding, plus the trash
        /// slot's pitch when the trash is shown, and clamps to 1-16. With W 820 and trash on, (820
        /// - 44 - 70 + 6) / 70 floors to 10.
        /// </summary>
        private static int QuiverCols {
            get {
                return Mathf.Clamp(Mathf.FloorToInt((W - 44f - (Plugin.Trash.Value ? DollPitch : 0f) + 6f) / DollPitch), 1, 16);
            }
        }
        private static int QuiverRows { get { return Mathf.Max(1, (_qCount + QuiverCols - 1) / QuiverCols); } }
        private static float QuiverLast { get { return QuiverTop + (QuiverRows - 1) * QuiverStep; } }
        /// <summary>
        /// The toggle buttons sit 2 units above the body top, on the stats line.
        /// </summary>
        private static float DollBtnTop { get { return BodyTop - 2f; } }

        // Elements.
        private readonly InventoryGui _gui;
        /// <summary>
        /// Full-size node under m_inventoryRoot, centred and scaled by Scale; the panel and
        /// everything else hang from it.
        /// </summary>
        public readonly RectTransform Root;
        private readonly RectTransform _panel;
        private readonly TextMeshProUGUI _title;
        private readonly Seg _seg;
        private readonly TextMeshProUGUI _eqTitle;
        /// <summary>
        /// Sort segment widths with labels and icon-only. Relocalize measures them, and
        /// LayoutHeader uses them to choose wrapping and icon mode.
        /// </summary>
        private float _segFullW, _segIconW;
        private readonly RectTransform _dollBtn;
        private readonly Image _dollBg;
        private readonly Image _dollIcon;
        /// <summary>
        /// Normal and hover sprites, shared by the doll toggle and the looks button.
        /// </summary>
        private readonly Sprite _dollN;
        private readonly Sprite _dollH;
        private bool _dollOver;
        private readonly TextMeshProUGUI _quickTitle;
        private readonly TextMeshProUGUI _quiverTitle;
        /// <summary>
        /// Quiver grid state: a cloned game grid, its skin and the inventory it last adopted.
        /// Setting _qInv to null forces re-adoption.
        /// </summary>
        private InventoryGrid _qGrid;
        private GridSkin _qSkin;
        private Inventory _qInv;
        private bool _bbhShown;
        private float _dockExtra;
        private bool _quiverShown;
        /// <summary>
        /// Custom grid state, mirroring the quiver fields: cloned grid, skin, adopted inventory and
        /// whether it is shown.
        /// </summary>
        private InventoryGrid _cGrid;
        private GridSkin _cSkin;
        private Inventory _cInv;
        private bool _cShown;
        private readonly TextMeshProUGUI _customTitle;
        private readonly TextMeshProUGUI _actTitle;
        /// <summary>
        /// Action or pov tool cell count. _keyN, _keysOn and _walletOn mirror Slots for the key and
        /// wallet cells under the doll.
        /// </summary>
        private int _actionN;
        private bool _keysOn;
        private bool _walletOn;
        private int _keyN;
        private readonly Seg _rsSeg;
        private readonly Seg _vesSeg;
        private bool _vesOn;
        private readonly TextMeshProUGUI _footStats;
        /// <summary>
        /// Trash slot at the right end of a footer row, placed by PlaceTrash.
        /// </summary>
        private readonly Slot _trash;
        private readonly TextMeshProUGUI _rsCaption;
        private readonly Tip _vesTip = new Tip();
        private bool _trashOn = true;
        /// <summary>
        /// Last Slots.Cap seen; a change refits the main skin.
        /// </summary>
        private int _cap = -1;
        private readonly Tip _trashTip = new Tip();
        /// <summary>
        /// Change keys: _footKey for the stats text, _qEq and _qKeys for quiver re-adoption and key
        /// labels.
        /// </summary>
        private int _footKey = -1;
        private int _qEq = -1;
        private int _qKeys = -1;
        private readonly Tip _quickStackTip = new Tip();
        private readonly Tip _restockTip = new Tip();
        private readonly Tip _consolidateTip = new Tip();
        /// <summary>
        /// Standalone slots for linked mod slots, created on demand and reused by index.
        /// </summary>
        private readonly List<LinkCell> _links = new List<LinkCell>(4);
        /// <summary>
        /// _cLayout and _cVersion trigger a custom-row relayout; _cPlan tracks the doll/row split
        /// from PlanMods.
        /// </summary>
        private int _cLayout = -1;
        private int _cVersion = -1;
        private static int _cPlan = int.MinValue;
        /// <summary>
        /// Cache from plugin id to display name for source labels.
        /// </summary>
        private static readonly Dictionary<string, string> ModNames = new Dictionary<string, string>(8);

        /// <summary>
        /// One displayed linked mod slot: its definition, widget, last shown item and a stamp of
        /// that item's stack and quality.
        /// </summary>
        private sealed class LinkCell
        {
            public SlotDef Def;
            public Slot Slot;
            public ItemDrop.ItemData Item;
            public int Stamp = -1;
        }
        /// <summary>
        /// Icons for the pov tool cells, indexed by tool number; PlacePov reads ToolIcons[tool]
        /// only for tools below _actionN.
        /// </summary>
        private static readonly string[] ToolIcons =
            { "axe", "mountains", "knife", "plant", "shovel", "hammer", "fish-simple", "grains" };
        // Chips.
        private sealed class Chip
        {
            public RectTransform Root;
            public Image Bg;
            public TextMeshProUGUI Label;
            public TextMeshProUGUI Value;
            public TextMeshProUGUI Max;
            public RectTransform Track;
            public RectTransform Fill;
            public float Width;
        }
        private readonly Chip _armor;
        /// <summary>
        /// Last raw armor tooltip text, so the tip is rebuilt only when that text changes.
        /// </summary>
        private string _armorText;
        private readonly Tip _armorTip = new Tip();
        private readonly Chip _weight;
        /// <summary>
        /// Last shown armor and weight values; -1 forces the first update.
        /// </summary>
        private int _lastArmor = -1;
        private int _lastW = -1, _lastMaxW = -1;
        private bool _lastShowMax = true;
        /// <summary>
        /// Last Plugin.KeyVersion applied to cell key labels; -1 forces a refresh after a layout
        /// change.
        /// </summary>
        private int _keyVersion = -1;
        /// <summary>
        /// Tips for the three sort buttons, reused by SortTipOf.
        /// </summary>
        private readonly Tip[] _sortTips = { new Tip(), new Tip(), new Tip() };
        /// <summary>
        /// Mirror of a plate under m_player: the source transform, its icon, text and tip
        /// component, the scale saved before hiding it, and the chip drawn in its place.
        /// </summary>
        private sealed class PlateChip
        {
            public Transform Src;
            public Image SrcIcon;
            public TMP_Text SrcText;
            public MonoBehaviour TipComp;
            public GameObject Hover;
            public Chip Chip;
            public Image Icon;
            public Vector3 Scale;
            public int Rank;
            public string Shown;
            public string Source;
            public readonly Tip Tip = new Tip();
        }
        private readonly List<PlateChip> _plates = new List<PlateChip>(2);
        /// <summary>
        /// Child count of m_player at the last scan; a different count triggers ScanPlates.
        /// </summary>
        private int _plateKids = -1;
        /// <summary>
        /// Last network policy stamp seen, used to refresh the stack buttons' enabled state.
        /// </summary>
        private int _rsStamp = -1;
        private bool _sortOn = true;
        // Cells and the grid, the skin redresses the game's own grid.
        private readonly GridSkin _skin;
        /// <summary>
        /// Body container inside the panel that holds the game's grid, the cloned grids and the
        /// linked slots.
        /// </summary>
        private readonly RectTransform _gridHost;
        private readonly RectTransform _grid;
        /// <summary>
        /// Original parent, sibling index, anchors and offsets of the game's grid, restored by
        /// Apply(false).
        /// </summary>
        private readonly Transform _gridParent;
        private readonly int _gridIndex;
        private readonly Vector2 _gridMin, _gridMax, _gridPivot, _gridOffMin, _gridOffMax;
        /// <summary>
        /// Original position and size of m_player, also restored by Apply(false).
        /// </summary>
        private readonly Vector2 _playerPos, _playerSize;
        private readonly CanvasGroup _group;
        private Vector2 _lastSize;
        private float _lastScale;
        /// <summary>
        /// Inventory height in rows, read in Sync. Place derives the equipment, quick, action and
        /// extra rows from it.
        /// </summary>
        private int _h;
        /// <summary>
        /// Backpack row count; the lock callback checks Slots.Locked only inside these rows.
        /// </summary>
        private int _rows;
        /// <summary>
        /// Lock test handed to the skin on each tick.
        /// </summary>
        private readonly Func<int, int, bool> _lockFn;
        /// <summary>
        /// Whether the weight value currently shows in the warning colour.
        /// </summary>
        private bool _flashRed;
        /// <summary>
        /// Localization stamp last applied; a change calls Relocalize.
        /// </summary>
        private string _lang;
        /// <summary>
        /// True while the game grid is adopted into the panel.
        /// </summary>
        private bool _applied;
        /// <summary>
        /// Set at the end of the constructor; Apply does nothing before then.
        /// </summary>
        private readonly bool _built;
        /// <summary>
        /// Open and close fade, from 0 to 1.
        /// </summary>
        private float _anim;
        private bool _lastOpen;
        private bool _segIcons;
        private bool _rsCan;
        /// <summary>
        /// Set once Warm has pre-filled the grid.
        /// </summary>
        private bool _warmed;
        /// <summary>
        /// Localized equipment names, indexed by slots 0-12.
        /// </summary>
        private readonly string[] _eqNames = new string[13];
        // Equipment column & toggle.
        private readonly Tip _dollTip = new Tip();
        private float _dollT = -1f;     // -1 = snap on open, then animate
        /// <summary>
        /// _dollT value last rendered; -2 forces AnimateDoll to run once after a layout change.
        /// </summary>
        private float _dollShown = -2f;
        /// <summary>
        /// Target width while the doll animates, so the header lays out for the end state; MaxValue
        /// until the first animation.
        /// </summary>
        private float _wGoal = float.MaxValue;
        /// <summary>
        /// Layout key the fade list was built for.
        /// </summary>
        private int _fadeKey = -1;
        /// <summary>
        /// Canvas groups of cells right of the doll edge, faded together with the equipment title
        /// while the doll animates.
        /// </summary>
        private readonly List<CanvasGroup> _dollFade = new List<CanvasGroup>(16);
        /// <summary>
        /// Packed layout key from Sync; any change rebuilds the footer and doll layout.
        /// </summary>
        private int _eqCount = -1;
        private static int _footRows = 1;       // footer content rows to reserve room for
        /// <summary>
        /// Frame of the last footer stats refresh.
        /// </summary>
        private int _footAt = -100;
        /// <summary>
        /// Whether the quick (food) row is reserved. It is also true without actions when the trash
        /// needs a row.
        /// </summary>
        private static bool _foodRow = true;
        private int _quickN = 3;
        /// <summary>
        /// Coins shown in the purse chip; -1 forces a refresh after emptying.
        /// </summary>
        private int _purseN = -1;
        private static int _mainRows = 4;       // backpack rows
        /// <summary>
        /// Doll width and left x; _dollW is _dollCols * 70 - 6.
        /// </summary>
        private static float _dollW = 204f;
        private static float _eqX = 594f;
        private static bool _labels = true;
        private static bool _doll = true;
        /// <summary>
        /// Number of pov rows (arrows, keys, rings) below the action row.
        /// </summary>
        private static int _povRows;
        /// <summary>
        /// Rings placed on the doll in pov mode; PlanMods starts mod slots after them.
        /// </summary>
        private static int _ringDoll;
        private Chip _purse;
        private bool _purseOn;
        private bool _purseOver;
        private readonly Tip _purseTip = new Tip();
        private RectTransform _looksBtn;
        private Image _looksBg;
        private bool _looksOn;
        private bool _looksOver;
        private readonly Tip _looksTip = new Tip();
        /// <summary>
        /// Counts for the pov rows; _ringsN drops to 0 when the rings went to the doll.
        /// </summary>
        private int _arrowN;
        private int _keysN;
        private int _ringsN;
        private int _povAt;
        private TextMeshProUGUI _povT0;
        private TextMeshProUGUI _povT1;
        private TextMeshProUGUI _povT2;
        private static int _dollCols = 3;       // columns the extra cells fit in
        /// <summary>
        /// Slots that stack in the fourth doll column.
        /// </summary>
        private static readonly int[] FootSlots = { 9, 10, 11, 12 };
        /// <summary>
        /// Children of the game's m_player hidden while the panel is applied.
        /// </summary>
        private static readonly string[] Hidden = { "Darken", "selected_frame", "Armor", "Weight", "Bkg", "sunken", "help_Text" };
        /// <summary>
        /// Icon names for the three sort modes, in mode order.
        /// </summary>
        private static readonly string[] SortIcons = { "sortname", "weight", "cat" };
        /// <summary>
        /// Per-plan mapping of mod slot defs to a doll spot index or a row index, filled by
        /// PlanMods.
        /// </summary>
        private static readonly Dictionary<SlotDef, int> ModDoll = new Dictionary<SlotDef, int>(8);
        private static readonly Dictionary<SlotDef, int> ModRow = new Dictionary<SlotDef, int>(8);
        /// <summary>
        /// Candidate spot orders: one for extra slots and one for mod slots.
        /// </summary>
        private static readonly Vector2Int[] SpotA = BuildSpots(true);
        private static readonly Vector2Int[] SpotM = BuildSpots(false);
        /// <summary>
        /// Result of Alloc: spots in placement order, and their keys as column * 8 + row.
        /// </summary>
        private static readonly List<Vector2Int> AllocPos = new List<Vector2Int>(48);
        private static readonly HashSet<int> AllocUsed = new HashSet<int>();
        /// <summary>
        /// Columns 3 and up that extra slots used; mod slots skip them, so each such column holds
        /// one kind.
        /// </summary>
        private static readonly bool[] AColumn = new bool[12];
        /// <summary>
        /// Input key of the last Alloc run.
        /// </summary>
        private static int _allocKey = int.MinValue;
        /// <summary>
        /// Field accessor for the grid's private drag item, used to check what the player is
        /// dragging.
        /// </summary>
        private static readonly AccessTools.FieldRef<InventoryGui, ItemDrop.ItemData> DragRef =
            AccessTools.FieldRefAccess<InventoryGui, ItemDrop.ItemData>("m_dragItem");
        /// <summary>
        /// Items held in linked mod slots this frame, up to 16.
        /// </summary>
        private static readonly ItemDrop.ItemData[] LinkedItems = new ItemDrop.ItemData[16];

        /// <summary>
        /// Builds the whole panel once, hidden: Root starts fully transparent and the panel stays
        /// inactive until Apply(true), after which Tick fades them in. The game grid's original
        /// layout is recorded here so Apply(false) can put it back.
        /// </summary>
        public InventoryView(InventoryGui gui) {
            _gui = gui;
            RectTransform parent = (RectTransform)gui.m_inventoryRoot;
            Root = Ui.Node(parent, "LanlaNia_Inventory");
            Root.anchorMin = Root.anchorMax = Root.pivot = new Vector2(0.5f, 0.5f);
            Root.anchoredPosition = Vector2.zero;
            Root.localScale = new Vector3(Scale, Scale, 1f);
            // Placing Root right after m_player draws it above the game's player panel.
            Root.SetSiblingIndex(gui.m_player.GetSiblingIndex() + 1);
            _group = Root.gameObject.AddComponent<CanvasGroup>();
            _group.alpha = 0f;
            // Sets ParentSize, the scale and the Root size before the children are laid out.
            SyncSize(parent);
            _panel = Ui.TL(Root, "panel", Left, Top, W, H);
            Ui.Panel(_panel, Skin.Sliced(Cell, Styles.Panel, -1), Styles.Panel, false);
            Ui.Img(Ui.Stretch(_panel, "inner", -5f), Skin.Sliced(48, Styles.PanelInner, -1), Color.white).type = Image.Type.Sliced;
            TextStyle heading = TextStyles.Heading;
            // Centres a 1.3 line-height title in the header row, then offsets it to the baseline.
            _title = Ui.Label(_panel, "title", heading, 0f, PadX,
                PadTop + (HeaderH - heading.Size * 1.3f) * 0.5f + heading.Baseline(1.3f), 300f, TextAlignmentOptions.TopLeft);
            _seg = new Seg(_panel, "seg", SortIcons, OnSort, SortTip);
            // Stack buttons, indexed 0-2 for RsClick: quick stack, restock and consolidate.
            _rsSeg = new Seg(_panel, "rsseg", new[] { "chest", "bag", "knot" }, RsClick, RsTipFor);
            _rsSeg.Root.anchorMin = _rsSeg.Root.anchorMax = _rsSeg.Root.pivot = new Vector2(0f, 1f);
            // Empty labels with the icon-only flag.
            _rsSeg.SetLabels(new string[3], true);
            _vesSeg = new Seg(_panel, "vesseg", new[] { "spark" }, i => Ves.Toggle(), i => VesTip());
            _vesSeg.Root.anchorMin = _vesSeg.Root.anchorMax = _vesSeg.Root.pivot = new Vector2(0f, 1f);
            _vesSeg.SetLabels(new string[1], true);
            _vesSeg.Root.gameObject.SetActive(Ves.On);
            TextStyle legend = TextStyles.Legend;
            // Starting position only; PlaceTrash moves it to its row.
            _trash = new Slot(_panel, "trash", W - PadX - Cell, FooterTop, Cell, 40, null, false);
            _trash.SetGhost(Icons.Get("trash"), 26f, Palette.Ash);
            // Transparent hit image, so the whole cell takes pointer events.
            Ui.Img(Ui.Stretch(_trash.Root, "hit", 0f), null, Palette.Clear).raycastTarget = true;
            UIInputHandler trashInput = _trash.Root.gameObject.AddComponent<UIInputHandler>();
            trashInput.m_onPointerEnter = h => {
                _trash.SetHover(true);
                Tooltip.Show(_trash.Root, TrashTip, false);
            };
            trashInput.m_onPointerExit = h => {
                _trash.SetHover(false);
                Tooltip.Exit(_trash.Root);
            };
            // Clicking the trash forwards to TrashDrag.
            trashInput.m_onLeftClick = h => InventoryGuiPatches.TrashDrag();
            _footStats = Ui.Label(_panel, "fstats", legend, 0f, PadX, StatsTop + legend.Baseline(1.3f), 524f, TextAlignmentOptions.TopLeft);
            _footStats.textWrappingMode = TextWrappingModes.NoWrap;
            TextStyle card = TextStyles.CardLabel;
            _rsCaption = Ui.Label(_panel, "rscap", card, 1f, -98f, FooterTop + 6f + card.Baseline(1.3f), 200f, TextAlignmentOptions.TopRight);
            _rsCaption.gameObject.SetActive(false);
            _seg.Root.anchoredPosition = new Vector2(0f, -PadTop);
            _armor = MakeChip("shield", false);
            _armor.Bg.raycastTarget = true;
            Tooltip.Bind(_armor.Root, ArmorTip, null);
            _weight = MakeChip("weight", true);
            // Host sized for eight 70-unit columns; Relayout adds 70 for each extra backpack row.
            _gridHost = Ui.TL(_panel, "grid", PadX, BodyTop, 560f, 372f);
            _grid = (RectTransform)gui.m_playerGrid.transform;
            _gridParent = _grid.parent;
            _gridIndex = _grid.GetSiblingIndex();
            _gridMin = _grid.anchorMin;
            _gridMax = _grid.anchorMax;
            _gridPivot = _grid.pivot;
            _gridOffMin = _grid.offsetMin;
            _gridOffMax = _grid.offsetMax;
            _playerPos = gui.m_player.anchoredPosition;
            _playerSize = gui.m_player.sizeDelta;
            _skin = new GridSkin(Place, TipFor);
            // && binds tighter than ||. A cell is locked when it lies in the backpack rows and
            // Slots reports it locked, or when pov mode marks it closed.
            _lockFn = (x, y) => y < _rows && Slots.Locked(x, y) || PovMode && AzuModel.Closed(x, y);
            _eqTitle = Ui.Label(_panel, "eqt", card, 0f, _eqX, BodyTop + card.Baseline(1.3f), _dollW, TextAlignmentOptions.Top);
            _dollN = Skin.Box(DollBtn, DollBtn, Styles.HudToggle, -1);
            _dollH = Skin.Box(DollBtn, DollBtn, Styles.HudToggleHover, -1);
            // Initial x only; PlaceDoll and AnimateDoll move the button to the right edge.
            _dollBtn = Ui.TL(_panel, "dollbtn", 556f, DollBtnTop, DollBtn, DollBtn);
            _dollBg = Ui.Img(_dollBtn, _dollN, Color.white);
            _dollBg.raycastTarget = true;
            _dollIcon = Ui.Icon(_dollBtn, "i", Icons.Get("chevr"), Palette.Brass, 0.5f, 0.5f, 0f, 0f, 12f);
            _dollIcon.preserveAspect = true;
            _dollIcon.rectTransform.pivot = new Vector2(0.5f, 0.5f);
            UIInputHandler dollInput = _dollBtn.gameObject.AddComponent<UIInputHandler>();
            dollInput.m_onPointerEnter = h => {
                _dollOver = true;
                _dollBg.sprite = _dollH;
                Tooltip.Show(_dollBtn, DollTip, false);
            };
            dollInput.m_onPointerExit = h => {
                _dollOver = false;
                _dollBg.sprite = _dollN;
                Tooltip.Exit(_dollBtn);
            };
            dollInput.m_onLeftClick = h => {
                Tooltip.Exit(_dollBtn);
                // Only flips the setting; Sync moves _dollT toward it, and AnimateDoll does the
                // rest.
                Plugin.Equipment.Value = !Plugin.Equipment.Value;
            };
            _quickTitle = Ui.Label(_panel, "qt", card, 0f, PadX, FooterTop - TitleH + card.Baseline(1.3f), 400f, TextAlignmentOptions.TopLeft);
            _actTitle = Ui.Label(_panel, "at", card, 0f, PadX, ActionTop - TitleH + card.Baseline(1.3f), 400f, TextAlignmentOptions.TopLeft);
            _quiverTitle = Ui.Label(_panel, "qvt", card, 0f, PadX, QuiverTop - TitleH + card.Baseline(1.3f), 400f, TextAlignmentOptions.TopLeft);
            _customTitle = Ui.Label(_panel, "cst", card, 0f, PadX, CustomTop - TitleH + card.Baseline(1.3f), 400f, TextAlignmentOptions.TopLeft);
            _customTitle.gameObject.SetActive(false);
            _actTitle.gameObject.SetActive(false);
            _quiverTitle.gameObject.SetActive(false);
            _panel.gameObject.SetActive(false);
            // Built last because it reuses the toggle sprites.
            BuildPov();
            _built = true;
        }

        /// <summary>
        /// Panel coordinates of the equipment slots on a 3 x 3 doll block, with columns _eqX, +70,
        /// +140 and rows DollTop, +70, +140. Slot 6 is top-left, 0 top-middle and 5 top-right; 1, 2
        /// and 3 fill the middle row; 8, 7 and every other slot (4 included) sit on the bottom row
        /// at left, right and middle. Slots 9-12 go to the fourth column through FootPos.
        /// </summary>
        private static void EqPos(int slot, out float x, out float y) {
            switch (slot) {
                case 0: x = _eqX + DollPitch; y = DollTop; return;
                case 1: x = _eqX; y = DollTop + DollPitch; return;
                case 2: x = _eqX + DollPitch; y = DollTop + DollPitch; return;
                case 3: x = _eqX + 140f; y = DollTop + DollPitch; return;
                case 5: x = _eqX + 140f; y = DollTop; return;
                case 6: x = _eqX; y = DollTop; return;
                case 7: x = _eqX + 140f; y = DollTop + 140f; return;
                case 8: x = _eqX; y = DollTop + 140f; return;
                case 9:
                case 10:
                case 11:
                case 12:
                    FootPos(slot, out y);
                    x = JewX;
                    return;
                default: x = _eqX + DollPitch; y = DollTop + 140f; return;
            }
        }

        /// <summary>
        /// Decides whether a mod slot def goes on the doll. The Row setting, or a linked def the
        /// doll does not accept, sends it to the row. The Doll setting sends every other def to the
        /// doll; otherwise the def's own Place decides, with Auto meaning doll only for linked
        /// defs.
        /// </summary>
        private static bool ToDoll(SlotDef d) {
            Plugin.ModSlotPlace place = Plugin.ModSlotsPlace.Value;
            bool linked = d.Mode == SlotMode.Linked;
            if (place == Plugin.ModSlotPlace.Row || linked && !DollDef(d)) { return false; }
            if (place == Plugin.ModSlotPlace.Doll) { return true; }
            return d.Place == SlotPlace.Doll || d.Place == SlotPlace.Auto && linked;
        }

        /// <summary>
        /// Largest doll column count that still fits. room is the available width less margins and
        /// the right panel; used is the space up to the end of four columns. Each further 70 units
        /// adds a column, clamped to 4-12. With room 1000 and _eqX 594, used is 594 + 274 + 22 =
        /// 890, and (1000 - 890) / 70 floors to 1, giving 5.
        /// </summary>
        private static int MaxDollCols {
            get {
                float s = Prefs.Inventory.Scale;
                float room = (ParentSize.x / Prefs.Inventory.Eff(HudRoot.Scale) * s - RightFixed) / s
                    - Left - 8f - Left - (RightFixed > 0f ? 0f : RightPanelW);
                float used = _eqX + 280f - 6f + PadX;
                return Mathf.Clamp(4 + Mathf.FloorToInt((room - used) / DollPitch), 4, 12);
            }
        }

        /// <summary>
        /// Smallest column count whose allocation places at least want cells. It starts at four
        /// when foot slots occupy the fourth column, otherwise three, and stops at MaxDollCols.
        /// </summary>
        private static int DollColsFor(int want) {
            int cols = FootCount > 0 ? 4 : 3;
            for (int max = MaxDollCols; cols < max; cols++) {
                Alloc(cols);
                if (AllocPos.Count >= want) { break; }
            }
            return cols;
        }

        /// <summary>
        /// Splits mod slot defs between doll and row. Doll indices start after the extras and rings
        /// already on the doll and stop at the allocation's capacity, with linked defs taking doll
        /// spots before stored ones. Row indices go to stored defs first, then to linked defs after
        /// them. The counts are kept for PlaceAzu, which puts extra slots after both.
        /// </summary>
        private void PlanMods() {
            ModDoll.Clear();
            ModRow.Clear();
            int limit = DollExtras;
            int next = AzuOnDoll + _ringDoll;
            int stored = 0;
            int linked = 0;
            List<SlotDef> shown = CustomStore.Shown;
            List<SlotDef> linkedShown = CustomStore.LinkedShown;
            for (int i = 0; i < linkedShown.Count; i++) {
                if (next < limit && ToDoll(linkedShown[i])) {
                    ModDoll[linkedShown[i]] = next++;
                }
            }
            for (int i = 0; i < shown.Count; i++) {
                if (next < limit && ToDoll(shown[i])) {
                    ModDoll[shown[i]] = next++;
                } else {
                    ModRow[shown[i]] = stored++;
                }
            }
            for (int i = 0; i < linkedShown.Count; i++) {
                if (!ModDoll.ContainsKey(linkedShown[i])) {
                    ModRow[linkedShown[i]] = stored + linked++;
                }
            }
            _rowStored = stored;
            _rowLinked = linked;
        }

        /// <summary>
        /// Linear scan of this frame's linked items.
        /// </summary>
        public static bool InLinked(ItemDrop.ItemData item) {
            for (int i = 0; i < _linkedN; i++) {
                if (LinkedItems[i] == item) { return true; }
            }
            return false;
        }

        /// <summary>
        /// Defs from other owners always qualify; defs owned by that literal plugin id qualify only
        /// when AzuLayout marks them as equipment.
        /// </summary>
        private static bool DollDef(SlotDef def) {
            return def.Owner != "Azumatt.AzuExtendedPlayerInventory" || AzuLayout.IsEquipment(def.Id);
        }

        /// <summary>
        /// Extra slots that want the doll: equipment extras, and only when Slots.Azu is set.
        /// </summary>
        private static int WantA {
            get {
                if (!Slots.Azu) { return 0; }
                List<AzuSlot> other = AzuModel.Other;
                int n = 0;
                for (int i = 0; i < other.Count; i++) {
                    if (other[i].Equip) { n++; }
                }
                return n;
            }
        }
        /// <summary>
        /// Rings wanted on the doll, counted only when Slots.Azu and RingsToDoll both hold.
        /// </summary>
        private static int WantR {
            get { return !Slots.Azu || !RingsToDoll ? 0 : AzuModel.RingCount; }
        }
        private static int WantM {
            get {
                int n = 0;
                List<SlotDef> linked = CustomStore.LinkedShown;
                for (int i = 0; i < linked.Count; i++) {
                    if (ToDoll(linked[i])) { n++; }
                }
                List<SlotDef> shown = CustomStore.Shown;
                for (int i = 0; i < shown.Count; i++) {
                    if (ToDoll(shown[i])) { n++; }
                }
                return n;
            }
        }
        private static int DollWant { get { return WantA + WantR + WantM; } }
        /// <summary>
        /// Extra slots actually placed at the current column count. Alloc is cached, so calling it
        /// here does no work when nothing changed.
        /// </summary>
        private int AzuOnDoll {
            get {
                if (!_doll || !Slots.Azu) { return 0; }
                Alloc(_dollCols);
                return _placedA;
            }
        }
        /// <summary>
        /// Total doll spots allocated, the upper bound PlanMods uses.
        /// </summary>
        private int DollExtras {
            get {
                if (!_doll) { return 0; }
                Alloc(_dollCols);
                return AllocPos.Count;
            }
        }

        /// <summary>
        /// Formats a source label as "mod · api". Underscores in the mod name become spaces, and
        /// the api part is one of three labels picked from Epi.Owns, Epi.On and native. With no
        /// mod, or when the mod name equals the api label, the api label stands alone.
        /// </summary>
        private static string Via(string mod, bool native = false) {
            string name = string.IsNullOrEmpty(mod) ? null : mod.Replace('_', ' ');
            string api = Epi.Owns ? "AzuEPI" : Epi.On || native ? "TalmeVik API" : "TalmeVik API (soft AzuEPI)";
            if (name == null || name == "AzuEPI" && api == "AzuEPI") { return api; }
            return name + " · " + api;
        }
        /// <summary>
        /// Source label for an extra slot, looked up by id with a fallback name.
        /// </summary>
        private static string AzuSource(string id) {
            return Via(AzuLayout.ModOf(id) ?? "AzuEPI", false);
        }
        /// <summary>
        /// Source label for the quiver slot: taken from whichever quiver source is on, otherwise
        /// looked up by two ids.
        /// </summary>
        private static string QuiverSource() {
            if (Quiver.On) { return Via("BetterArchery", true); }
            if (Bbh.On) { return Via("BowsBeforeHoes", true); }
            return Via(AzuLayout.ModOf("$quiver_DO") ?? AzuLayout.ModOf("Quiver") ?? "AzuEPI", false);
        }

        /// <summary>
        /// True when any shown fixed equipment slot sits within 1 unit of (x, y), so extra cells do
        /// not cover it.
        /// </summary>
        private static bool SpotTaken(float x, float y) {
            for (int s = 0; s < 13; s++) {
                if (!Slots.Shown(s)) { continue; }
                float sx, sy;
                EqPos(s, out sx, out sy);
                if (Mathf.Abs(sx - x) < 1f && Mathf.Abs(sy - y) < 1f) { return true; }
            }
            return false;
        }

        /// <summary>
        /// Candidate (column, row) order for extra cells: the 3 x 3 doll block first, then column 3
        /// rows 0-3. With azu true, columns 4-11 come before the bottom row under the block;
        /// otherwise that bottom row comes first. Both orders list 48 spots, and Free later filters
        /// out the ones fixed slots occupy.
        /// </summary>
        private static Vector2Int[] BuildSpots(bool azu) {
            List<Vector2Int> spots = new List<Vector2Int>(48);
            for (int i = 0; i < 9; i++) { spots.Add(new Vector2Int(i % 3, i / 3)); }
            for (int r = 0; r < 4; r++) { spots.Add(new Vector2Int(3, r)); }
            if (azu) {
                for (int c = 4; c < 12; c++) {
                    for (int r = 0; r < 4; r++) { spots.Add(new Vector2Int(c, r)); }
                }
                for (int c = 0; c < 3; c++) { spots.Add(new Vector2Int(c, 3)); }
            } else {
                for (int c = 0; c < 3; c++) { spots.Add(new Vector2Int(c, 3)); }
                for (int c = 4; c < 12; c++) {
                    for (int r = 0; r < 4; r++) { spots.Add(new Vector2Int(c, r)); }
                }
            }
            return spots.ToArray();
        }

        /// <summary>
        /// A spot is usable when its column is inside cols, its row is 0-3, it is not yet taken and
        /// no fixed slot occupies it. Rows above 3 are rejected, so c * 8 + r is unique per spot.
        /// </summary>
        private static bool Free(int c, int r, int cols) {
            if (c >= cols || r > 3 || AllocUsed.Contains(c * 8 + r)) { return false; }
            return !SpotTaken(_eqX + c * Space, DollTop + r * DollPitch);
        }

        private static void TakeSpot(int c, int r) {
            AllocUsed.Add(c * 8 + r);
            AllocPos.Add(new Vector2Int(c, r));
        }

        /// <summary>
        /// Places n rings side by side on row 3, at the leftmost run of n free columns; takes
        /// nothing when no run fits.
        /// </summary>
        private static bool RingLine(int cols, int n) {
            for (int start = 0; start + n <= cols; start++) {
                bool free = true;
                for (int c = start; c < start + n && free; c++) { free = Free(c, 3, cols); }
                if (!free) { continue; }
                for (int c = start; c < start + n; c++) { TakeSpot(c, 3); }
                return true;
            }
            return false;
        }

        /// <summary>
        /// Places n rings column by column from the first start column at or after 3 whose
        /// following cells, read top to bottom, are all free. With n 6 and start 4 it takes (4,0)
        /// to (4,3), then (5,0) and (5,1). Takes nothing when no start fits.
        /// </summary>
        private static bool RingBlock(int cols, int n) {
            for (int start = 3; start < cols; start++) {
                int found = 0;
                bool blocked = false;
                for (int c = start; c < cols && found < n && !blocked; c++) {
                    for (int r = 0; r < 4 && found < n; found++, r++) {
                        if (!Free(c, r, cols)) { blocked = true; break; }
                    }
                }
                if (blocked || found < n) { continue; }
                int left = n;
                for (int c = start; left > 0; c++) {
                    for (int r = 0; r < 4 && left > 0; r++, left--) { TakeSpot(c, r); }
                }
                return true;
            }
            return false;
        }

        /// <summary>
        /// Assigns doll spots in three passes. Extra slots go along SpotA, recording the columns
        /// from 3 up that they use; rings go as one line or one block, all or none; mod slots go
        /// along SpotM, skipping the extra-slot columns. The key mixes the column count, the three
        /// wants, equipment state and doll position, and the work is skipped when the key matches
        /// the last run.
        /// </summary>
        private static void Alloc(int cols) {
            int wantA = WantA;
            int wantR = WantR;
            int wantM = WantM;
            int key = (((cols * 64 + wantA) * 64 + wantR) * 64 + wantM) * 31 + Slots.EquipKey * 7
                + Mathf.RoundToInt(_eqX) * 131 + Mathf.RoundToInt(DollTop) * 977;
            if (key == _allocKey) { return; }
            _allocKey = key;
            AllocPos.Clear();
            AllocUsed.Clear();
            _placedA = _placedR = _placedM = 0;
            for (int i = 0; i < AColumn.Length; i++) { AColumn[i] = false; }
            for (int i = 0; i < SpotA.Length && _placedA < wantA; i++) {
                Vector2Int s = SpotA[i];
                if (!Free(s.x, s.y, cols)) { continue; }
                TakeSpot(s.x, s.y);
                if (s.x >= 3) { AColumn[s.x] = true; }
                _placedA++;
            }
            if (wantR > 0) {
                // Spots taken from here on belong to the rings; anything past the mark is removed
                // again when neither shape fits.
                int mark = AllocPos.Count;
                if (RingLine(cols, wantR) || RingBlock(cols, wantR)) {
                    _placedR = wantR;
                } else {
                    for (int i = AllocPos.Count - 1; i >= mark; i--) {
                        AllocUsed.Remove(AllocPos[i].x * 8 + AllocPos[i].y);
                        AllocPos.RemoveAt(i);
                    }
                }
            }
            for (int i = 0; i < SpotM.Length && _placedM < wantM; i++) {
                Vector2Int s = SpotM[i];
                if (s.x >= 3 && AColumn[s.x]) { continue; }
                if (!Free(s.x, s.y, cols)) { continue; }
                TakeSpot(s.x, s.y);
                _placedM++;
            }
        }

        /// <summary>
        /// Panel position of the k-th allocated spot. Spots are indexed in allocation order (extras
        /// first, then rings, then mod slots), which is why ring and mod indices are offset by the
        /// counts before them. Returns false for an out-of-range k.
        /// </summary>
        private static bool DollSpot(int k, int cols, out float x, out float y) {
            x = y = 0f;
            Alloc(cols);
            if (k < 0 || k >= AllocPos.Count) { return false; }
            Vector2Int spot = AllocPos[k];
            x = _eqX + spot.x * Space;
            y = DollTop + spot.y * DollPitch;
            return true;
        }

        /// <summary>
        /// The def's own sprite, otherwise the named icon.
        /// </summary>
        private static Sprite SlotIcon(SlotDef def) {
            return def.Icon != null ? def.Icon : Phosphor.Get(def.IconName);
        }

        /// <summary>
        /// Ghost icon from the first string, falling back to the second when the first yields the
        /// generic spark.
        /// </summary>
        private static string GhostFor(string first, string second) {
            string word = GhostWord(first);
            return word != "spark" ? word : GhostWord(second);
        }

        /// <summary>
        /// Substring matches are tested in order, so "utility cell" wins over "utility" and
        /// "Utility Cell 2" gives knot. Anything unmatched, or empty, gives spark.
        /// </summary>
        private static string GhostWord(string s) {
            if (string.IsNullOrEmpty(s)) { return "spark"; }
            if (s.IndexOf("quiver", StringComparison.OrdinalIgnoreCase) >= 0) { return "quiver"; }
            if (s.IndexOf("utility cell", StringComparison.OrdinalIgnoreCase) >= 0) { return "knot"; }
            if (s.IndexOf("utility", StringComparison.OrdinalIgnoreCase) >= 0) { return "belt"; }
            if (s.IndexOf("trinket", StringComparison.OrdinalIgnoreCase) >= 0) { return "trinket"; }
            if (s.IndexOf("ring", StringComparison.OrdinalIgnoreCase) >= 0
                || s.IndexOf("finger", StringComparison.OrdinalIgnoreCase) >= 0) { return "ring"; }
            if (s.IndexOf("neck", StringComparison.OrdinalIgnoreCase) >= 0
                || s.IndexOf("amulet", StringComparison.OrdinalIgnoreCase) >= 0) { return "pendant"; }
            if (s.IndexOf("backpack", StringComparison.OrdinalIgnoreCase) >= 0
                || s.IndexOf("bag", StringComparison.OrdinalIgnoreCase) >= 0) { return "bag"; }
            return "spark";
        }

        /// <summary>
        /// Ghost icon per equipment slot, matching EqPos; slot 4 and any unlisted slot fall to
        /// pants.
        /// </summary>
        private static string GhostIcon(int slot) {
            switch (slot) {
                case 0: return "helmet";
                case 1: return "cape";
                case 2: return "tunic";
                case 3: return "belt";
                case 5: return "trinket";
                case 6: return "quiver";
                case 7: return "spark";
                case 8: return "bag";
                case 9:
                case 10:
                case 12: return "ring";
                case 11: return "pendant";
                default: return "pants";
            }
        }

        /// <summary>
        /// Builds the sort tip for mode i into the shared cache; mode 2 and above fall to category.
        /// </summary>
        public static Tip SortTipOf(Tip[] cache, int i) {
            switch (i) {
                case 0: return Tips.Text(cache[0], Loc.SortNameT, Loc.SortNameTip);
                case 1: return Tips.Text(cache[1], Loc.SortWeightT, Loc.SortWeightTip);
                default: return Tips.Text(cache[2], Loc.SortCatT, Loc.SortCatTip);
            }
        }

        /// <summary>
        /// Adds a warning while pov mode locks sorting, and clears it otherwise.
        /// </summary>
        private Tip SortTip(int i) {
            Tip tip = SortTipOf(_sortTips, i);
            tip.Warn = Pov.SortLocked ? Loc.WhyPovSort : null;
            return tip;
        }

        /// <summary>
        /// Tooltip for a main grid cell. Pov cells are checked first; then come filled action, key
        /// or wallet cells, their empty forms, paired belt or charm items, extra slots, any other
        /// item, the empty tail quiver cell, empty equipment with its source, empty quick slots and
        /// finally locked cells. An empty, unlocked backpack cell gets no tip.
        /// </summary>
        private Tip TipFor(GridSkin.Cellv c) {
            Player player = Player.m_localPlayer;
            if (player == null) { return null; }
            Inventory inv = player.GetInventory();
            ItemDrop.ItemData item = inv.GetItemAt(c.X, c.Y);
            if (PovMode) {
                Tip pov = PovTip(c, item);
                if (pov != null) { return pov; }
            }
            int slot = Slots.CellSlot(inv, c.X, c.Y);
            bool equip = slot >= 0 && slot < 13;
            bool quick = Slots.IsQuickCell(inv, c.X, c.Y);
            // Tail cells are the last inventory row when tail rows exist and Slots.Azu is not set.
            bool tail = !Slots.Azu && Slots.Tail > 0 && c.Y == _h - 1;
            // Quick slot number: mapped from the cell under Slots.Azu, otherwise the column.
            int quickIndex = Slots.Azu ? AzuModel.QuickAt(c.X, c.Y) : c.X;
            AzuSlot extra = Slots.Azu ? AzuModel.ExtraAt(c.X, c.Y) : null;
            bool action = Slots.IsActionCell(inv, c.X, c.Y);
            bool key = Slots.IsKeyCell(inv, c.X, c.Y);
            bool wallet = Slots.IsWalletCell(inv, c.X, c.Y);
            if (item != null && (action || key || wallet)) {
                return Tips.ForItem(item, 0, false, c.X);
            }
            if (action) {
                return Tips.Empty(string.Format(Loc.ActionSlot, c.X + 1), Loc.EmptyAction, false, 2, Plugin.ActionKeyName(c.X), null);
            }
            if (key) {
                return Tips.Empty(Loc.KeySlot, Loc.EmptyKey, false, 2, null, null);
            }
            if (wallet) {
                return Tips.Empty(Loc.WalletSlot, Loc.EmptyWallet, false, 2, null, null);
            }
            // Slots 3 and 7 can show a partner item next to the cell's own. When the two differ,
            // both are described, and for slot 3 a label is chosen by
            // MagicSupremacy.Tome(partner).
            if (item != null && (slot == 3 || slot == 7)) {
                ItemDrop.ItemData partner = Slots.PartnerOf(inv, c.X, c.Y);
                if (partner != null && partner != item) {
                    return Tips.ForPair(item, partner, _eqNames[slot],
                        slot == 3 ? (MagicSupremacy.Tome(partner) ? "Magic Supremacy" : "Path of Valheiman") : null);
                }
            }
            if (extra != null) {
                if (item == null) {
                    return Tips.Empty(Loc.Item(extra.Name), Loc.CustomSlotEmpty, false, 1, null,
                        AzuSource(string.IsNullOrEmpty(extra.Original) ? extra.Name : extra.Original));
                }
                return Tips.ForItem(item, 1, false, 0);
            }
            if (item != null) {
                // Kind 1 for equipment, 2 for quick or tail cells, 0 otherwise; the lock flag is
                // set only for plain backpack cells.
                return Tips.ForItem(item, equip ? 1 : quick || tail ? 2 : 0, !equip && !quick && !tail && Slots.Locked(c.X, c.Y), quickIndex);
            }
            if (tail) {
                return Tips.Empty(Loc.QuiverSlots + " " + (c.X + 1), Loc.EmptyQuiverCell, false, 2, null, "BetterArchery");
            }
            if (equip) {
                string source;
                switch (slot) {
                    case 8:
                        source = Via("AdventureBackpacks", true);
                        break;
                    case 6:
                        source = QuiverSource();
                        break;
                    default:
                        // Slots 9-10 and 11-12 get different source labels; slots below 9 get
                        // none.
                        source = slot < 9 ? null : slot < 11 ? Via("EpicLoot", true) : Via("Jewelcrafting", true);
                        break;
                }
                return Tips.Empty(_eqNames[slot], EmptyText(slot), false, 1, null, source);
            }
            if (quick) {
                return Tips.Empty(Loc.QuickSlots + " " + (quickIndex + 1), Loc.EmptyQuick, false, 2, Plugin.QuickKeyName(quickIndex), null);
            }
            if (!Slots.Locked(c.X, c.Y)) { return null; }
            return Tips.Empty(Loc.EmptySlot, null, true, 0, null, null);
        }

        private static string EmptyText(int slot) {
            switch (slot) {
                case 0: return Loc.EmptyHead;
                case 1: return Loc.EmptyCape;
                case 2: return Loc.EmptyChest;
                case 3: return Loc.EmptyBelt;
                case 5: return Loc.EmptyTrinket;
                case 6: return Loc.EmptyQuiver;
                case 7: return string.Format(Loc.EmptyCharm, Loc.Item("$item_demister"), Loc.Item("$item_wishbone"));
                case 8: return Loc.EmptyBackpack;
                case 9:
                case 10: return Loc.EmptyRing;
                case 11: return Loc.EmptyNeck;
                case 12: return Loc.EmptyFinger;
                default: return Loc.EmptyLegs;
            }
        }

        /// <summary>
        /// Applies a new count of extra backpack rows. _bodyExtra is stored before the placement
        /// calls because GridBottom and every footer position read it. The caption is not
        /// re-placed, so it is shifted by the height delta instead. The game's m_player is resized
        /// in scaled units to match.
        /// </summary>
        private void Relayout(int extra) {
            float body = BodyExtra(extra);
            float delta = body - _bodyExtra;
            _extraRows = extra;
            _bodyExtra = body;
            PlaceStats();
            PlaceFootLabels();
            _rsCaption.rectTransform.anchoredPosition += new Vector2(0f, -delta);
            _gridHost.sizeDelta = new Vector2(560f, 372f + extra * Space);
            PlaceDoll();
            PlaceTrash();
            _panel.sizeDelta = new Vector2(W, PanelH);
            _gui.m_player.sizeDelta = new Vector2(W * Scale, PanelH * Scale);
            if (_skin.Adopted >= 0) {
                _skin.Refit(_gui.m_playerGrid.GetInventory());
            }
        }

        /// <summary>
        /// Moves root vertically so its top meets its parent's top, ignoring differences under
        /// 0.01.
        /// </summary>
        private static void TopAlign(RectTransform root) {
            RectTransform parent = root.parent as RectTransform;
            if (parent == null) { return; }
            float dy = parent.rect.yMax - (root.localPosition.y + root.rect.yMax);
            if (dy > 0.01f || dy < -0.01f) {
                root.anchoredPosition += new Vector2(0f, dy);
            }
        }

        /// <summary>
        /// Places a row title TitleH above its row, converting baseline to top through the style's
        /// ascender; y is negated for anchored coordinates.
        /// </summary>
        private static void TitleAt(TextMeshProUGUI t, float rowTop) {
            TextStyle s = TextStyles.CardLabel;
            t.rectTransform.anchoredPosition = new Vector2(PadX, -(rowTop - TitleH + s.Baseline(1.3f) - s.Asc * s.Size));
        }

        /// <summary>
        /// Re-places every row title, pov titles included, after any geometry change.
        /// </summary>
        private void PlaceFootLabels() {
            TitleAt(_quickTitle, FooterTop);
            TitleAt(_actTitle, ActionTop);
            TitleAt(_quiverTitle, QuiverTop);
            TitleAt(_customTitle, CustomTop);
            PlacePovTitles(_labels);
        }

        /// <summary>
        /// Positions the equipment title over the doll and the toggle at the right edge. An open
        /// tooltip is shown again so it follows the moved button.
        /// </summary>
        private void PlaceDoll() {
            TextStyle s = TextStyles.CardLabel;
            RectTransform rt = _eqTitle.rectTransform;
            _eqTitle.gameObject.SetActive(_doll);
            rt.anchoredPosition = new Vector2(_eqX, -(BodyTop + s.Baseline(1.3f) - s.Asc * s.Size));
            rt.sizeDelta = new Vector2(_dollW, rt.sizeDelta.y);
            _dollBtn.anchoredPosition = new Vector2(W - PadX - DollBtn, -DollBtnTop);
            if (_dollOver) {
                Tooltip.Show(_dollBtn, DollTip, false);
            }
            PlacePovButtons();
        }

        /// <summary>
        /// Drives the equipment column from _dollT (0 closed, 1 open) with a cubic ease-in-out: t
        /// 0.25 gives 0.0625 and t 0.75 gives 0.9375. Width runs from 598 (8 * 70 - 6 plus both
        /// side paddings) to the open width, rounded to half units; header, trash and panel update
        /// only when it changes. The chevron turns 180 degrees, and the title and the cells right
        /// of the doll edge fade in over the last 55 percent.
        /// </summary>
        private void AnimateDoll(bool want) {
            float t = _dollT;
            float eased = t < 0.5f ? 4f * t * t * t : 1f - Mathf.Pow(-2f * t + 2f, 3f) * 0.5f;
            float closed = 598f;
            float open = _eqX + _dollW + PadX;
            float w = Mathf.Round((closed + (open - closed) * eased) * 2f) * 0.5f;
            _dollShown = t;
            _wGoal = want ? open : closed;
            if (w != W) {
                W = w;
                LayoutHeader();
                PlaceTrash();
                _panel.sizeDelta = new Vector2(W, PanelH);
            }
            _dollBtn.anchoredPosition = new Vector2(W - PadX - DollBtn, -DollBtnTop);
            PlacePovButtons();
            _dollIcon.rectTransform.localRotation = Quaternion.Euler(0f, 0f, 180f * eased);
            // Smoothstep over t 0.45-1: t 0.725 maps to 0.5, which stays 0.5 after smoothing.
            float alpha = Mathf.Clamp01((t - 0.45f) / 0.55f);
            alpha = alpha * alpha * (3f - 2f * alpha);
            _eqTitle.alpha = alpha;
            bool moving = t > 0f && t < 1f;
            // While moving, the fade list is rebuilt once per layout and adoption. Cells whose x
            // is past the doll edge get a CanvasGroup if they lack one.
            if (moving && _fadeKey != _eqCount * 31 + _skin.Adopted) {
                _fadeKey = _eqCount * 31 + _skin.Adopted;
                Unfade();
                float edge = _eqX - PadX - 1f;
                for (int i = 0; i < _skin.Cells.Count; i++) {
                    GridSkin.Cellv cell = _skin.Cells[i];
                    if (cell.Slot == null || cell.El == null) { continue; }
                    if (((RectTransform)cell.El.transform).anchoredPosition.x < edge) { continue; }
                    CanvasGroup group = cell.El.GetComponent<CanvasGroup>();
                    if (group == null) {
                        group = cell.El.gameObject.AddComponent<CanvasGroup>();
                    }
                    _dollFade.Add(group);
                }
            }
            // At rest, every faded cell returns to full alpha and the list is emptied.
            if (!moving) {
                Unfade();
                _fadeKey = -1;
                return;
            }
            for (int i = 0; i < _dollFade.Count; i++) {
                if (_dollFade[i] != null) { _dollFade[i].alpha = alpha; }
            }
        }

        /// <summary>
        /// Restores the alpha of all collected cells and clears the list; destroyed entries are
        /// skipped.
        /// </summary>
        private void Unfade() {
            for (int i = 0; i < _dollFade.Count; i++) {
                if (_dollFade[i] != null) { _dollFade[i].alpha = 1f; }
            }
            _dollFade.Clear();
        }

        private Tip DollTip() {
            return Tips.Text(_dollTip, _doll ? Loc.EquipHide : Loc.EquipShow, Loc.EquipToggleTip);
        }

        /// <summary>
        /// Keeps the stats line's x and moves it to StatsTop.
        /// </summary>
        private void PlaceStats() {
            TextStyle s = TextStyles.Legend;
            RectTransform rt = _footStats.rectTransform;
            rt.anchoredPosition = new Vector2(rt.anchoredPosition.x, -(StatsTop + s.Baseline(1.3f) - s.Asc * s.Size));
        }

        /// <summary>
        /// The trash sits at the right end of the quiver row when that row is shown, on the first
        /// footer row in non-compact pov mode, and on the last footer row otherwise. Its active
        /// state changes only when the Trash setting flips, and turning it off clears hover and
        /// tooltip.
        /// </summary>
        private void PlaceTrash() {
            _trash.Root.anchoredPosition = new Vector2(W - PadX - Cell,
                -(QuiverRow ? QuiverLast : PovMode && !_compact ? FooterTop : LastRowTop));
            bool on = Plugin.Trash.Value;
            if (on == _trashOn) { return; }
            _trashOn = on;
            _trash.Root.gameObject.SetActive(on);
            if (!on) {
                _trash.SetHover(false);
                Tooltip.Exit(_trash.Root);
            }
        }

        private Tip TrashTip() {
            return Tips.Text(_trashTip, Loc.TrashTitle, string.Format(Loc.TrashTip, Tips.TrashKey));
        }

        /// <summary>
        /// Placement for cells when Slots.Azu is set. Backpack rows map straight to the grid, with
        /// the first row numbered. Equipment slots go to doll positions, or are dead with the doll
        /// hidden; quick cells below _quickN go to the quick row. Pov cells come next, then extra
        /// slots to doll spots or the custom row; anything else is dead. Offsets are relative to
        /// the grid host at BodyTop.
        /// </summary>
        private Placement PlaceAzu(GridSkin.Cellv c) {
            Placement p = default(Placement);
            Inventory inv = _gui.m_playerGrid.GetInventory();
            if (c.Y < AzuModel.MainRows(inv)) {
                p.X = c.X * Space;
                p.Y = c.Y * Space + GridOff;
                p.Number = c.Y == 0 ? (c.X + 1).ToString() : null;
                p.Food = true;
                return p;
            }
            int slot = AzuModel.SlotAt(c.X, c.Y);
            if (slot >= 0) {
                if (!_doll) {
                    p.Dead = true;
                    return p;
                }
                float x, y;
                EqPos(slot, out x, out y);
                p.X = x - PadX;
                p.Y = y - BodyTop;
                p.Ghost = GhostIcon(slot);
                p.GhostSize = 30f;
                return p;
            }
            int quick = AzuModel.QuickAt(c.X, c.Y);
            if (quick >= 0 && quick < _quickN) {
                // In compact mode the quick cells start at the doll's x, on the last backpack row.
                p.X = (_compact ? _eqX - PadX : 0f) + quick * Space;
                p.Y = QuickTop - BodyTop;
                p.Ghost = "fork";
                p.GhostSize = 26f;
                p.Food = true;
                if (PovMode && PovGear.IsPotion(AzuModel.QuickPov(quick))) {
                    p.GhostSprite = Phosphor.Get("flask");
                }
                if (PovMode && Plugin.SlotKeys.Value) {
                    p.Key = Plugin.QuickKeyName(quick);
                }
                return p;
            }
            if (PovMode && PlacePov(c, ref p)) {
                return p;
            }
            AzuSlot extra = AzuModel.ExtraAt(c.X, c.Y);
            if (extra != null && _doll) {
                List<AzuSlot> other = AzuModel.Other;
                int onDoll = AzuOnDoll;
                int dollIndex = 0;
                int rowIndex = 0;
                // Walks the extras before this one: equipment extras count toward doll spots while
                // spots remain, and all others count toward the row. With onDoll 2 and three
                // equipment extras before this one, the third of those counts as a row cell.
                for (int i = 0; i < other.Count && other[i] != extra; i++) {
                    if (other[i].Equip && dollIndex < onDoll) {
                        dollIndex++;
                    } else {
                        rowIndex++;
                    }
                }
                float x, y;
                if (extra.Equip && dollIndex < onDoll && DollSpot(dollIndex, _dollCols, out x, out y)) {
                    p.X = x - PadX;
                    p.Y = y - BodyTop;
                    p.Ghost = GhostFor(extra.Original, extra.Name);
                    p.GhostSize = 26f;
                    return p;
                }
                // Row cells follow the stored and linked mod cells; with 7 columns, at 9 lands in
                // column 2 of the second row.
                int at = _rowStored + _rowLinked + rowIndex;
                p.X = at % CustomCols * Space;
                p.Y = CustomTop - BodyTop + at / CustomCols * Space;
                p.Ghost = GhostFor(extra.Original, extra.Name);
                p.GhostSize = 26f;
                return p;
            }
            p.Dead = true;
            return p;
        }

        /// <summary>
        /// Placement for the plain layout. After the backpack rows come four rows, starting at _h -
        /// Tail - 5: equipment, then quick, action and extra. With _h 10 and Tail 1 these are rows
        /// 4, 5, 6 and 7.
        /// </summary>
        private Placement Place(GridSkin.Cellv c) {
            if (Slots.Azu) {
                return PlaceAzu(c);
            }
            Placement p = default(Placement);
            int eqRow = _h - Slots.Tail - 5;
            int quickRow = eqRow + 1;
            int actionRow = eqRow + 2;
            int extraRow = eqRow + 3;
            if (c.Y < eqRow) {
                // Backpack cells at or past Slots.Cap, counting eight per row, are dead.
                if (c.Y * 8 + c.X >= Slots.Cap) {
                    p.Dead = true;
                    return p;
                }
                p.X = c.X * Space;
                p.Y = c.Y * Space + GridOff;
                p.Number = c.Y == 0 ? (c.X + 1).ToString() : null;
                p.Food = true;
                return p;
            }
            // The quiver cell is dead when slot 6 is hidden.
            if (c.Y == eqRow && c.X == 6 && !Slots.Shown(6)) {
                p.Dead = true;
                return p;
            }
            // Columns 0-7 of the equipment row are slots directly; on the extra row,
            // Slots.CellSlot gives the slot.
            int slot = c.Y == eqRow ? (c.X < 8 ? c.X : -1)
                : c.Y == extraRow ? Slots.CellSlot(_gui.m_playerGrid.GetInventory(), c.X, c.Y) : -1;
            if (slot >= 0) {
                if (!_doll) {
                    p.Dead = true;
                    return p;
                }
                float x, y;
                EqPos(slot, out x, out y);
                p.X = x - PadX;
                p.Y = y - BodyTop;
                p.Ghost = GhostIcon(slot);
                p.GhostSize = 30f;
                return p;
            }
            if (c.Y == quickRow && c.X < _quickN) {
                p.X = (_compact ? _eqX - PadX : 0f) + c.X * Space;
                p.Y = QuickTop - BodyTop;
                p.Ghost = "fork";
                p.GhostSize = 26f;
                p.Food = true;
                p.Key = Plugin.QuickKeyName(c.X);
                return p;
            }
            if (c.Y == actionRow && c.X < _actionN) {
                p.X = c.X * Space;
                p.Y = ActionTop - BodyTop;
                p.Ghost = "grab";
                p.GhostSize = 26f;
                p.Key = Plugin.SlotKeys.Value ? Plugin.ActionKeyName(c.X) : null;
                return p;
            }
            if (_doll && c.Y == extraRow) {
                if (_keysOn && c.X >= 0 && c.X < _keyN || _walletOn && c.X == 2) {
                    bool wallet = c.X == 2;
                    p.X = _eqX - PadX + (wallet ? _keyN : c.X) * Space;
                    p.Y = DollTop + 210f - BodyTop;
                    p.Ghost = wallet ? "coins" : "key";
                    p.NoMax = wallet;
                    p.GhostSize = 26f;
                    return p;
                }
            }
            // Tail quiver cells 0-2 on the last row go to the quiver band.
            if (_quiverShown && Slots.Tail > 0 && c.Y == _h - 1 && c.X < 3) {
                p.X = c.X * Space;
                p.Y = QuiverTop - BodyTop;
                p.Ghost = "arrow";
                p.GhostSize = 24f;
                p.Key = Quiver.Label(c.X);
                return p;
            }
            p.Dead = true;
            return p;
        }

        /// <summary>
        /// Reserves 18 units below the quiver band when any quiver cell draws its key below. While
        /// nothing is reserved, the scan runs only every eighth frame; once room is reserved it
        /// runs every frame. A change of columns, rows or room clears _qInv so TickQuiver re-adopts
        /// and re-places the trash. The panel is resized when PanelH changed.
        /// </summary>
        private void TickQuiverKeys() {
            float room = 0f;
            if (_quiverShown) {
                if ((Time.frameCount & 7) != 0 && _qKeyRoom <= 0f) { return; }
                List<GridSkin.Cellv> cells = _skin.Cells;
                for (int i = 0; i < cells.Count && room == 0f; i++) {
                    GridSkin.Cellv cell = cells[i];
                    if (cell.Y == _h - 1 && cell.Slot != null && cell.Slot.KeyBelow) {
                        room = 18f;
                    }
                }
                if (_qSkin != null) {
                    cells = _qSkin.Cells;
                    for (int i = 0; i < cells.Count && room == 0f; i++) {
                        GridSkin.Cellv cell = cells[i];
                        if (cell.Slot != null && cell.Slot.KeyBelow) {
                            room = 18f;
                        }
                    }
                }
            }
            if (room != _qKeyRoom) {
                _qKeyRoom = room;
            }
            int layout = QuiverCols * 64 + QuiverRows + (_qKeyRoom > 0f ? 4096 : 0);
            if (layout != _qLayout) {
                _qLayout = layout;
                _qInv = null;
                PlaceTrash();
            }
            float h = PanelH;
            if (h == _panelH) { return; }
            _panelH = h;
            _panel.sizeDelta = new Vector2(W, h);
            _gui.m_player.sizeDelta = new Vector2(W * Scale, h * Scale);
        }

        /// <summary>
        /// Shows the separate quiver grid only while that source has an inventory. The grid is
        /// built lazily, updated with the current drag item and aligned with the main grid. Its
        /// skin re-adopts when the inventory, the layout key or the elements change, and key labels
        /// refresh when KeyVersion moves. Quiver cells never lock.
        /// </summary>
        private void TickQuiver(Player player) {
            Inventory inv = Bbh.On ? Bbh.Inventory(player) : null;
            _qCount = inv != null ? inv.GetWidth() : 3;
            if (inv == null) {
                if (_bbhShown) {
                    _bbhShown = false;
                    if (_qGrid != null) { _qGrid.gameObject.SetActive(false); }
                }
                return;
            }
            if (_qGrid == null) {
                BuildQuiver();
            }
            if (!_bbhShown) {
                _bbhShown = true;
                _qGrid.gameObject.SetActive(true);
            }
            _qGrid.UpdateInventory(inv, player, DragRef(_gui));
            // Under Slots.Azu the grid root is top-aligned to its parent; otherwise it copies the
            // main grid root's position.
            if (Slots.Azu) {
                TopAlign(_qGrid.m_gridRoot);
            } else if (_qGrid.m_gridRoot.anchoredPosition != _gui.m_playerGrid.m_gridRoot.anchoredPosition) {
                _qGrid.m_gridRoot.anchoredPosition = _gui.m_playerGrid.m_gridRoot.anchoredPosition;
            }
            List<InventoryElement> elements = GridSkin.ElementsOf(_qGrid);
            if (inv != _qInv || _qEq != _eqCount || _qSkin.Stale(elements)) {
                _qInv = inv;
                _qEq = _eqCount;
                if (_qSkin.Adopted >= 0) { _qSkin.Release(); }
                _qSkin.Adopt(_qGrid, inv.GetWidth(), inv.GetHeight());
                _qKeys = -1;
            }
            if (_qKeys != Plugin.KeyVersion) {
                _qKeys = Plugin.KeyVersion;
                _qSkin.SetKeys(c => Bbh.Label(c.X) ?? "");
            }
            _qSkin.Tick(inv, (x, y) => false);
        }

        /// <summary>
        /// Maintains the custom row, drawn only with the doll shown and Slots.Draw true. count is
        /// the row's total: stored row cells, linked row cells and extra slots not on the doll; a
        /// changed plan or count invalidates the layout. Linked slots update before the early exit,
        /// so they show even with no stored grid. The stored grid is built lazily, re-adopted when
        /// its inventory or elements change, and relaid when the layout key or store version
        /// changes.
        /// </summary>
        private void TickCustom(Player player, Inventory main) {
            Inventory inv = CustomStore.Inv;
            bool draw = _doll && Slots.Draw(main);
            int stored = draw && inv != null ? CustomStore.Shown.Count : 0;
            if (draw) {
                PlanMods();
            }
            int linked = draw ? _rowLinked : 0;
            int azu = draw && Slots.Azu ? AzuModel.Other.Count - AzuOnDoll : 0;
            bool grid = stored > 0;
            int count = (stored > 0 ? _rowStored : 0) + linked + azu;
            int plan = ModDoll.Count * 977 + _rowStored * 31 + _dollCols;
            if (plan != _cPlan) {
                _cPlan = plan;
                _cLayout = -1;
            }
            if (count != _cCount) {
                _cCount = count;
                _cLayout = -1;
            }
            TickLinked(draw ? CustomStore.LinkedShown.Count : 0);
            if (!grid) {
                if (_cShown) {
                    _cShown = false;
                    if (_cGrid != null) { _cGrid.gameObject.SetActive(false); }
                }
                int shutLayout = CustomLayoutKey(count);
                if (shutLayout != _cLayout) {
                    _cLayout = shutLayout;
                    _customTitle.gameObject.SetActive(count > 0 && _labels);
                    LayoutCustom();
                }
                return;
            }
            if (_cGrid == null) {
                BuildCustom();
            }
            if (!_cShown) {
                _cShown = true;
                _cGrid.gameObject.SetActive(true);
                _cLayout = -1;
            }
            _cGrid.UpdateInventory(inv, player, DragRef(_gui));
            if (Slots.Azu) {
                TopAlign(_cGrid.m_gridRoot);
            } else if (_cGrid.m_gridRoot.anchoredPosition != _gui.m_playerGrid.m_gridRoot.anchoredPosition) {
                _cGrid.m_gridRoot.anchoredPosition = _gui.m_playerGrid.m_gridRoot.anchoredPosition;
            }
            List<InventoryElement> elements = GridSkin.ElementsOf(_cGrid);
            if (inv != _cInv || _cSkin.Stale(elements)) {
                _cInv = inv;
                if (_cSkin.Adopted >= 0) { _cSkin.Release(); }
                _cSkin.Adopt(_cGrid, inv.GetWidth(), inv.GetHeight());
                _cVersion = CustomStore.Version;
            }
            int layout = CustomLayoutKey(count);
            if (layout != _cLayout || _cVersion != CustomStore.Version) {
                _cLayout = layout;
                _cVersion = CustomStore.Version;
                _customTitle.gameObject.SetActive(_labels && count > 0);
                LayoutCustom();
                if (_cSkin.Adopted >= 0) { _cSkin.Refit(inv); }
            }
            _cSkin.Tick(inv, (x, y) => false);
        }

        /// <summary>
        /// Packs count, columns, rows, the quiver flags and the equipment key into one int compared
        /// against _cLayout.
        /// </summary>
        private int CustomLayoutKey(int count) {
            return count * 4096 + CustomCols * 64 + CustomRowsN + (_quiverShown ? 1048576 : 0)
                + (_qKeyRoom > 0f ? 2097152 : 0) + _eqCount * 31;
        }

        /// <summary>
        /// Positions and fills the first linked standalone slots. A def change, compared by
        /// reference, resets the cell's ghost and content; position comes from the doll plan or the
        /// row, falling back to the def's index. The stamp stack * 31 + quality (stack 5, quality 2
        /// gives 157) redraws the slot when the item or its count changes. Cells beyond linked are
        /// hidden.
        /// </summary>
        private void TickLinked(int linked) {
            List<SlotDef> defs = CustomStore.LinkedShown;
            _linkedN = 0;
            for (int i = 0; i < linked; i++) {
                LinkCell cell = LinkCellAt(i);
                SlotDef def = defs[i];
                if (!ReferenceEquals(cell.Def, def)) {
                    cell.Def = def;
                    cell.Item = null;
                    cell.Stamp = -1;
                    cell.Slot.SetGhost(SlotIcon(def) ?? Icons.Get(GhostFor(def.Id, def.Title)), 26f, Palette.Brass30);
                    cell.Slot.Clear();
                }
                Vector2 pos;
                int spot;
                float x, y;
                if (ModDoll.TryGetValue(def, out spot) && DollSpot(spot, _dollCols, out x, out y)) {
                    pos = new Vector2(x - PadX, -(y - BodyTop));
                } else {
                    int row;
                    int at = ModRow.TryGetValue(def, out row) ? row : i;
                    pos = new Vector2(at % CustomCols * Space, -(CustomTop - BodyTop + at / CustomCols * Space));
                }
                if (cell.Slot.Root.anchoredPosition != pos) {
                    cell.Slot.Root.anchoredPosition = pos;
                }
                if (!cell.Slot.Root.gameObject.activeSelf) {
                    cell.Slot.Root.gameObject.SetActive(true);
                }
                ItemDrop.ItemData item = CustomSlots.Get(def.Owner, def.Id);
                if (item != null && _linkedN < LinkedItems.Length) {
                    LinkedItems[_linkedN++] = item;
                }
                int stamp = item == null ? 0 : item.m_stack * 31 + item.m_quality;
                if (item != cell.Item || stamp != cell.Stamp) {
                    cell.Item = item;
                    cell.Stamp = stamp;
                    if (item != null) {
                        cell.Slot.Set(item);
                    } else {
                        cell.Slot.Clear();
                    }
                }
            }
            for (int i = linked; i < _links.Count; i++) {
                if (_links[i].Slot.Root.gameObject.activeSelf) {
                    _links[i].Slot.Root.gameObject.SetActive(false);
                }
            }
        }

        /// <summary>
        /// Creates cells up to index j. Each lambda captures its own cell, so clicks and tips reach
        /// the right slot however the list grows.
        /// </summary>
        private LinkCell LinkCellAt(int j) {
            while (_links.Count <= j) {
                LinkCell cell = new LinkCell();
                int index = _links.Count;
                cell.Slot = new Slot(_gridHost, "LanlaNia_Link" + index, 0f, 0f, Cell, 38, null, false);
                RectTransform hit = Ui.Stretch(cell.Slot.Root, "hit", 0f);
                Ui.Img(hit, null, Palette.Clear).raycastTarget = true;
                UIInputHandler input = hit.gameObject.AddComponent<UIInputHandler>();
                input.m_onLeftClick = h => LinkClick(cell);
                input.m_onRightClick = h => LinkClick(cell);
                input.m_onPointerEnter = h => cell.Slot.SetHover(true);
                input.m_onPointerExit = h => cell.Slot.SetHover(false);
                Tooltip.Bind(input, cell.Slot.Root, () => LinkTip(cell), false);
                cell.Slot.Root.gameObject.SetActive(false);
                _links.Add(cell);
            }
            return _links[j];
        }

        /// <summary>
        /// Left and right clicks act alike. A dragged item must be allowed by the def, still be in
        /// the player's inventory and be accepted by CustomSlots.Set, or a centre message shows; on
        /// success the drag ends. Without a drag, clicking a filled slot clears it.
        /// </summary>
        private void LinkClick(LinkCell cell) {
            Player player = Player.m_localPlayer;
            SlotDef def = cell.Def;
            if (player == null || def == null) { return; }
            ItemDrop.ItemData drag = DragRef(_gui);
            if (drag != null) {
                if (!def.Allows(drag) || !player.GetInventory().ContainsItem(drag) || !CustomSlots.Set(def.Owner, def.Id, drag)) {
                    player.Message(MessageHud.MessageType.Center, "$msg_cantplace", 0, null, false);
                    return;
                }
                InventoryGuiPatches.EndDrag(_gui);
                return;
            }
            if (cell.Item != null) {
                CustomSlots.Set(def.Owner, def.Id, null);
            }
        }

        /// <summary>
        /// A filled slot shows its item. An empty one shows title and hint with a source taken from
        /// the def's origin, from a lookup for that plugin id's defs, or from the owner plugin's
        /// name.
        /// </summary>
        private Tip LinkTip(LinkCell cell) {
            SlotDef def = cell.Def;
            if (def == null) { return null; }
            if (cell.Item != null) {
                return Tips.ForItem(cell.Item, 1, false, 0);
            }
            string source = !string.IsNullOrEmpty(def.Origin) ? Via(def.Origin, false)
                : def.Owner == "Azumatt.AzuExtendedPlayerInventory"
                    ? Via(AzuLayout.ModOf(def.Id) ?? AzuLayout.ModOf(def.Title) ?? "AzuEPI", false)
                    : Via(ModName(def.Owner), true);
            return Tips.Empty(Say(def.Title), string.IsNullOrEmpty(def.Hint) ? Loc.CustomSlotEmpty : Say(def.Hint),
                false, 1, null, source);
        }

        /// <summary>
        /// Re-places the titles, and resizes the panel and m_player only when PanelH changed.
        /// </summary>
        private void LayoutCustom() {
            PlaceFootLabels();
            float h = PanelH;
            if (h == _panelH) { return; }
            _panelH = h;
            _panel.sizeDelta = new Vector2(W, h);
            _gui.m_player.sizeDelta = new Vector2(W * Scale, h * Scale);
        }

        /// <summary>
        /// Clones the game grid into the host's top-left with its root matching the main grid's
        /// root, then routes selection through CustomSelected and right click to SlotTimer.Unequip.
        /// </summary>
        private void BuildCustom() {
            _cGrid = InventoryGuiPatches.CloneGrid(_gui);
            _cGrid.name = "LanlaNia_CustomGrid";
            RectTransform rt = (RectTransform)_cGrid.transform;
            rt.SetParent(_gridHost, false);
            rt.anchorMin = new Vector2(0f, 1f);
            rt.anchorMax = new Vector2(0f, 1f);
            rt.pivot = new Vector2(0f, 1f);
            rt.anchoredPosition = Vector2.zero;
            rt.sizeDelta = new Vector2(560f, 350f);
            RectTransform root = _cGrid.m_gridRoot;
            RectTransform src = _gui.m_playerGrid.m_gridRoot;
            root.anchorMin = src.anchorMin;
            root.anchorMax = src.anchorMax;
            root.pivot = src.pivot;
            root.sizeDelta = src.sizeDelta;
            root.anchoredPosition = src.anchoredPosition;
            GridSkin.Detach(rt, _cGrid, true);
            InventoryGui gui = _gui;
            _cGrid.m_onSelected = (grid, item, pos, mod) => CustomSelected(gui, grid, item, pos, mod);
            _cGrid.m_onRightClick = (grid, item, pos) => {
                if (item != null && Player.m_localPlayer != null) {
                    SlotTimer.Unequip(Player.m_localPlayer, item, new Vector2i(-1, -1));
                }
            };
            _cSkin = new GridSkin(CustomPlace, CustomTip);
        }

        /// <summary>
        /// Selection handler for custom grid cells. A dragged item must fit the target def; when
        /// swapping within the custom store, the displaced item must also fit the dragged item's
        /// def. Items from the player's inventory with a positive equip time go through
        /// SlotTimer.Equip. A move-modifier click on an item with nothing dragged unequips it;
        /// everything else falls to the game's selection.
        /// </summary>
        private static void CustomSelected(InventoryGui gui, InventoryGrid grid, ItemDrop.ItemData item, Vector2i pos, InventoryGrid.Modifier mod) {
            Player player = Player.m_localPlayer;
            ItemDrop.ItemData drag = DragRef(gui);
            if (player == null) { return; }
            if (drag != null) {
                SlotDef def = CustomStore.DefAt(pos.x, pos.y);
                ItemDrop.ItemData there = grid.GetInventory().GetItemAt(pos.x, pos.y);
                if (def == null || !def.Allows(drag)) {
                    player.Message(MessageHud.MessageType.Center, "$msg_cantplace", 0, null, false);
                    return;
                }
                Inventory from = InventoryGuiPatches.DragInventory(gui);
                if (there != null && there != drag && CustomStore.IsCustom(from)) {
                    SlotDef back = CustomStore.DefAt(drag.m_gridPos.x, drag.m_gridPos.y);
                    if (back == null || !back.Allows(there)) {
                        player.Message(MessageHud.MessageType.Center, "$msg_cantplace", 0, null, false);
                        return;
                    }
                }
                if (from == player.GetInventory() && SlotTimer.TimeFor(def, drag) > 0f) {
                    SlotTimer.Equip(player, def, drag);
                    InventoryGuiPatches.EndDrag(gui);
                    return;
                }
            }
            if (mod == InventoryGrid.Modifier.Move && item != null && drag == null) {
                SlotTimer.Unequip(player, item, new Vector2i(-1, -1));
                return;
            }
            InventoryGuiPatches.SelectedItem.Invoke(gui, grid, item, pos, mod);
        }

        /// <summary>
        /// Places a stored def on its doll spot, or in the row at its row index, falling back to
        /// its store index; cells without a def are dead.
        /// </summary>
        private Placement CustomPlace(GridSkin.Cellv c) {
            Placement p = default(Placement);
            SlotDef def = CustomStore.DefAt(c.X, c.Y);
            int index = def == null ? -1 : CustomStore.IndexOf(def);
            if (index < 0) {
                p.Dead = true;
                return p;
            }
            int cols = CustomCols;
            int spot;
            float x, y;
            if (ModDoll.TryGetValue(def, out spot) && DollSpot(spot, _dollCols, out x, out y)) {
                p.X = x - PadX;
                p.Y = y - BodyTop;
            } else {
                int row;
                if (ModRow.TryGetValue(def, out row)) { index = row; }
                p.X = index % cols * Space;
                p.Y = CustomTop - BodyTop + index / cols * Space;
            }
            p.GhostSprite = SlotIcon(def);
            p.Ghost = p.GhostSprite != null ? null : GhostFor(def.Id, def.Title);
            p.GhostSize = 26f;
            return p;
        }

        /// <summary>
        /// Strings starting with "$" are localized when Localization exists; null becomes an empty
        /// string.
        /// </summary>
        private static string Say(string text) {
            if (string.IsNullOrEmpty(text) || text[0] != '$') { return text ?? ""; }
            Localization loc = Localization.instance;
            return loc != null ? loc.Localize(text) : text;
        }

        /// <summary>
        /// Looks up the plugin's display name from the BepInEx chainloader once per owner id,
        /// falling back to the id itself.
        /// </summary>
        private static string ModName(string owner) {
            if (string.IsNullOrEmpty(owner)) { return null; }
            string name;
            if (!ModNames.TryGetValue(owner, out name)) {
                BepInEx.PluginInfo info;
                name = Chainloader.PluginInfos.TryGetValue(owner, out info) ? info.Metadata.Name : owner;
                ModNames[owner] = name;
            }
            return name;
        }

        private Tip CustomTip(GridSkin.Cellv c) {
            Inventory inv = CustomStore.Inv;
            SlotDef def = CustomStore.DefAt(c.X, c.Y);
            if (inv == null || def == null) { return null; }
            ItemDrop.ItemData item = inv.GetItemAt(c.X, c.Y);
            if (item != null) {
                return Tips.ForItem(item, 1, false, c.X);
            }
            return Tips.Empty(Say(def.Title), string.IsNullOrEmpty(def.Hint) ? Loc.CustomSlotEmpty : Say(def.Hint),
                false, 1, null, Via(ModName(def.Owner), true));
        }

        /// <summary>
        /// Clones the game grid for the quiver, as BuildCustom does. Selection rejects dragged
        /// items that do not fit. A move-modifier click moves the item to the player's inventory
        /// and removes it from the quiver only if adding succeeded. Right click uses the item.
        /// </summary>
        private void BuildQuiver() {
            _qGrid = InventoryGuiPatches.CloneGrid(_gui);
            _qGrid.name = "LanlaNia_QuiverGrid";
            RectTransform rt = (RectTransform)_qGrid.transform;
            rt.SetParent(_gridHost, false);
            rt.anchorMin = new Vector2(0f, 1f);
            rt.anchorMax = new Vector2(0f, 1f);
            rt.pivot = new Vector2(0f, 1f);
            rt.anchoredPosition = Vector2.zero;
            rt.sizeDelta = new Vector2(560f, 350f);
            RectTransform root = _qGrid.m_gridRoot;
            RectTransform src = _gui.m_playerGrid.m_gridRoot;
            root.anchorMin = src.anchorMin;
            root.anchorMax = src.anchorMax;
            root.pivot = src.pivot;
            root.sizeDelta = src.sizeDelta;
            root.anchoredPosition = src.anchoredPosition;
            GridSkin.Detach(rt, _qGrid, true);
            InventoryGui gui = _gui;
            _qGrid.m_onSelected = (grid, item, pos, mod) => {
                ItemDrop.ItemData drag = DragRef(gui);
                if (drag != null && !Bbh.Fits(drag)) {
                    Player.m_localPlayer?.Message(MessageHud.MessageType.Center, "$msg_cantplace", 0, null, false);
                    return;
                }
                if (mod == InventoryGrid.Modifier.Move && item != null) {
                    Player player = Player.m_localPlayer;
                    if (player != null && player.GetInventory().AddItem(item)) {
                        grid.GetInventory().RemoveItem(item);
                    }
                    return;
                }
                InventoryGuiPatches.SelectedItem.Invoke(gui, grid, item, pos, mod);
            };
            _qGrid.m_onRightClick = (grid, item, pos) => {
                if (item != null) { Bbh.Use(item); }
            };
            _qSkin = new GridSkin(QuiverPlace, QuiverTip);
        }

        /// <summary>
        /// Only row 0 is used, and cells wrap at QuiverCols; with 10 columns, cell 11 sits at x 70
        /// in the second quiver row.
        /// </summary>
        private Placement QuiverPlace(GridSkin.Cellv c) {
            Placement p = default(Placement);
            if (c.Y != 0) {
                p.Dead = true;
                return p;
            }
            int cols = QuiverCols;
            p.X = c.X % cols * Space;
            p.Y = QuiverTop - BodyTop + c.X / cols * QuiverStep;
            p.Ghost = "arrow";
            p.GhostSize = 24f;
            p.Key = Bbh.Label(c.X);
            return p;
        }

        private Tip QuiverTip(GridSkin.Cellv c) {
            Inventory inv = _qInv;
            if (inv == null) { return null; }
            ItemDrop.ItemData item = inv.GetItemAt(c.X, c.Y);
            if (item != null) {
                return Tips.ForItem(item, 5, false, c.X);
            }
            return Tips.Empty(Loc.QuiverSlots + " " + (c.X + 1), Loc.EmptyQuiverCell, false, 4, null, "BowsBeforeHoes");
        }

        /// <summary>
        /// Reuses the game's armor tooltip. The tip is rebuilt only when that text changes and is
        /// versioned by text and language. Lines that ArmorRows parses become rows; otherwise the
        /// localized text is shown as rich text.
        /// </summary>
        private Tip ArmorTip() {
            InventoryGui gui = InventoryGui.instance;
            UITooltip tooltip = gui != null && gui.m_armor != null ? gui.m_armor.GetComponent<UITooltip>() : null;
            if (tooltip == null || string.IsNullOrEmpty(tooltip.m_text)) { return null; }
            if (tooltip.m_text != _armorText) {
                _armorText = tooltip.m_text;
                _armorTip.Reset(Localization.instance.Localize(string.IsNullOrEmpty(tooltip.m_topic) ? "$item_armor" : tooltip.m_topic),
                    _armorText.GetHashCode() ^ Loc.Stamp.GetHashCode());
                string text = Localization.instance.Localize(_armorText);
                if (!ArmorRows(_armorTip, text)) {
                    _armorTip.Rows.Clear();
                    _armorTip.Body = text;
                    _armorTip.RichText = true;
                }
            }
            return _armorTip;
        }

        /// <summary>
        /// Splits text on newlines. A line with a "&lt;pos=" tag becomes a label/value row split at
        /// that tag; other non-empty lines that are not only rule characters become uppercase
        /// headings. Returns true only when at least one label/value row was found.
        /// </summary>
        private static bool ArmorRows(Tip tip, string text) {
            int rows = 0;
            int start = 0;
            while (start <= text.Length) {
                int end = text.IndexOf('\n', start);
                if (end < 0) { end = text.Length; }
                string line = text.Substring(start, end - start);
                start = end + 1;
                int tab = line.IndexOf("<pos=", StringComparison.Ordinal);
                if (tab >= 0) {
                    int close = line.IndexOf('>', tab);
                    tip.AddRow(StripTags(line.Substring(0, tab)), StripTags(close < 0 ? "" : line.Substring(close + 1)), null);
                    rows++;
                } else {
                    string head = StripTags(line);
                    if (head.Length != 0 && head.Trim('─', '-', '—', ' ').Length != 0) {
                        tip.Rows.Add(new Tip.Row { Head = true, Label = head.ToUpperInvariant() });
                    }
                }
            }
            return rows > 0;
        }

        /// <summary>
        /// Removes everything between "&lt;" and "&gt;" and trims; text without "&lt;" is only
        /// trimmed.
        /// </summary>
        private static string StripTags(string s) {
            if (s.IndexOf('<') < 0) { return s.Trim(); }
            StringBuilder sb = new StringBuilder(s.Length);
            bool inTag = false;
            for (int i = 0; i < s.Length; i++) {
                char ch = s[i];
                if (ch == '<') {
                    inTag = true;
                } else if (ch == '>') {
                    inTag = false;
                } else if (!inTag) {
                    sb.Append(ch);
                }
            }
            return sb.ToString().Trim();
        }

        private Chip MakeChip(string icon, bool bar) {
            return MakeChip("chip_" + icon, Icons.Get(icon), Palette.Brass, bar);
        }

        /// <summary>
        /// Builds a 30-unit pill at header height. Bar chips get a 64 x 6 track with a gradient
        /// fill, and only bar chips start with the Max text visible.
        /// </summary>
        private Chip MakeChip(string name, Sprite icon, Color tint, bool bar) {
            Chip chip = new Chip();
            chip.Root = Ui.TR(_panel, name, 0f, 19f, 100f, 30f);
            chip.Bg = Ui.Panel(chip.Root, Skin.Sliced(30, Styles.Pill, -1), Styles.Pill, false);
            Ui.Icon(chip.Root, "i", icon, tint, 0f, 0.5f, 8f, 0f, 16f).preserveAspect = true;
            TextStyle label = TextStyles.ChipLabel;
            chip.Label = Ui.Label(chip.Root, "l", label, 0f, 32f, (30f - label.Size * 1.3f) * 0.5f + label.Baseline(1.3f), 120f, TextAlignmentOptions.TopLeft);
            if (bar) {
                chip.Track = Ui.Place(Ui.Node(chip.Root, "track"), 0f, 0.5f, 0f, 0f, 64f, 6f);
                Ui.Skinned(chip.Track, Skin.Box(64, 6, Styles.WeightTrack, -1), Styles.WeightTrack.Pad, false);
                chip.Fill = Ui.BL(chip.Track, "fill", 1f, 1f, 0f, 4f);
                Ui.Img(chip.Fill, Skin.HGradient(64, Palette.Hex(0xC99A2A, 1f), Palette.Gold), Color.white);
            }
            TextStyle value = TextStyles.ChipValue;
            chip.Value = Ui.Label(chip.Root, "v", value, 0f, 0f, (30f - value.Size * 1.3f) * 0.5f + value.Baseline(1.3f), 80f, TextAlignmentOptions.TopLeft);
            TextStyle max = TextStyles.ChipMax;
            chip.Max = Ui.Label(chip.Root, "m", max, 0f, 0f, (30f - max.Size * 1.3f) * 0.5f + max.Baseline(1.3f), 80f, TextAlignmentOptions.TopLeft);
            chip.Max.gameObject.SetActive(bar);
            return chip;
        }

        /// <summary>
        /// Lays parts out left to right and sizes the pill: icon area 32, label plus 8, track 72,
        /// value, max, then 12 padding, rounded up. With a label 40 wide, a value 20 wide and no
        /// track: 32 + 40 + 8 + 20 + 12 = 112. With no label, the value starts at 30.
        /// </summary>
        private void LayoutChip(Chip c, string label) {
            c.Label.text = label;
            float x = string.IsNullOrEmpty(label) ? 30f : 32f + Ui.Measure(c.Label, label).x + 8f;
            if (c.Track != null) {
                c.Track.anchoredPosition = new Vector2(x, 0f);
                x += 72f;
            }
            c.Value.rectTransform.anchoredPosition = new Vector2(x, c.Value.rectTransform.anchoredPosition.y);
            x += Ui.Measure(c.Value, c.Value.text).x;
            if (c.Max.gameObject.activeSelf) {
                c.Max.rectTransform.anchoredPosition = new Vector2(x, c.Max.rectTransform.anchoredPosition.y);
                x += Ui.Measure(c.Max, c.Max.text).x;
            }
            c.Width = Mathf.Ceil(x + 12f);
            c.Root.sizeDelta = new Vector2(c.Width, 30f);
        }

        /// <summary>
        /// Native stacking is used unless RunicStorage is on and not overridden.
        /// </summary>
        private static bool UseNativeStack {
            get { return !RunicStorage.On || Plugin.OverrideRunicStorage.Value; }
        }

        /// <summary>
        /// Runs a stack action only while the stack segment is visible, and returns whether it ran.
        /// </summary>
        public bool PadStack(int i) {
            if (!_rsSeg.Root.gameObject.activeInHierarchy) { return false; }
            RsClick(i);
            return true;
        }
        public void PadSort(int mode) { OnSort(mode); }
        /// <summary>
        /// Collects active, enabled segment buttons in header order.
        /// </summary>
        public void PadButtons(List<RectTransform> into) {
            PadAdd(_seg, into);
            PadAdd(_rsSeg, into);
            if (Ves.On) { PadAdd(_vesSeg, into); }
        }
        private static void PadAdd(Seg s, List<RectTransform> into) {
            if (!s.Root.gameObject.activeInHierarchy) { return; }
            for (int i = 0; i < s.Count; i++) {
                if (!s.ItemOff(i) && s.ItemRoot(i).gameObject.activeInHierarchy) {
                    into.Add(s.ItemRoot(i));
                }
            }
        }

        /// <summary>
        /// Index 0 quick stacks, 1 restocks and 2 consolidates. The first two require QuickStackOn.
        /// Each action prefers Stackers.Qss, then native stacking, then RunicStorage, and the move
        /// effect plays afterward.
        /// </summary>
        private void RsClick(int i) {
            Player player = Player.m_localPlayer;
            bool native = UseNativeStack;
            if (i < 2 && !Plugin.QuickStackOn) { return; }
            switch (i) {
                case 0:
                    if (Stackers.Qss) {
                        Stackers.QssQuickStack(player);
                    } else if (native) {
                        Stack.QuickStack(player);
                    } else {
                        RunicStorage.QuickStack();
                    }
                    break;
                case 1:
                    if (Stackers.Qss) {
                        Stackers.QssRestock(player);
                    } else if (native) {
                        Stack.Restock(player);
                    } else {
                        RunicStorage.Restock();
                    }
                    break;
                default:
                    if (native) {
                        Stack.Consolidate(player);
                    } else {
                        RunicStorage.Consolidate();
                    }
                    break;
            }
            _gui.m_moveItemEffects.Create(_gui.transform.position, Quaternion.identity, null, 1f, -1, default(ZDOID));
        }

        private Tip RsTipFor(int i) {
            switch (i) {
                case 0: return RsTip(_quickStackTip, Loc.RsQuickStack, Loc.RsQuickStackTip, "QuickStack", true);
                case 1: return RsTip(_restockTip, Loc.RsRestock, Loc.RsRestockTip, "Restock", true);
                default: return RsTip(_consolidateTip, Loc.RsConsolidate, Loc.RsConsolidateTip, "Consolidate", false);
            }
        }

        /// <summary>
        /// Tip cached by a version that packs the title, the key binding and four flags, so it is
        /// rebuilt only on change. When blocked, the warning gives the first reason in order: quick
        /// stack off, pov lock, then the server policy.
        /// </summary>
        private static Tip RsTip(Tip cache, string title, string body, string key, bool chests) {
            bool native = UseNativeStack;
            string runicKey = native ? null : RunicStorage.Key(key);
            bool blocked = chests && !Plugin.QuickStackOn;
            int version = ((((title.GetHashCode() * 31 + (runicKey != null ? runicKey.GetHashCode() : 0)) * 2
                + (native ? 1 : 0)) * 2 + (blocked ? 1 : 0)) * 2 + (Pov.StackLocked ? 1 : 0)) * 2
                + (Plugin.QuickStack.Value ? 1 : 0);
            if (cache.Version == version) { return cache; }
            Tip tip = cache.Reset(title, version);
            tip.Body = body;
            if (runicKey != null) { tip.AddKey(runicKey, title); }
            tip.Source = chests && Stackers.Qss ? "Quick Stack Store" : native ? null : "RunicStorage";
            if (blocked) {
                tip.Warn = !Plugin.QuickStack.Value ? Loc.QuickStackOffTip
                    : Pov.StackLocked ? Loc.WhyPovStack
                    : Net.Policy.State == Net.Policy.Mode.NoMod ? Loc.NoModBlocked : Loc.ServerBlocked;
            }
            return tip;
        }

        private void LayoutFooter() {
            _rsCaption.gameObject.SetActive(false);
        }

        /// <summary>
        /// Tip versioned by key binding and language.
        /// </summary>
        private Tip VesTip() {
            string key = Ves.KeyName;
            int version = (key != null ? key.GetHashCode() : 0) ^ Loc.Stamp.GetHashCode();
            if (_vesTip.Version == version) { return _vesTip; }
            Tip tip = _vesTip.Reset(Loc.VesEnchant, version);
            tip.Body = Loc.VesEnchantTip;
            if (key != null) { tip.AddKey(key, Loc.VesEnchant); }
            tip.Source = "Valheim Enchantment System";
            return tip;
        }

        /// <summary>
        /// Places header parts right to left: plates ranked 300 and up, weight, plates 100-299,
        /// armor, purse, then lower ranks. The sort segment wraps under the title when even its
        /// icon-only width does not fit beside the left-hand parts, and drops its labels when its
        /// full width does not fit its room. _wGoal lets the layout target the final width while
        /// the doll animates. The header drop snaps on first layout or while hidden; otherwise
        /// TickHeader animates it.
        /// </summary>
        private void LayoutHeader() {
            float rsX = PadX + Ui.Measure(_title, _title.text).x + 16f;
            float leftEnd = rsX + _rsSeg.Width + (Ves.On ? _vesSeg.Width + 8f : 0f);
            float right = -PadX;
            right = PlaceChips(right, 300, int.MaxValue);
            _weight.Root.anchoredPosition = new Vector2(right, _weight.Root.anchoredPosition.y);
            right -= _weight.Width + 8f;
            right = PlaceChips(right, 100, 300);
            _armor.Root.anchoredPosition = new Vector2(right, _armor.Root.anchoredPosition.y);
            right -= _armor.Width + 8f;
            right = PlacePurse(right);
            right = PlaceChips(right, int.MinValue, 100);
            right -= 2f;
            float w = _wGoal < float.MaxValue ? _wGoal : W;
            float room = w + right - leftEnd - 12f;
            float wrapRoom = w - 44f - (leftEnd - rsX) - 12f;
            bool wrap = _segIconW > room;
            bool icons = wrap ? _segFullW > wrapRoom : _segFullW > room;
            if (icons != _segIcons) {
                _segIcons = icons;
                _seg.SetLabels(new[] { Loc.SortName, Loc.SortWeight, Loc.SortCategory }, icons);
            }
            _segA = new Vector2(right, -PadTop);
            _segB = new Vector2(-PadX, -58f);
            _rsA = new Vector2(rsX, -PadTop);
            _rsB = new Vector2(PadX, -(PadTop + HeaderWrap));
            _hdyGoal = wrap ? HeaderWrap : 0f;
            if (!_hdrInit || !_panel.gameObject.activeInHierarchy) {
                _hdrInit = true;
                if (_hdy != _hdyGoal) {
                    _hdy = _hdyGoal;
                    Reflow();
                }
            }
            PlaceHeaderMovers();
        }

        /// <summary>
        /// Blends the segment positions by a smoothstep of the header drop; separators are refitted
        /// every 16th frame.
        /// </summary>
        private void PlaceHeaderMovers() {
            float t = _hdy / HeaderWrap;
            t = t * t * (3f - 2f * t);
            Vector2 rs = Vector2.Lerp(_rsA, _rsB, t);
            _seg.Root.anchoredPosition = Vector2.Lerp(_segA, _segB, t);
            if ((Time.frameCount & 15) == 0) {
                _seg.FitSeps();
            }
            _rsSeg.Root.anchoredPosition = rs;
            _vesSeg.Root.anchoredPosition = new Vector2(rs.x + _rsSeg.Width + 8f, rs.y);
        }

        /// <summary>
        /// Moves the drop by HeaderWrap per 0.26 seconds, with frame time capped at 1/30 so a long
        /// frame cannot jump it, and reflows the body each step.
        /// </summary>
        private void TickHeader() {
            if (_hdy == _hdyGoal) { return; }
            _hdy = Mathf.MoveTowards(_hdy, _hdyGoal, Mathf.Min(Time.unscaledDeltaTime, 1f / 30f) * HeaderWrap / 0.26f);
            Reflow();
            PlaceHeaderMovers();
        }

        /// <summary>
        /// Re-places every body element after BodyTop moves; returns early until the toggle, trash
        /// and quick title exist.
        /// </summary>
        private void Reflow() {
            if (_dollBtn == null || _trash == null || _quickTitle == null) { return; }
            _gridHost.anchoredPosition = new Vector2(PadX, -BodyTop);
            PlaceStats();
            PlaceFootLabels();
            PlaceDoll();
            PlaceTrash();
            _panel.sizeDelta = new Vector2(W, PanelH);
            _gui.m_player.sizeDelta = new Vector2(W * Scale, PanelH * Scale);
        }

        /// <summary>
        /// Plates are sorted by ascending rank, so walking backwards puts the highest rank
        /// rightmost within each band.
        /// </summary>
        private float PlaceChips(float right, int from, int to) {
            for (int i = _plates.Count - 1; i >= 0; i--) {
                PlateChip p = _plates[i];
                if (p.Rank >= from && p.Rank < to && p.Chip.Root.gameObject.activeSelf) {
                    p.Chip.Root.anchoredPosition = new Vector2(right, p.Chip.Root.anchoredPosition.y);
                    right -= p.Chip.Width + 8f;
                }
            }
            return right;
        }

        /// <summary>
        /// Mirrors the plates every frame. It rescans when the child count changes, shows chips
        /// only for active sources, hides each source by zeroing its scale after saving it, and
        /// copies icon and text. Any visible change re-lays the header.
        /// </summary>
        private void SyncPlates(RectTransform player) {
            if (player.childCount != _plateKids) {
                ScanPlates(player);
            }
            bool changed = false;
            for (int i = 0; i < _plates.Count; i++) {
                PlateChip p = _plates[i];
                bool shown = p.Src != null && p.Src.gameObject.activeSelf;
                GameObject go = p.Chip.Root.gameObject;
                if (go.activeSelf != shown) {
                    go.SetActive(shown);
                    changed = true;
                }
                if (!shown) { continue; }
                if (p.Src.localScale != Vector3.zero) {
                    p.Scale = p.Src.localScale;
                    p.Src.localScale = Vector3.zero;
                }
                if (p.SrcIcon != null && p.Icon.sprite != p.SrcIcon.sprite) {
                    p.Icon.sprite = p.SrcIcon.sprite;
                }
                string text = p.SrcText != null ? p.SrcText.text : "";
                if (text != p.Shown) {
                    p.Shown = text;
                    p.Chip.Value.text = text;
                    LayoutChip(p.Chip, null);
                    changed = true;
                }
            }
            if (changed) {
                LayoutHeader();
            }
        }

        /// <summary>
        /// Drops chips whose source is gone, then adds chips for untracked children that are the
        /// synergy plate or carry the prefix with a number of up to four characters (a suffix "120"
        /// gives rank 120). The icon prefers an image named with "icon", skipping the root and
        /// anything under the text. The tip component is found by type name, and its assembly name
        /// becomes the source. New chips trigger a rank sort and a header layout.
        /// </summary>
        private void ScanPlates(RectTransform player) {
            _plateKids = player.childCount;
            for (int i = _plates.Count - 1; i >= 0; i--) {
                if (_plates[i].Src == null) {
                    UnityEngine.Object.Destroy(_plates[i].Chip.Root.gameObject);
                    _plates.RemoveAt(i);
                }
            }
            bool added = false;
            for (int i = 0; i < player.childCount; i++) {
                Transform child = player.GetChild(i);
                string name = child.name;
                bool synergy = name == SynergyPlate;
                int rank = SynergyRank;
                if (Tracked(child)) { continue; }
                if (!synergy && !(name.StartsWith(PlatePrefix, StringComparison.Ordinal)
                    && int.TryParse(name.Substring(PlatePrefix.Length, Math.Min(4, name.Length - PlatePrefix.Length)), out rank))) {
                    continue;
                }
                TMP_Text text = child.GetComponentInChildren<TMP_Text>(true);
                Image icon = null;
                foreach (Image img in child.GetComponentsInChildren<Image>(true)) {
                    if (img.transform == child) { continue; }
                    if (text != null && img.transform.IsChildOf(text.transform)) { continue; }
                    if (img.sprite == null) { continue; }
                    if (icon == null || img.name.IndexOf("icon", StringComparison.Ordinal) >= 0
                        || icon.name.IndexOf("icon", StringComparison.Ordinal) < 0) {
                        icon = img;
                    }
                }
                MonoBehaviour tipComp = null;
                foreach (MonoBehaviour mb in child.GetComponents<MonoBehaviour>()) {
                    if (mb != null && mb.GetType().Name == "PlateTip") {
                        tipComp = mb;
                    }
                }
                PlateChip p = new PlateChip {
                    Src = child, SrcIcon = icon, SrcText = text, TipComp = tipComp,
                    Scale = child.localScale, Rank = rank, Hover = synergy ? child.gameObject : null
                };
                p.Chip = MakeChip("plate_" + (synergy ? "synergy" : name.Substring(PlatePrefix.Length)),
                    icon != null ? icon.sprite : null, Color.white, false);
                p.Icon = p.Chip.Root.Find("i").GetComponent<Image>();
                p.Source = tipComp != null ? tipComp.GetType().Assembly.GetName().Name : synergy ? "Jewelcrafting" : null;
                p.Chip.Max.gameObject.SetActive(false);
                Ui.Img(Ui.Stretch(p.Chip.Root, "hit", 0f), null, Palette.Clear).raycastTarget = true;
                UIInputHandler input = p.Chip.Root.gameObject.AddComponent<UIInputHandler>();
                RectTransform root = p.Chip.Root;
                if (synergy) {
                    input.m_onPointerEnter = x => {
                        // Forwards the hover to the source plate so it builds its view, then shows
                        // that view in the tooltip when the setting is on.
                        ExecuteEvents.Execute<IPointerEnterHandler>(p.Hover, new PointerEventData(EventSystem.current), ExecuteEvents.pointerEnterHandler);
                        GameObject view = Plugin.TooltipPlates.Value ? PlateView(p.Hover) : null;
                        if (view != null) {
                            Harvest.Mute(view, true);
                            Tooltip.Show(root, () => Harvest.Plate(p.Tip, view, Loc.TipSynergy, "Jewelcrafting"), false);
                        }
                    };
                    input.m_onPointerExit = x => {
                        ExecuteEvents.Execute<IPointerExitHandler>(p.Hover, new PointerEventData(EventSystem.current), ExecuteEvents.pointerExitHandler);
                        Harvest.Mute(PlateView(p.Hover), false);
                        Tooltip.Exit(root);
                    };
                } else {
                    input.m_onPointerEnter = x => Tooltip.Show(root, () => PlateTip(p), false);
                    input.m_onPointerExit = x => Tooltip.Exit(root);
                }
                LayoutChip(p.Chip, null);
                _plates.Add(p);
                added = true;
            }
            if (!added) { return; }
            // Ties in rank are ordered by source name, ordinally.
            _plates.Sort((a, b) => a.Rank != b.Rank ? a.Rank.CompareTo(b.Rank) : string.CompareOrdinal(a.Src.name, b.Src.name));
            LayoutHeader();
        }

        private bool Tracked(Transform t) {
            for (int i = 0; i < _plates.Count; i++) {
                if (_plates[i].Src == t) { return true; }
            }
            return false;
        }

        /// <summary>
        /// Title from the tip component's Topic field, otherwise the shown text; body from its Text
        /// field.
        /// </summary>
        private static Tip PlateTip(PlateChip p) {
            string topic = PlateField(p.TipComp, "Topic");
            string text = PlateField(p.TipComp, "Text");
            string title = !string.IsNullOrEmpty(topic) ? topic : p.Shown ?? "";
            Tip tip = Tips.Text(p.Tip, title, text);
            tip.Source = p.Source;
            return tip;
        }

        /// <summary>
        /// Reads the view object, through reflection, from the first component with that type name.
        /// </summary>
        private static GameObject PlateView(GameObject plate) {
            if (plate == null) { return null; }
            foreach (MonoBehaviour mb in plate.GetComponents<MonoBehaviour>()) {
                if (mb == null || mb.GetType().Name != "DisplaySynergyView") { continue; }
                FieldInfo f = AccessTools.Field(mb.GetType(), "synergyView");
                return f != null ? f.GetValue(mb) as GameObject : null;
            }
            return null;
        }

        private static string PlateField(MonoBehaviour c, string name) {
            if (c == null) { return null; }
            FieldInfo f = AccessTools.Field(c.GetType(), name);
            return f != null ? f.GetValue(c) as string : null;
        }

        /// <summary>
        /// Restores each hidden source's scale, using one when the saved scale was zero.
        /// </summary>
        private void ReleasePlates() {
            for (int i = 0; i < _plates.Count; i++) {
                PlateChip p = _plates[i];
                if (p.Src != null && p.Src.localScale == Vector3.zero) {
                    p.Src.localScale = p.Scale == Vector3.zero ? Vector3.one : p.Scale;
                }
            }
        }

        /// <summary>
        /// Refreshes every text for a new language. The sort segment is measured with labels and
        /// icon-only before its labels are restored. The last armor and weight are cleared so the
        /// next footer refresh re-renders them with the new text.
        /// </summary>
        private void Relocalize() {
            _title.text = Loc.Inventory;
            _eqTitle.text = Loc.Equipment;
            _eqNames[0] = Loc.Head;
            _eqNames[1] = Loc.Cape;
            _eqNames[2] = Loc.Chest;
            _eqNames[3] = Loc.Belt;
            _eqNames[4] = Loc.Legs;
            _eqNames[5] = Loc.Trinket;
            _eqNames[6] = Loc.Quiver;
            _eqNames[7] = Loc.Charm;
            _eqNames[8] = Loc.Backpack;
            _eqNames[9] = Loc.Ring;
            _eqNames[10] = Loc.Ring;
            _eqNames[11] = Loc.Neck;
            _eqNames[12] = Loc.Finger;
            _quickTitle.text = Loc.QuickSlots;
            _actTitle.text = PovMode ? Loc.PovTools : Loc.ActionSlots;
            LayoutFooter();
            _footStats.gameObject.SetActive(true);
            _quiverTitle.text = Loc.QuiverSlots;
            PovTitles();
            _customTitle.text = Loc.CustomSlots;
            _seg.SetLabels(new[] { Loc.SortName, Loc.SortWeight, Loc.SortCategory }, false);
            _segFullW = _seg.Width;
            _seg.SetLabels(new[] { Loc.SortName, Loc.SortWeight, Loc.SortCategory }, true);
            _segIconW = _seg.Width;
            _seg.SetLabels(new[] { Loc.SortName, Loc.SortWeight, Loc.SortCategory }, false);
            _segIcons = false;
            _lastArmor = -1;
            _lastW = -1;
            LayoutChip(_armor, Loc.Armor);
            LayoutChip(_weight, Loc.Weight);
            LayoutHeader();
        }

        /// <summary>
        /// Fit is floor(min(1, AvailH / need, WidthFit) * 1000) / 1000, where need = Top + PanelH +
        /// 16. With AvailH 900 and PanelH 940, 900 / 988 gives 0.910. Skipped while DockExtra is
        /// positive.
        /// </summary>
        private static void Refit() {
            if (DockExtra > 0f) { return; }
            float need = Top + PanelH + 16f;
            float fit = Mathf.Floor(Mathf.Min(Mathf.Min(1f, AvailH / need), WidthFit) * 1000f) / 1000f;
            if (Fit != fit) { Fit = fit; }
        }

        /// <summary>
        /// Reads the parent size, refits when applied, and rescales Root only when the size or
        /// scale changed; Root covers the parent in unscaled units.
        /// </summary>
        private void SyncSize(RectTransform parent) {
            Vector2 size = parent.rect.size;
            ParentSize = size;
            if (_applied) {
                Refit();
            }
            float s = Scale;
            if (size == _lastSize && s == _lastScale) { return; }
            _lastSize = size;
            _lastScale = s;
            Root.localScale = new Vector3(s, s, 1f);
            Root.sizeDelta = size / s;
            if (_applied) {
                _gui.m_player.anchoredPosition = new Vector2(Left * s, -Top * s);
                _gui.m_player.sizeDelta = new Vector2(W * s, PanelH * s);
            }
        }

        /// <summary>
        /// Attaches (on) or restores (off) the game grid, once per change and only after
        /// construction. On: hides the listed active children of m_player, reparents the grid to
        /// the host's top-left and sizes m_player to the panel; Adopted -1 makes the skin adopt
        /// again. Off: reverses each step from the saved values, calls SetInventorySize with the
        /// inventory height, restores plate scales and releases the skin.
        /// </summary>
        public void Apply(bool on) {
            if (!_built || _applied == on) { return; }
            _applied = on;
            _panel.gameObject.SetActive(on);
            RectTransform player = _gui.m_player;
            GridSkin.Detach(_grid, _gui.m_playerGrid, on);
            if (on) {
                _hidden.Clear();
                for (int i = 0; i < Hidden.Length; i++) {
                    Transform t = player.Find(Hidden[i]);
                    if (t != null && t.gameObject.activeSelf) {
                        t.gameObject.SetActive(false);
                        _hidden.Add(t.gameObject);
                    }
                }
                _grid.SetParent(_gridHost, false);
                _grid.anchorMin = new Vector2(0f, 1f);
                _grid.anchorMax = new Vector2(0f, 1f);
                _grid.pivot = new Vector2(0f, 1f);
                _grid.anchoredPosition = Vector2.zero;
                _grid.sizeDelta = new Vector2(560f, 350f);
                player.anchoredPosition = new Vector2(Left * Scale, -Top * Scale);
                player.sizeDelta = new Vector2(W * Scale, PanelH * Scale);
                _skin.Adopted = -1;
                return;
            }
            for (int i = 0; i < _hidden.Count; i++) {
                _hidden[i].SetActive(true);
            }
            _hidden.Clear();
            _grid.SetParent(_gridParent, false);
            _grid.SetSiblingIndex(_gridIndex);
            _grid.anchorMin = _gridMin;
            _grid.anchorMax = _gridMax;
            _grid.pivot = _gridPivot;
            _grid.offsetMin = _gridOffMin;
            _grid.offsetMax = _gridOffMax;
            player.anchoredPosition = _playerPos;
            player.sizeDelta = _playerSize;
            Player local = Player.m_localPlayer;
            if (local != null) {
                _gui.SetInventorySize(local.GetInventory().GetHeight());
            }
            ReleasePlates();
            _skin.Release();
        }

        /// <summary>
        /// Sorts only when a player exists, the plugin is active, pov mode does not lock sorting
        /// and Slots.Draw accepts the inventory.
        /// </summary>
        private void OnSort(int mode) {
            Player player = Player.m_localPlayer;
            if (player == null || !Plugin.Active) { return; }
            if (Pov.SortLocked) {
                player.Message(MessageHud.MessageType.TopLeft, Loc.WhyPovSort, 0, null, false);
                return;
            }
            Inventory inv = player.GetInventory();
            if (!Slots.Draw(inv)) { return; }
            Slots.SortPlayer(inv, mode, Plugin.SortHotbar.Value);
            _gui.m_moveItemEffects.Create(_gui.transform.position, Quaternion.identity, null, 1f, -1, default(ZDOID));
        }

        /// <summary>
        /// Ignored while typing or capturing keys; the first of the three keys found pressed wins.
        /// </summary>
        private void TickSortKeys() {
            if (CraftView.Typing || SettingsView.Capturing) { return; }
            for (int i = 0; i < 3; i++) {
                if (Plugin.Pressed(Plugin.SortKeys[i].Value)) {
                    OnSort(i);
                    return;
                }
            }
        }

        public Rect ScreenFrame() {
            return _panel == null ? Rect.zero : FrameOf(_panel);
        }

        /// <summary>
        /// Screen rect from world corners 0 and 2 with a null camera, ordered by min and max.
        /// </summary>
        public static Rect FrameOf(RectTransform rt) {
            if (rt == null) { return Rect.zero; }
            rt.GetWorldCorners(Corners);
            Vector2 a = RectTransformUtility.WorldToScreenPoint(null, Corners[0]);
            Vector2 b = RectTransformUtility.WorldToScreenPoint(null, Corners[2]);
            return Rect.MinMaxRect(Mathf.Min(a.x, b.x), Mathf.Min(a.y, b.y), Mathf.Max(a.x, b.x), Mathf.Max(a.y, b.y));
        }

        /// <summary>
        /// A group counts as shown while its union has width and was refreshed within the last
        /// three frames.
        /// </summary>
        public static bool RightShown(int group) {
            return RightUnions[group].width > 0f && Time.frameCount - RightSeen[group] <= 3;
        }

        public static bool RightIsGhost(int group) {
            return RightGhost[group];
        }

        private static Prefs.Elem GroupElem(int group) {
            switch (group) {
                case GroupCraft: return Prefs.Craft;
                case GroupTabs: return Prefs.Tabs;
                default: return Prefs.Container;
            }
        }

        /// <summary>
        /// Moves a placed element toward its saved screen position. The target top-left is clamped
        /// on screen and compared with the frame's top-left, with the slide converted to pixels;
        /// the difference is added to off in panel units, where units is panel units per pixel.
        /// Differences under about 1.2 pixels are ignored, and an unplaced element resets off.
        /// </summary>
        internal static void Follow(Prefs.Elem e, Rect f, float units, float slide, ref Vector2 off) {
            if (!Plugin.Active || f.width < 4f || !e.Placed) {
                if (!e.Placed) { off = Vector2.zero; }
                return;
            }
            Vector2 want;
            e.Resolve(out want);
            want.x = Mathf.Clamp(want.x, 0f, Mathf.Max(0f, Screen.width - f.width));
            want.y = Mathf.Clamp(want.y, Mathf.Min(f.height, Screen.height), Screen.height);
            Vector2 delta = want - new Vector2(f.xMin, f.yMax + (units > 0f ? slide / units : 0f));
            if (delta.sqrMagnitude < 1.5f) { return; }
            off += delta * units;
        }

        /// <summary>
        /// Follows the panel's own placement first. Then, for each group, it takes this frame's
        /// registered rects, builds their screen union and follows it using the widest element's
        /// scale. With no rects, the container group can use a ghost rect next to the panel;
        /// unplaced groups reset their offset.
        /// </summary>
        private void TickWindows() {
            Rect frame = FrameOf(_panel);
            if (_panel.gameObject.activeInHierarchy && frame.width > 0f) {
                Follow(Prefs.Inventory, frame, _panel.rect.width * Mathf.Abs(_panel.localScale.x) / frame.width, SlideY, ref WinOff);
            }
            float units = frame.width > 0f ? _panel.rect.width * Mathf.Abs(_panel.localScale.x) / frame.width : 0f;
            for (int g = 0; g < RightAdding.Length; g++) {
                RightNow.Clear();
                RightNow.AddRange(RightAdding[g]);
                RightAdding[g].Clear();
                RectTransform widest = null;
                Rect union = Rect.zero;
                bool any = false;
                for (int i = 0; i < RightNow.Count; i++) {
                    RectTransform rt = RightNow[i];
                    if (rt == null || !rt.gameObject.activeInHierarchy) { continue; }
                    Rect r = FrameOf(rt);
                    union = any ? Rect.MinMaxRect(Mathf.Min(union.xMin, r.xMin), Mathf.Min(union.yMin, r.yMin),
                        Mathf.Max(union.xMax, r.xMax), Mathf.Max(union.yMax, r.yMax)) : r;
                    any = true;
                    if (widest == null || rt.rect.width > widest.rect.width) {
                        widest = rt;
                    }
                }
                Prefs.Elem elem = GroupElem(g);
                RightGhost[g] = false;
                if (any) {
                    RightUnions[g] = union;
                    RightSeen[g] = Time.frameCount;
                    Rect wf = FrameOf(widest);
                    Follow(elem, union, widest.rect.width * Mathf.Abs(widest.localScale.x) / Mathf.Max(1f, wf.width), RightSlide[g], ref RightOffs[g]);
                } else if (g == GroupChest && GhostWanted && units > 0f) {
                    // Ghost rect converted from panel units to pixels: the right edge comes from
                    // RightEdgeX and the group's offset less ChestShift, the top from Top, the
                    // slide and the offset.
                    float right = Screen.width + RightEdgeX / units;
                    float top = Screen.height + (-Top - SlideY) / units + RightOffs[g].y / units;
                    float x = right + (RightOffs[g].x - ChestShift) / units;
                    Rect ghost = Rect.MinMaxRect(x - GhostSize.x / units, top - GhostSize.y / units, x, top);
                    RightUnions[g] = ghost;
                    RightSeen[g] = Time.frameCount;
                    RightGhost[g] = true;
                    Follow(elem, ghost, units, SlideY, ref RightOffs[g]);
                } else if (!elem.Placed) {
                    RightOffs[g] = Vector2.zero;
                }
            }
        }

        /// <summary>
        /// Per-frame entry point. Opening eases out and closing eases in, at 4.5 and 6 per second;
        /// opening from fully closed starts 12 units lower. The rest runs only while open and
        /// applied: button enabled states, centring, windows, panel position, then Sync.
        /// </summary>
        public void Tick(bool open) {
            SyncSize((RectTransform)_gui.m_inventoryRoot);
            if (open) {
                TickSortKeys();
            }
            if (open != _lastOpen) {
                _lastOpen = open;
                _anim = Ui.Flip(_anim, open);
                if (open && _anim <= 0f) {
                    SlideY = 12f;
                    TickShift();
                    // -44 is -Top - 12, the full slide offset.
                    _panel.anchoredPosition = new Vector2(LeftNow, -44f + WinOff.y);
                }
            }
            float goal = open ? 1f : 0f;
            if (_anim != goal) {
                _anim = Mathf.MoveTowards(_anim, goal, Time.unscaledDeltaTime * (open ? 4.5f : 6f));
                float eased = open ? 1f - (1f - _anim) * (1f - _anim) : _anim * _anim;
                _group.alpha = eased;
                SlideY = (1f - eased) * 12f;
                _panel.anchoredPosition = new Vector2(LeftNow, -Top - SlideY + WinOff.y);
            }
            if (!open || !_applied) { return; }
            bool sortOn = !Pov.SortLocked;
            if (sortOn != _sortOn) {
                _sortOn = sortOn;
                for (int i = 0; i < 3; i++) {
                    _seg.SetEnabled(i, sortOn);
                }
            }
            bool canStack = Plugin.QuickStackOn;
            if (_rsStamp != Net.Policy.Stamp || canStack != _rsCan) {
                _rsStamp = Net.Policy.Stamp;
                _rsCan = canStack;
                _rsSeg.SetEnabled(0, canStack);
                _rsSeg.SetEnabled(1, canStack);
            }
            if (Ves.On) {
                bool visible = Ves.Visible;
                if (visible != _vesOn) {
                    _vesOn = visible;
                    _vesSeg.SetOn(visible ? 0 : -1);
                }
            }
            TickShift();
            TickWindows();
            Vector2 pos = new Vector2(LeftNow, -Top - SlideY + WinOff.y);
            if (_panel.anchoredPosition != pos) {
                _panel.anchoredPosition = pos;
            }
            Player player = Player.m_localPlayer;
            if (player == null) { return; }
            Sync(player);
        }

        /// <summary>
        /// One-time fill of the game grid and layout before the first open, once Slots.Draw accepts
        /// the inventory.
        /// </summary>
        public void Warm(Player player) {
            if (_warmed || !_applied || player == null) { return; }
            Inventory inv = player.GetInventory();
            AzuModel.Tick(player);
            if (!Slots.Draw(inv)) { return; }
            _warmed = true;
            _gui.m_playerGrid.UpdateInventory(inv, player, null);
            Sync(player);
        }

        /// <summary>
        /// Main layout sync. It projects cells under Slots.Azu, relocalizes on a language change,
        /// mirrors plates, refits and advances the doll animation. A key packed from slot counts
        /// and settings, together with quiver and compact state, decides whether rows, doll columns
        /// and labels are recomputed, after which the skin adopts anew. Key labels, extra rows,
        /// capacity, sub-grids and, every 15 frames, footer stats and chips follow.
        /// </summary>
        private void Sync(Player player) {
            Inventory inv = player.GetInventory();
            AzuModel.Tick(player);
            if (Slots.Azu) {
                AzuModel.Evict(player);
                AzuLayout.Project(player, _gui.m_playerGrid);
                TopAlign(_gui.m_playerGrid.m_gridRoot);
            }
            if (!Slots.Draw(inv)) { return; }
            string lang = Loc.Stamp;
            if (lang != _lang) {
                _lang = lang;
                Relocalize();
            }
            RectTransform playerRt = _gui.m_player;
            SyncPlates(playerRt);
            if (DockExtra != _dockExtra) {
                _dockExtra = DockExtra;
                _panel.sizeDelta = new Vector2(W, PanelH);
            }
            Refit();
            Vector2 size = new Vector2(W * Scale, PanelH * Scale);
            if (playerRt.sizeDelta != size) {
                playerRt.sizeDelta = size;
            }
            _h = inv.GetHeight();
            bool labels = Plugin.SlotLabels.Value;
            bool equip = Plugin.Equipment.Value;
            if (_dollT < 0f) {
                _dollT = equip ? 1f : 0f;
            }
            float dollGoal = equip ? 1f : 0f;
            if (_dollT != dollGoal) {
                _dollT = Mathf.MoveTowards(_dollT, dollGoal, Mathf.Min(Time.unscaledDeltaTime, 1f / 30f) / DollAnim);
            }
            bool doll = equip || _dollT > 0f;
            // Flags sit in separate high bits, while counts and versions are mixed in with
            // multipliers.
            int key = Slots.EquipKey + Slots.QuickCount * 4096 + Slots.ActionCount * 65536 + (Slots.KeyCount << 20)
                + (Slots.WalletOn ? 4194304 : 0) + (Plugin.Trash.Value ? 8388608 : 0) + (labels ? 16777216 : 0)
                + (doll ? 33554432 : 0) + AzuModel.Version * 7919 + DollWant * 104729 + MaxDollCols * 13
                + (int)Plugin.ModSlotsPlace.Value * 3 + (PovMode && AzuModel.AnyKey ? 67108864 : 0);
            bool quiver = QuiverRow;
            int mainRows = Slots.MainRows(inv);
            bool compact = doll && mainRows >= 5 && Slots.QuickCount <= 3 && !quiver;
            if (key != _eqCount || quiver != _quiverShown || compact != _compact || compact && mainRows != _mainRows) {
                _eqCount = key;
                _quiverShown = quiver;
                _compact = compact;
                _mainRows = mainRows;
                _quickN = Slots.QuickCount;
                _actionN = PovMode ? AzuModel.ToolCount : Slots.ActionCount;
                _arrowN = PovMode ? AzuModel.ArrowCount : 0;
                _keysN = PovMode && AzuModel.AnyKey ? AzuModel.KeyCount : 0;
                _actTitle.text = PovMode ? Loc.PovTools : Loc.ActionSlots;
                _quiverTitle.text = Loc.QuiverSlots;
                _keysOn = Slots.KeysOn;
                _keyN = Slots.KeyCount;
                _walletOn = Slots.WalletOn;
                _labels = labels;
                _doll = doll;
                // Columns are computed first because _dollW, Alloc and ring placement depend on
                // them.
                _dollCols = DollColsFor(DollWant);
                _dollW = _dollCols * Space - 6;
                int rings = PovMode ? AzuModel.RingCount : 0;
                _ringDoll = 0;
                if (RingsToDoll && doll && rings > 0) {
                    Alloc(_dollCols);
                    _ringDoll = _placedR;
                }
                _ringsN = _ringDoll > 0 ? 0 : rings;
                _povRows = (_arrowN > 0 ? 1 : 0) + (_keysN > 0 ? 1 : 0) + (_ringsN > 0 ? 1 : 0);
                PovTitles();
                _actionRow = _actionN > 0;
                // A food row is kept for quick slots outside compact mode, or for the trash when
                // there is no action row.
                _foodRow = !compact && _quickN > 0 || !_actionRow && Plugin.Trash.Value;
                _footRows = (_foodRow ? 1 : 0) + (_actionRow ? 1 : 0) + _povRows;
                _quickTitle.gameObject.SetActive(labels && !compact && _quickN > 0);
                _actTitle.gameObject.SetActive(labels && _actionRow);
                PlaceFootLabels();
                PlaceStats();
                _keyVersion = -1;
                _dollShown = -2f;
                _fadeKey = -1;
                PlaceTrash();
                PlaceDoll();
                _quiverTitle.gameObject.SetActive(labels && quiver);
                PlacePovTitles(labels);
                _panel.sizeDelta = new Vector2(W, PanelH);
                // Releasing the skin makes the Stale check below re-adopt with the new placements.
                if (_skin.Adopted >= 0) {
                    _skin.Release();
                }
            }
            List<InventoryElement> elements = GridSkin.ElementsOf(_gui.m_playerGrid);
            if (_skin.Stale(elements)) {
                _skin.Adopt(_gui.m_playerGrid, inv.GetWidth(), _h);
            }
            if (_dollT != _dollShown) {
                AnimateDoll(equip);
            }
            TickHeader();
            _seg.Snap();
            if (_keyVersion != Plugin.KeyVersion) {
                _keyVersion = Plugin.KeyVersion;
                PlaceTrash();
                bool show = Plugin.SlotKeys.Value;
                // The same quick row as in Place: one below the equipment row.
                int quickRow = _h - Slots.Tail - 5 + 1;
                _skin.SetKeys(c => {
                    if (Slots.Azu) {
                        return PovMode ? PovKey(c, show) : null;
                    }
                    if (_quiverShown && Slots.Tail > 0 && c.Y == _h - 1 && c.X < 3) { return Quiver.Label(c.X); }
                    if (c.Y == quickRow && c.X < _quickN) {
                        return show ? Plugin.QuickKeyName(c.X) : "";
                    }
                    if (c.Y == quickRow + 1 && c.X < _actionN) {
                        return show ? Plugin.ActionKeyName(c.X) : "";
                    }
                    return null;
                });
                bool quickKeys = false;
                bool actionKeys = false;
                foreach (GridSkin.Cellv cell in _skin.Cells) {
                    if (cell.Slot == null || !cell.Slot.KeyBelow) { continue; }
                    if (PovMode ? AzuModel.QuickAt(cell.X, cell.Y) >= 0 : cell.Y == quickRow) {
                        quickKeys = true;
                    } else if (PovMode ? AzuModel.ToolAt(cell.X, cell.Y) >= 0 : cell.Y == quickRow + 1) {
                        actionKeys = true;
                    }
                }
                // 18 units of key room go below the action row for action keys, or below the quick
                // row when it is the last row; roomQ covers quick keys when an action row follows.
                // A change clears _eqCount so the next Sync redoes the layout.
                float roomQ = quickKeys && _actionRow ? 18f : 0f;
                float room = _actionRow ? (actionKeys ? 18f : 0f) : (quickKeys ? 18f : 0f);
                if (room != _keyRoom || roomQ != _keyRoomQ) {
                    _keyRoom = room;
                    _keyRoomQ = roomQ;
                    _eqCount = -1;
                }
            }
            _rows = Slots.MainRows(inv);
            int extra = Mathf.Max(0, _rows - 4);
            if (extra != _extraRows || BodyExtra(extra) != _bodyExtra) {
                Relayout(extra);
            }
            if (_cap != Slots.Cap) {
                _cap = Slots.Cap;
                if (_skin.Adopted >= 0) {
                    _skin.Refit(inv);
                }
            }
            _skin.Tick(inv, _lockFn);
            TickPov(player);
            TickQuiver(player);
            TickQuiverKeys();
            TickCustom(player, inv);
            // Footer stats refresh at most every 15 frames, and texts change only when the packed
            // counts or values differ.
            if (Time.frameCount - _footAt >= 15) {
                _footAt = Time.frameCount;
                int rows = Slots.MainRows(inv);
                int slots = Slots.MainSlots(inv);
                int used = 0;
                List<ItemDrop.ItemData> items = inv.GetAllItems();
                for (int i = 0; i < items.Count; i++) {
                    if (items[i].m_gridPos.y < rows) { used++; }
                }
                int locked = Slots.LockedCount(inv);
                int footKey = slots * 100000 + used * 100 + locked;
                if (footKey != _footKey) {
                    _footKey = footKey;
                    string stats = Loc.SlotsCount(slots) + " · " + string.Format(Loc.Used, used);
                    if (locked > 0) {
                        stats = stats + " · " + string.Format(Loc.LockedCount, locked);
                    }
                    _footStats.text = stats;
                }
                int armor = Mathf.RoundToInt(player.GetBodyArmor());
                if (armor != _lastArmor) {
                    _lastArmor = armor;
                    _armor.Value.SetText("{0}", armor);
                    LayoutChip(_armor, Loc.Armor);
                    LayoutHeader();
                }
                int weight = Mathf.CeilToInt(inv.GetTotalWeight());
                int maxWeight = Mathf.CeilToInt(player.GetMaxCarryWeight());
                bool showMax = Plugin.WeightMax.Value;
                if (weight != _lastW || maxWeight != _lastMaxW || showMax != _lastShowMax) {
                    _lastW = weight;
                    _lastMaxW = maxWeight;
                    _lastShowMax = showMax;
                    if (_weight.Max.gameObject.activeSelf != showMax) {
                        _weight.Max.gameObject.SetActive(showMax);
                    }
                    _weight.Value.SetText("{0}", weight);
                    _weight.Max.SetText("/{0}", maxWeight);
                    // Fill width scales 62 units by the load: weight 150 of 300 gives 31.
                    _weight.Fill.sizeDelta = new Vector2(Mathf.Round(62f * Mathf.Clamp01(maxWeight > 0 ? (float)weight / maxWeight : 0f)), 4f);
                    LayoutChip(_weight, Loc.Weight);
                    LayoutHeader();
                }
            }
            // While overweight, the value flashes on the positive half of sin(10t).
            bool flash = _lastW > _lastMaxW && Mathf.Sin(Time.time * 10f) > 0f;
            if (flash != _flashRed) {
                _flashRed = flash;
                _weight.Value.color = flash ? Palette.Blood : TextStyles.ChipValue.Color;
            }
        }

        /// <summary>
        /// Rings go to the doll in pov mode unless mod slots are forced into the row.
        /// </summary>
        private static bool RingsToDoll {
            get { return PovMode && Plugin.ModSlotsPlace.Value != Plugin.ModSlotPlace.Row; }
        }
        private static float RowBase { get { return _labels ? 100f : DollPitch; } }
        /// <summary>
        /// Top of pov row k: one row step after the action row, plus key room. With labels on and
        /// no key room, row 0 is ActionTop + 100 and row 1 is ActionTop + 200.
        /// </summary>
        private static float PovRowTop(int k) {
            return ActionTop + RowBase + _keyRoom + k * RowBase;
        }
        /// <summary>
        /// With pov rows the key room is already included in PovRowTop.
        /// </summary>
        private static float FootKeys { get { return _povRows > 0 ? 0f : _keyRoom; } }
        private static bool PovMode { get { return Slots.Azu && AzuModel.Pov; } }

        /// <summary>
        /// Pov placement: tools below _actionN on the action row with their icons, arrows on pov
        /// row 0, keys below _keysN on the next row, rings on the doll or their own row, wallets
        /// dead. Returns false for cells of none of these kinds.
        /// </summary>
        private bool PlacePov(GridSkin.Cellv c, ref Placement p) {
            int tool = AzuModel.ToolAt(c.X, c.Y);
            if (tool >= 0) {
                if (tool >= _actionN) {
                    p.Dead = true;
                    return true;
                }
                p.X = tool * Space;
                p.Y = ActionTop - BodyTop;
                p.GhostSprite = Phosphor.Get(ToolIcons[tool]);
                p.GhostSize = 26f;
                p.Key = Plugin.SlotKeys.Value ? PovGear.ToolKeyName(tool) : null;
                return true;
            }
            int arrow = AzuModel.ArrowAt(c.X, c.Y);
            if (arrow >= 0) {
                p.X = arrow * Space;
                p.Y = PovRowTop(0) - BodyTop;
                p.Ghost = "arrow";
                p.GhostSize = 24f;
                p.Number = (arrow + 1).ToString();
                return true;
            }
            int key = AzuModel.KeyAt(c.X, c.Y);
            if (key >= 0) {
                if (_keysN <= 0 || key >= _keysN) {
                    p.Dead = true;
                    return true;
                }
                p.X = key * Space;
                p.Y = PovRowTop(_arrowN > 0 ? 1 : 0) - BodyTop;
                p.Ghost = "key";
                p.GhostSize = 24f;
                return true;
            }
            int ring = AzuModel.RingAt(c.X, c.Y);
            if (ring >= 0) {
                float x, y;
                if (ring < _ringDoll && DollSpot(AzuOnDoll + ring, _dollCols, out x, out y)) {
                    p.X = x - PadX;
                    p.Y = y - BodyTop;
                    p.Ghost = "ring";
                    p.GhostSize = 24f;
                    return true;
                }
                if (ring >= _ringsN) {
                    p.Dead = true;
                    return true;
                }
                p.X = ring * Space;
                p.Y = PovRowTop(RingRow) - BodyTop;
                p.Ghost = "ring";
                p.GhostSize = 24f;
                return true;
            }
            if (AzuModel.WalletAt(c.X, c.Y)) {
                p.Dead = true;
                return true;
            }
            return false;
        }

        /// <summary>
        /// Pov row index of the rings: after whichever arrow and key rows exist.
        /// </summary>
        private int RingRow {
            get { return (_arrowN > 0 ? 1 : 0) + (_keysN > 0 ? 1 : 0); }
        }

        /// <summary>
        /// Key label for quick and tool cells in pov mode, empty when keys are hidden; null for
        /// other cells.
        /// </summary>
        private static string PovKey(GridSkin.Cellv c, bool show) {
            int quick = AzuModel.QuickAt(c.X, c.Y);
            if (quick >= 0) {
                return show ? Plugin.QuickKeyName(quick) : "";
            }
            int tool = AzuModel.ToolAt(c.X, c.Y);
            if (tool >= 0) {
                return show ? PovGear.ToolKeyName(tool) : "";
            }
            return null;
        }

        /// <summary>
        /// Pov tooltips, checked in order: tool, potion quick slot, key, arrow, ring and closed
        /// extra cell. Null lets TipFor continue with its own cases.
        /// </summary>
        private Tip PovTip(GridSkin.Cellv c, ItemDrop.ItemData item) {
            int tool = AzuModel.ToolAt(c.X, c.Y);
            if (tool >= 0) {
                if (item == null) {
                    return Tips.Empty(Loc.PovToolName(tool), Loc.PovToolEmpty, false, 6, PovGear.ToolKeyName(tool), "Path of Valheiman");
                }
                return Tips.ForItem(item, 6, false, tool);
            }
            int quick = AzuModel.QuickAt(c.X, c.Y);
            if (quick >= 0 && PovGear.IsPotion(AzuModel.QuickPov(quick))) {
                if (item == null) {
                    return Tips.Empty(Loc.PovPotions + " " + (AzuModel.QuickPov(quick) - 32 + 1), Loc.PovPotionEmpty, false, 7,
                        Plugin.QuickKeyName(quick), "Path of Valheiman");
                }
                return Tips.ForItem(item, 2, false, quick);
            }
            if (AzuModel.KeyAt(c.X, c.Y) >= 0) {
                if (item == null) {
                    return Tips.Empty(Loc.PovKeys, Loc.PovKeyEmpty, false, 4, null, "Path of Valheiman");
                }
                return Tips.ForItem(item, 4, false, 0);
            }
            int arrow = AzuModel.ArrowAt(c.X, c.Y);
            if (arrow >= 0) {
                if (item == null) {
                    return Tips.Empty(Loc.PovArrows + " " + (arrow + 1), Loc.PovArrowEmpty, false, 5, PovGear.ArrowKeyName, "Path of Valheiman");
                }
                return Tips.ForItem(item, 5, false, -1);
            }
            int ring = AzuModel.RingAt(c.X, c.Y);
            if (ring >= 0) {
                if (item != null) {
                    return Tips.ForItem(item, 1, false, -1);
                }
                if (!AzuModel.Closed(c.X, c.Y)) {
                    return Tips.Empty(Loc.PovRingN(ring), Loc.PovRingEmpty, false, 4, null, "Path of Valheiman");
                }
                return Tips.Empty(Loc.PovRingN(ring), Loc.PovRingClosed, true, 4, null, "Path of Valheiman");
            }
            AzuSlot extra = AzuModel.ExtraAt(c.X, c.Y);
            if (extra != null && extra.Closed && item == null) {
                return Tips.Empty(Loc.PovTrinketCell(extra.KindIndex), Loc.PovCellClosed, true, 4, null, "Path of Valheiman");
            }
            return null;
        }

        /// <summary>
        /// Builds the three pov titles, the purse chip and the looks button, all hidden until
        /// TickPov or PlacePovTitles shows them.
        /// </summary>
        private void BuildPov() {
            TextStyle card = TextStyles.CardLabel;
            _povT0 = Ui.Label(_panel, "pvt0", card, 0f, PadX, 0f, 400f, TextAlignmentOptions.TopLeft);
            _povT1 = Ui.Label(_panel, "pvt1", card, 0f, PadX, 0f, 400f, TextAlignmentOptions.TopLeft);
            _povT2 = Ui.Label(_panel, "pvt2", card, 0f, PadX, 0f, 400f, TextAlignmentOptions.TopLeft);
            _povT0.gameObject.SetActive(false);
            _povT1.gameObject.SetActive(false);
            _povT2.gameObject.SetActive(false);
            _purse = MakeChip("coins", false);
            _purse.Root.gameObject.SetActive(false);
            Ui.Img(Ui.Stretch(_purse.Root, "hit", 0f), null, Palette.Clear).raycastTarget = true;
            UIInputHandler purseInput = _purse.Root.gameObject.AddComponent<UIInputHandler>();
            purseInput.m_onPointerEnter = h => {
                _purseOver = true;
                Tooltip.Show(_purse.Root, PurseTip, false);
            };
            purseInput.m_onPointerExit = h => {
                _purseOver = false;
                Tooltip.Exit(_purse.Root);
            };
            // Empties the purse when it holds coins, and resets _purseN so the next TickPov
            // refreshes the chip.
            purseInput.m_onLeftClick = h => {
                Player player = Player.m_localPlayer;
                if (player == null || PovGear.Purse(player) <= 0) { return; }
                Click.Play();
                PovGear.EmptyPurse(player);
                _purseN = -1;
            };
            _looksBtn = Ui.TL(_panel, "looksbtn", 530f, DollBtnTop, DollBtn, DollBtn);
            _looksBg = Ui.Img(_looksBtn, _dollN, Color.white);
            _looksBg.raycastTarget = true;
            Ui.Icon(_looksBtn, "i", Phosphor.Get("coat-hanger"), Palette.Brass, 0.5f, 0.5f, 0f, 0f, 14f).preserveAspect = true;
            UIInputHandler looksInput = _looksBtn.gameObject.AddComponent<UIInputHandler>();
            looksInput.m_onPointerEnter = h => {
                _looksOver = true;
                _looksBg.sprite = _dollH;
                Tooltip.Show(_looksBtn, LooksTip, false);
            };
            looksInput.m_onPointerExit = h => {
                _looksOver = false;
                _looksBg.sprite = _dollN;
                Tooltip.Exit(_looksBtn);
            };
            looksInput.m_onLeftClick = h => {
                Tooltip.Exit(_looksBtn);
                Click.Play();
                PovLooksView.Toggle();
            };
            _looksBtn.gameObject.SetActive(false);
        }

        private Tip PurseTip() {
            return Tips.Text(_purseTip, Loc.PovPurse, string.Format(Loc.PovPurseTip, _purseN < 0 ? 0 : _purseN));
        }

        private Tip LooksTip() {
            return Tips.Text(_looksTip, Loc.PovLooks, Loc.PovLooksTip);
        }

        /// <summary>
        /// The looks button sits one button width plus 6 units left of the doll toggle.
        /// </summary>
        private void PlacePovButtons() {
            if (_looksBtn == null) { return; }
            _looksBtn.anchoredPosition = new Vector2(W - PadX - 2 * DollBtn - 6f, -DollBtnTop);
        }

        /// <summary>
        /// Shows the looks button in pov mode with the doll shown. The purse is checked every 10
        /// frames and shown when it holds coins or the wallet is on; the header is re-laid when
        /// that changes.
        /// </summary>
        private void TickPov(Player player) {
            if (_purse == null) { return; }
            bool pov = PovMode;
            bool looks = pov && _doll;
            if (looks != _looksOn) {
                _looksOn = looks;
                _looksBtn.gameObject.SetActive(looks);
                if (!looks && _looksOver) {
                    _looksOver = false;
                    Tooltip.Exit(_looksBtn);
                }
            }
            if (looks) {
                PlacePovButtons();
            }
            if (Time.frameCount - _povAt < 10) { return; }
            _povAt = Time.frameCount;
            int coins = pov ? PovGear.Purse(player) : 0;
            bool on = pov && (coins > 0 || PovGear.WalletOn(player));
            if (on != _purseOn || coins != _purseN) {
                _purseOn = on;
                _purseN = coins;
                _purse.Root.gameObject.SetActive(on);
                if (on) {
                    _purse.Value.SetText("{0}", coins);
                    LayoutChip(_purse, Loc.PovPurse);
                }
                LayoutHeader();
                if (_purseOver) {
                    Tooltip.Show(_purse.Root, PurseTip, false);
                }
            }
        }

        /// <summary>
        /// Places the purse at right and returns the next free x to its left.
        /// </summary>
        private float PlacePurse(float right) {
            if (_purse == null || !_purseOn) { return right; }
            _purse.Root.anchoredPosition = new Vector2(right, _purse.Root.anchoredPosition.y);
            return right - _purse.Width - 8f;
        }

        /// <summary>
        /// Arrow title, with the key name appended when one is bound.
        /// </summary>
        private static string ArrowTitle() {
            string key = PovGear.ArrowKeyName;
            return !string.IsNullOrEmpty(key) ? Loc.PovArrows + " · " + key : Loc.PovArrows;
        }

        /// <summary>
        /// Titles follow row order: the first existing row of arrows, keys or rings takes T0, and
        /// so on.
        /// </summary>
        private void PovTitles() {
            if (_povT0 == null) { return; }
            bool arrows = _arrowN > 0;
            bool keys = _keysN > 0;
            _povT0.text = arrows ? ArrowTitle() : keys ? Loc.PovKeys : Loc.PovRings;
            _povT1.text = arrows && keys ? Loc.PovKeys : Loc.PovRings;
            _povT2.text = Loc.PovRings;
        }

        /// <summary>
        /// Shows one title per pov row when labels are on, and places each above its row.
        /// </summary>
        private void PlacePovTitles(bool labels) {
            if (_povT0 == null) { return; }
            bool first = labels && PovMode && _povRows > 0;
            bool second = labels && PovMode && _povRows > 1;
            bool third = labels && PovMode && _povRows > 2;
            if (_povT0.gameObject.activeSelf != first) { _povT0.gameObject.SetActive(first); }
            if (_povT1.gameObject.activeSelf != second) { _povT1.gameObject.SetActive(second); }
            if (_povT2.gameObject.activeSelf != third) { _povT2.gameObject.SetActive(third); }
            if (first) { TitleAt(_povT0, PovRowTop(0)); }
            if (second) { TitleAt(_povT1, PovRowTop(1)); }
            if (third) { TitleAt(_povT2, PovRowTop(2)); }
        }
    }
}
