/*
 * Builds and drives the bottom-left vitals row: a health gauge drawn either as a vertical bar or
 * as a ring, up to three food cards, a guardian power gauge (or one per passive power), up to
 * three ability gauges and an inspiration gauge. The constructor creates every node once, under
 * four separate roots so the food, power and ability groups can move independently of the gauge,
 * and hides the optional ones. Tick is called with the player once per frame; it smooths health,
 * picks the look, sizes the bar, calls Layout, then runs the per-group helpers in a fixed order
 * and sets the Busy flags. Most helpers cache the last value they drew in a field and skip
 * repainting until it changes, using int.MinValue or -1 to mean nothing drawn yet.
 */
using System;
using BepInEx.Configuration;
using LanlaNia.Components;
using LanlaNia.Core;
using LanlaNia.Mods;
using LanlaNia.Theme;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace LanlaNia.Hud
{
    /// Health gauge anchored left, food icons on its right, then the guardian power and the three
    /// abilities when they're there. The bar keeps its default size unless a length or thickness
    /// is set; foods, power and abilities keep their slots unless they're moved.
    public sealed class VitalsView
    {
        /// <summary>
        /// Left and Bottom offset the row from the corner; FoodPad lifts the gauges and cards 34
        /// above the base, which leaves room for the number badge under the bar.
        /// </summary>
        private const float Left = 40f, Bottom = 40f, ColGap = 14f, FoodPad = 34f, FoodTextX = 38f;
        private const float FoodTextW = 80f;
        /// <summary>
        /// Bounds and rate handed to Prefs.Vitals.Length when the bar scales with capacity; BarBase
        /// also serves as the 20-pixel height of every keycap.
        /// </summary>
        private const float BarMin = 48f, BarMax = 460f, BarPerHp = 1.1f, BarBase = 20f;
        /// <summary>
        /// Seconds the ghost segment holds after a hit before draining; the blinking food seconds
        /// also use it as their base alpha.
        /// </summary>
        private const float GhostDelay = 0.4f;
        private const float BarPad = 2f;           // inside the track's border
        /// <summary>
        /// DefW is the gauge column width a moved group measures from; FoodColW is the food
        /// column's width, stepped over to reach the power slot.
        /// </summary>
        private const float DefW = 36f, FoodColW = 64f;
        /// <summary>
        /// Diameter of the ring look, which Layout also uses as the gauge width while the ring is
        /// up.
        /// </summary>
        private const int RingD = 88;

        /// <summary>
        /// Reference rects at each group's default slot, each created under the same parent as that
        /// group's live nodes.
        /// </summary>
        public RectTransform Anchor;
        public RectTransform AnchorFood, AnchorPower, AnchorAbilities;
        /// <summary>
        /// Set on each Tick: any food present, the guardian power recharging, any ability
        /// recharging.
        /// </summary>
        public bool FoodBusy;
        public bool PowerBusy;
        public bool AbilityBusy;
        public RectTransform Root { get { return _root; } }
        public RectTransform HealthBar { get { return _health.Root; } }
        public RectTransform HealthBadge { get { return _badge.Root; } }
        public RectTransform HealthRing { get { return _ring.Root; } }
        public RectTransform FoodCol { get { return _foodCol; } }
        /// <summary>
        /// All seven power columns are exposed, hidden ones included; PowerCount is the number the
        /// passive path last counted.
        /// </summary>
        public RectTransform[] PowerCols { get { return _ppCol; } }
        public int PowerCount { get { return _ppN; } }
        public RectTransform[] AbilityCols { get { return _abCol; } }
        public RectTransform InsightCol { get { return _insCol; } }

        private readonly RectTransform _root, _rootFood, _rootGp, _rootAb;
        private readonly Meter _health;
        private readonly Badge _badge;
        private readonly TextMeshProUGUI _hpTxt;
        /// <summary>
        /// _hpB is the second figure last drawn in the read; _esVal is the shield number the read
        /// appends after a plus, zero when it has none.
        /// </summary>
        private int _hpB, _esVal;
        private RectTransform _es;                 // shield gauge over the health fill
        private RoundedFill _esFill;
        private Badge _esBadge;
        private CanvasGroup _esGroup;              // the whole gauge pulses while the shield is being hit

        // The read span, in each mode's own terms; a second figure, if any, reads after a slash.
        private int _hpA = int.MinValue, _hpM = -1, _hpS = -1;
        /// <summary>
        /// Packed placement inputs and font size from the last read placement; PlaceRead skips when
        /// both still match.
        /// </summary>
        private int _readKey = int.MinValue;
        private float _readFs = -1f;
        private readonly RectTransform _foodCol;
        private readonly Circ[] _food = new Circ[3];
        private readonly TextMeshProUGUI[] _foodTime = new TextMeshProUGUI[3];
        /// <summary>
        /// Last countdown code per card: minutes as a positive number, seconds as a negative one,
        /// int.MinValue while hidden.
        /// </summary>
        private readonly int[] _foodLast = new int[3];
        /// <summary>
        /// Current x of each timer, moved by PlaceFoodTime, and its fixed y centred on its icon.
        /// </summary>
        private readonly float[] _foodTimeX = new float[3], _foodTimeY = new float[3];
        /// <summary>
        /// Packs the timer gap, food rotation and timer switch; a change makes every timer re-place
        /// itself.
        /// </summary>
        private int _ftKey = int.MinValue;
        private readonly TextMeshProUGUI[] _foodN = new TextMeshProUGUI[3];
        /// <summary>
        /// Last stack count drawn per card; the ×n label appears only above one.
        /// </summary>
        private readonly int[] _foodNLast = new int[3];
        private readonly RectTransform[] _dbl = new RectTransform[3];
        /// <summary>
        /// Last doubled answer per card, held between scans.
        /// </summary>
        private readonly bool[] _dblOn = new bool[3];
        private int _doubledAt = -100;              // frame of the last doubled rescan
        private readonly int[] _gIdx = new int[3], _gCnt = new int[3];   // food index and count per card

        private readonly RectTransform _gpCol;
        private readonly Circ _gp;
        private readonly Keycap _gpKey;
        private readonly TextMeshProUGUI _gpTime;
        /// <summary>
        /// _gpLast is the last countdown code drawn; _gpVer is the key-binding version the keycap
        /// was drawn for.
        /// </summary>
        private int _gpLast = int.MinValue, _gpVer = -1;
        /// <summary>
        /// Last key-show settings seen for powers and abilities; a change forces the keycaps to be
        /// redrawn.
        /// </summary>
        private bool _gpShow = true, _abShow = true;
        /// <summary>
        /// Frame of the last guardian keycap refresh; -1 forces one on the next Tick.
        /// </summary>
        private int _keyFrame = -1;

        // Every passive (or legacy) guardian power, lined up left to right; the legacy path fills
        // only the first. All seven are built, those past the count are hidden, laid out from _gpCol.
        private readonly RectTransform[] _ppCol = new RectTransform[7];
        private readonly Circ[] _pp = new Circ[7];
        private readonly Keycap[] _ppKey = new Keycap[7];
        private readonly TextMeshProUGUI[] _ppTime = new TextMeshProUGUI[7];
        /// <summary>
        /// Last countdown code per power gauge, int.MinValue when none is drawn.
        /// </summary>
        private readonly int[] _ppLast = new int[7];
        /// <summary>
        /// Count set by the passive path; it feeds the layout key and ExtraPowers.
        /// </summary>
        private int _ppN = 0;

        // EpicLoot abilities: up to three slots, built for however many that mod has.
        private readonly RectTransform[] _abCol = new RectTransform[3];
        private readonly Circ[] _ab = new Circ[3];
        private readonly Keycap[] _abKey = new Keycap[3];
        private readonly TextMeshProUGUI[] _abTime = new TextMeshProUGUI[3];
        private readonly int[] _abLast = new int[3];
        /// <summary>
        /// Last key text applied per ability keycap; TickAbilities resets these to force a redraw.
        /// </summary>
        private readonly string[] _abKeyLast = new string[3];
        /// <summary>
        /// Whether abilities were present on the last Tick, so the frame they disappear still
        /// updates their columns.
        /// </summary>
        private bool _abAny;

        // Magic Supremacy's inspiration read, as a fourth gauge in the same row. The id and the
        // count track what the gauge currently shows, so a repaint happens only when one of them moves.
        private readonly RectTransform _insCol;
        private readonly Circ _ins;
        private readonly Keycap _insKey;
        /// <summary>
        /// _insOn tracks whether the gauge is visible; _insAb is the shown-ability count it was
        /// last placed after, -1 to re-place it.
        /// </summary>
        private bool _insOn;
        private int _insAb = -1, _insState = -1;

        private readonly Image _vignette;
        /// <summary>
        /// Smoothed health on display, the ghost level trailing it after a hit, and the seconds
        /// left before the ghost starts draining.
        /// </summary>
        private float _dispHp, _ghostHp, _ghostHold;
        /// <summary>
        /// Smoothed bar capacity; below zero means the first Tick has not seeded the smoothing yet.
        /// </summary>
        private float _dispFull = -1f;
        /// <summary>
        /// Paint state last applied: 0 plain, 1 critical, 2 gold flash, -1 to force a repaint.
        /// </summary>
        private int _mode = -1;
        private static readonly BoxStyle GpStyle = new BoxStyle(22f, Core.Palette.Black34,
            Core.Palette.BrassLine14).With(Styles.SlotInset);
        private static readonly Color Dim = new Color(1f, 1f, 1f, 0.35f);
        private static readonly Color HpTop = Core.Palette.Hex(14837596), HpBottom = Core.Palette.Hex(10693927);
        private static readonly Color GhostColor = Core.Palette.Rgba(150, 62, 52, 0.7f);
        private static readonly Color EsTop = Core.Palette.Rgba(150, 205, 255, 0.78f);
        private static readonly Color EsBottom = Core.Palette.Rgba(70, 130, 220, 0.62f);
        private static readonly Color EsRing = Core.Palette.Rgba(120, 185, 255, 1f);
        private static readonly Color EnIdle = new Color(1f, 0.84f, 0.22f, 0.28f);
        private static readonly Color EnWork = new Color(1f, 0.84f, 0.22f, 0.46f);
        /// <summary>
        /// Health colours in use, swapped for accent-derived ones when an accent is set.
        /// </summary>
        private Color _hpTop = HpTop, _hpBottom = HpBottom;
        private string _accKey = "\0";
        /// <summary>
        /// _esK is the last corner argument given to the shield fill; _barT is the bar thickness in
        /// use.
        /// </summary>
        private float _esK = -1f, _barT = -1f;
        /// <summary>
        /// _layoutKey packs everything Layout depends on; _shapeKey packs the shapes and turns last
        /// applied.
        /// </summary>
        private int _layoutKey = int.MinValue, _shapeKey = -1;
        /// <summary>
        /// _esShown is 0 hidden, 1 shown, -1 unknown; _esText is the last number written into the
        /// shield badge.
        /// </summary>
        private int _esShown = -1, _esText = int.MinValue;
        /// <summary>
        /// Last shield column height, width and radius, so the fill is resized only on change.
        /// </summary>
        private float _esH = -1f, _esW = -1f, _esR = -1f;

        private RingGauge _ring;
        /// <summary>
        /// Shared by every instance and created by the first constructor that finds it unset.
        /// </summary>
        private static TextStyle _ringText;

        public VitalsView(Transform root, Transform foodRoot, Transform powerRoot, Transform abilityRoot, Transform vignetteRoot)
        {
            // Default slots: gauge at the corner, food 50 right of it, power 128 right, abilities
            // 186 right, the last three lifted by FoodPad.
            Anchor = Ui.BL(root, "ref", Left, Bottom, DefW, 204f);
            AnchorFood = Ui.BL(foodRoot, "ref", Left + DefW + ColGap, Bottom + FoodPad, FoodColW, 112f);
            AnchorPower = Ui.BL(powerRoot, "ref", Left + DefW + ColGap + FoodColW + ColGap, Bottom + FoodPad, 44f, 70f);
            AnchorAbilities = Ui.BL(abilityRoot, "ref", Left + DefW + ColGap + FoodColW + ColGap + 58f, Bottom + FoodPad, 44f, 70f);
            // Each group gets its own vitals root under its own parent, which lets it be moved
            // apart from the health gauge.
            _rootFood = Ui.BL(foodRoot, "vitals", Left, Bottom, 200f, 204f);
            _rootGp = Ui.BL(powerRoot, "vitals", Left, Bottom, 200f, 204f);
            _rootAb = Ui.BL(abilityRoot, "vitals", Left, Bottom, 200f, 204f);
            // The vignette starts transparent and disabled; the critical state enables it and
            // drives only its alpha.
            _vignette = Ui.Img(Ui.Stretch(vignetteRoot, "vignette"), Vignette.Get(), new Color(0.79f, 0.29f, 0.24f, 0f));
            // As first sibling it draws behind everything else under that parent.
            _vignette.transform.SetAsFirstSibling();
            _vignette.enabled = false;
            _root = Ui.BL(root, "vitals", 40, 40, 200, 204);

            // A vertical meter 24 wide and 170 tall, the same thickness and length Tick falls back
            // to when neither is set.
            _health = new Meter(_root, "health", 24, 170, Styles.TrackTall, 2, 9,
                Core.Palette.Hex(14837596), Core.Palette.Hex(10693927),
                new Color(1f, 1f, 1f, 0.25f), 4f, vertical: true);
            Ui.Place(_health.Root, 0, 0, 0, FoodPad, 24, 170);

            // Same badge as packGauge's right-hand number, so the two sit on a single line.
            _badge = new Badge(_root, "hp", Styles.BadgeBlood, TextStyles.BadgeLight);
            var readStyle = TextStyle.SemiBold(13f, Core.Palette.Parchment)
                .Shadow(new Color(0f, 0f, 0f, 0.95f), 0f, 3f, 0.3f);
            // The read is a child of the bar, centred on it, so PlaceRead positions it as an
            // offset from the bar's middle.
            var read = Ui.Node(_health.Root, "read");
            read.anchorMin = read.anchorMax = read.pivot = new Vector2(0.5f, 0.5f);
            read.sizeDelta = new Vector2(150f, readStyle.Size * 1.6f);
            // No wrap and no clip: the read is shown whole however wide it gets.
            _hpTxt = Ui.Text(read, readStyle, TextAlignmentOptions.Center);
            _hpTxt.textWrappingMode = TextWrappingModes.NoWrap;
            _hpTxt.overflowMode = TextOverflowModes.Overflow;
            _hpTxt.raycastTarget = false;
            // Hidden until Tick switches the figure readout on.
            read.gameObject.SetActive(false);
            // The badge sits at the base under the bar, which starts FoodPad higher.
            Ui.Place(_badge.Root, 0, 0, 0, 0, DefW, 26);

            if (_ringText == null) _ringText = TextStyle.Bold(24f, Core.Palette.Parchment)
                .Shadow(new Color(0f, 0f, 0f, 0.9f), 1f, 2f, 0f);
            // The ring shares the root's corner with the badge and stays hidden until the ring
            // look is chosen.
            _ring = new RingGauge(_root, "ring", RingD, 9f, _ringText);
            Ui.Place(_ring.Root, 0, 0, 0, 0, RingD, RingD);
            _ring.Root.gameObject.SetActive(false);

            _foodCol = Ui.BL(_rootFood, "food", 0, FoodPad, FoodColW, 112f);
            var forkIcon = Icons.Get("fork");
            var ftStyle = TextStyles.FoodTime;
            // Three cards stacked top down: card 0 at y 80, card 1 at 40, card 2 at 0.
            for (int i = 0; i < 3; i++)
            {
                _food[i] = new Circ(_foodCol, "food" + i, 32, Styles.Circ, forkIcon,
                    Core.Palette.Brass55, placeholderSize: 16, iconSize: 22, ring: Core.Palette.Moss);
                Ui.Place(_food[i].Root, 0, 0, 0, (2 - i) * 40f, 32, 32);

                var ft = ftStyle.Size * 2f;
                _foodTimeX[i] = FoodTextX;
                // The timer rect is twice the font size tall and centred on the icon's middle, 16
                // above its base; with a 12-point style card 0 gets 80 + 16 - 12 = 84.
                _foodTimeY[i] = ((2 - i) * 40f) + 16f - ft * 0.5f;
                _foodTime[i] = Ui.Text(Ui.Place(
                    Ui.Node(_foodCol, "time" + i), 0, 0, FoodTextX, _foodTimeY[i], FoodTextW, ft),
                    ftStyle, TextAlignmentOptions.Center);
                _foodTime[i].gameObject.SetActive(false);
                // int.MinValue makes the first real countdown get written.
                _foodLast[i] = int.MinValue;

                var ss = TextStyles.FoodTime.Shadow(new Color(0f, 0f, 0f, 0.9f), 1f, 1f, 0f);
                _foodN[i] = Ui.LabelBottom(_food[i].Root, "n", ss, 1f, 6f, -2f + ss.BaselineFromBottom(1.2f), 30f,
                    TextAlignmentOptions.BottomRight);
                _foodN[i].gameObject.SetActive(false);

                // The doubling card sits on the icon's top-right corner.
                _dbl[i] = Ui.Place(Ui.Node(_food[i].Root, "x2"), 1, 1, 32 - 15, 8, 22, ColGap);
                Ui.Skinned(_dbl[i], Skin.Sliced(14, Styles.CheatMark), Styles.CheatMark.Pad, sliced: true);
                var x2 = TextStyle.Bold(10.5f, Core.Palette.Hex(0x2A1F0A));   // dark on gold
                // The y offset centres one line of the label inside the 14-pixel card.
                Ui.Label(_dbl[i], "t", x2, 0.5f, 0f, (ColGap - x2.Size * 1.2f) * 0.5f + x2.Baseline(1.2f), 22f,
                    TextAlignmentOptions.Top).text = "×2";
                _dbl[i].gameObject.SetActive(false);
            }

            // The legacy guardian gauge; its circle is lifted 26 so the keycap fits beneath it.
            _gpCol = Ui.BL(_rootGp, "gp", 0, FoodPad, 44f, 70f);
            _gp = new Circ(_gpCol, "power", 44, GpStyle, Icons.Get("knot"),
                Core.Palette.Brass50, placeholderSize: 24, iconSize: 30, overlay: true);
            Ui.Place(_gp.Root, 0.5f, 0, 0, 26, 44, 44);
            var stStyle = TextStyle.Display(ColGap, Core.Palette.Parchment)
                .Shadow(new Color(0f, 0f, 0f, 0.85f), 1f, 1f, 0f);
            _gpTime = Ui.Label(_gp.Root, "cd", stStyle, 0.5f, 0f, (44 - stStyle.Size * 1.2f) * 0.5f + stStyle.Baseline(), 44,
                TextAlignmentOptions.Top);
            _gpTime.gameObject.SetActive(false);
            _gpKey = new Keycap(_gpCol, "key", 20, 22, 6, Styles.Key, TextStyles.KeySmall);
            Ui.Place(_gpKey.Root, 0.5f, 0, 0, 0, 22, BarBase);
            // Keycaps sit at 70 percent opacity.
            Ui.Group(_gpKey.Root).alpha = 0.7f;
            // Placeholder text until the first key refresh replaces it.
            _gpKey.Set("F");
            _gpKey.MaxW = 56f;

            // Slot 0 of the power arrays is the legacy gauge itself, so the passive path reuses it
            // as its first power.
            _ppCol[0] = _gpCol; _pp[0] = _gp; _ppKey[0] = _gpKey; _ppTime[0] = _gpTime;
            // Slots 1 to 6 are extra columns only the passive path shows; Layout lines them up 58
            // apart.
            for (int i = 1; i < _ppCol.Length; i++)
            {
                _ppCol[i] = Ui.BL(_rootGp, "gp" + i, 0, FoodPad, 44f, 70f);
                _pp[i] = new Circ(_ppCol[i], "power", 44, GpStyle, Icons.Get("knot"),
                    Core.Palette.Brass50, placeholderSize: 24, iconSize: 30, overlay: true);
                Ui.Place(_pp[i].Root, 0.5f, 0, 0, 26, 44, 44);
                _ppTime[i] = Ui.Label(_pp[i].Root, "cd", stStyle, 0.5f, 0f, (44 - stStyle.Size * 1.2f) * 0.5f + stStyle.Baseline(), 44,
                    TextAlignmentOptions.Top);
                _ppTime[i].gameObject.SetActive(false);
                _ppKey[i] = new Keycap(_ppCol[i], "key", 20, 22, 6, Styles.Key, TextStyles.KeySmall);
                Ui.Place(_ppKey[i].Root, 0.5f, 0, 0, 0, 22, BarBase);
                Ui.Group(_ppKey[i].Root).alpha = 0.7f;
                _ppKey[i].MaxW = 56f;
                _ppCol[i].gameObject.SetActive(false);
            }
            for (int i = 0; i < _ppLast.Length; i++) _ppLast[i] = int.MinValue;

            for (int i = 0; i < _ab.Length; i++)
            {
                _abCol[i] = Ui.BL(_rootAb, "ability" + i, 0, FoodPad, 44f, 70f);
                _ab[i] = new Circ(_abCol[i], "power", 44, GpStyle, Icons.Get("spark"),
                    Core.Palette.Brass50, placeholderSize: 24, iconSize: 30, overlay: true);
                _ab[i].Clip(38, 52f);
                Ui.Place(_ab[i].Root, 0.5f, 0, 0, 26, 44, 44);
                _abTime[i] = Ui.Label(_ab[i].Root, "cd", stStyle, 0.5f, 0f, (44 - stStyle.Size * 1.2f) * 0.5f + stStyle.Baseline(), 44,
                    TextAlignmentOptions.Top);
                _abTime[i].gameObject.SetActive(false);
                _abKey[i] = new Keycap(_abCol[i], "key", 20, 22, 6, Styles.Key, TextStyles.KeySmall);
                Ui.Place(_abKey[i].Root, 0.5f, 0, 0, 0, 22, BarBase);
                Ui.Group(_abKey[i].Root).alpha = 0.7f;
                _abLast[i] = int.MinValue;
                _abKeyLast[i] = "-";
                _abCol[i].gameObject.SetActive(false);
            }

            // Fourth gauge: an ability-shaped bezel, gold ring, the spend-to-stock count beneath.
            _insCol = Ui.BL(_rootAb, "inspiration", 0f, FoodPad, 44f, 70f);
            _ins = new Circ(_insCol, "inspiration", 44, GpStyle, Icons.Get("spark"),
                Core.Palette.Brass50, placeholderSize: 24, iconSize: 30, ring: Core.Palette.Gold);
            Ui.Place(_ins.Root, 0.5f, 0, 0, 26, 44, 44);
            _insKey = new Keycap(_insCol, "count", 20, 22, 6, Styles.Key, TextStyles.KeySmall);
            Ui.Place(_insKey.Root, 0.5f, 0, 0, 0, 22, BarBase);
            // A little more opaque than the other keycaps, since it carries the count.
            Ui.Group(_insKey.Root).alpha = 0.85f;
            _insCol.gameObject.SetActive(false);
            // Runs while the look is still unset, so this first pack uses the badge width.
            Layout();
        }

        /// <summary>
        /// -1 until Tick's first ApplyLook; 0 is the bar, 1 the ring.
        /// </summary>
        private int _look = -1;              // which of the two depictions the bars are on
        /// <summary>
        /// Current bar length; the shield, endurance and read all size or place themselves from it.
        /// </summary>
        private float _barH = 170f;

        // ── Look ───────────────────────────────────────────────────────────
        // The two depictions are all-but separate gauges on the one shared node, so switching between
        // them resets the mode-cached painting and re-lays the row out around the new footprint.
        private void ApplyLook(int look)
        {
            _look = look;
            _health.Root.gameObject.SetActive(look == 0);
            // With the bar, the badge shows only when the readout setting asks for the badge
            // number.
            _badge.Root.gameObject.SetActive(look == 0 && Prefs.Vitals.Readout.Value == 0);
            _ring.Root.gameObject.SetActive(look == 1);
            // Clearing these caches makes this Tick repaint the new depiction, re-place the shield
            // badge and repack the row.
            _mode = -1;
            _esText = int.MinValue;
            _layoutKey = int.MinValue;
        }

        // ── Layout ─────────────────────────────────────────────────────────
        // Foods start after the vitals column; the power gauge, then the inspiration gauge and the
        // abilities, follow it by default. A moved one measures from the default column width instead.
        private float _badgeW = -1f;   // repack the row the frame the gauge changes width

        private void Layout()
        {
            // How much room the gauge occupies, in whichever depiction is up.
            float barW = _look == 1 ? RingD : _badge.Width;

            // Everything that repacks the row: the gauge's width, a moved group, the power count.
            int layout = Mathf.RoundToInt(barW * 10f)
                + (Prefs.Food.Placed ? 1 << 20 : 0) + (Prefs.Power.Placed ? 1 << 21 : 0)
                + (Prefs.Abilities.Placed ? 1 << 22 : 0) + (_ppN << 24);
            if (layout == _layoutKey) return;
            _layoutKey = layout;
            // Kept for TickInspiration and the shield badge, which position from the same width.
            _badgeW = barW;
            // A moved group measures from DefW rather than the live gauge width, so its offset
            // within its own root stays steady.
            float fx = Prefs.Food.Placed ? DefW : barW;
            float gx = Prefs.Power.Placed ? DefW : barW;
            float ax = Prefs.Abilities.Placed ? DefW : barW;
            // The bar is centred in the gauge column: with a 36-wide badge it sits 6 in.
            _health.Root.anchoredPosition = new Vector2((barW - 24) * 0.5f, FoodPad);
            _foodCol.anchoredPosition = new Vector2(fx + ColGap, FoodPad);
            _gpCol.anchoredPosition = new Vector2(gx + ColGap + FoodColW + ColGap, FoodPad);
            // Passive power i sits 58 times i right of the first power.
            for (int i = 1; i < _ppCol.Length; i++) _ppCol[i].anchoredPosition = _gpCol.anchoredPosition + new Vector2(58f * i, 0f);
            // With three passive powers and neither group placed, extra is 2, so with a 36-wide
            // badge the first ability lands at 36 + 92 + 58 × 3 = 302.
            int extra = ExtraPowers;
            for (int i = 0; i < _abCol.Length; i++)
                _abCol[i].anchoredPosition = new Vector2(ax + ColGap + FoodColW + ColGap + 58f * (i + 1 + extra), FoodPad);
            _insAb = -1;   // the gauge sits after what the abilities left
        }

        // Extra power slots the abilities make room for when neither the power nor the abilities
        // are placed: every power past the first.
        private int ExtraPowers { get { return !Prefs.Power.Placed && !Prefs.Abilities.Placed ? Mathf.Max(0, _ppN - 1) : 0; } }

        // ── Inspiration gauge ────────────────────────────────────────────────
        // Shows only while the mod's indicator is on and it reports a sample. The ring shows the
        // progress toward the next entry; the count under it reads entries over cost.
        private float _upgrade = 99f;
        /// <summary>
        /// Last tick count handed to the meter.
        /// </summary>
        private int _maxHp = -1;

        /// <summary>
        /// Hides the gauge when there is nothing to sample, re-places it when the number of visible
        /// ability columns changes, and repaints only when the packed state moves.
        /// </summary>
        private void TickInspiration(Player player)
        {
            int entries, cost;
            float remainder;
            // The && short-circuits, so Sample runs only while the indicator is on.
            if (!(MagicSupremacy.Indicator && MagicSupremacy.Sample(player, out entries, out cost, out remainder)))
            {
                if (_insOn) { _insOn = false; _insCol.gameObject.SetActive(false); }
                return;
            }
            // On reappearing, both caches are reset so position and paint are applied afresh.
            if (!_insOn) { _insOn = true; _insState = -1; _insAb = -1; _insCol.gameObject.SetActive(true); }

            // Where it sits: after the abilities that are showing.
            int shown = 0;
            // Counts the columns TickAbilities left active this frame, which is why Tick runs the
            // abilities first.
            if (_abAny) for (int i = 0; i < _abCol.Length; i++)
                if (((Component)_abCol[i]).gameObject.activeSelf) shown++;
            if (shown != _insAb)
            {
                _insAb = shown;
                _insCol.anchoredPosition = new Vector2(
                    (Prefs.Abilities.Placed ? DefW : _badgeW) + ColGap + FoodColW + ColGap + 58f * (1 + shown + ExtraPowers),
                    FoodPad);
            }

            // Once entries reach the cost the ring shows full; otherwise the remainder is clamped
            // to 0..1.
            float fill = entries >= cost ? 1f : Mathf.Clamp01(remainder);
            // Packs counts and fill into one int: entries 2, cost 5, fill 0.37 gives (2 × 16 + 5)
            // × 1000 + 37 = 37037; the fill term stays under 1000.
            int state = ((entries * 16 + cost) * 1000) + Mathf.RoundToInt(fill * 100f);
            if (state == _insState) return;
            _insState = state;
            // Gold while at least one entry is banked, dim brass at zero.
            _ins.SetIcon(Icons.Get("spark"), entries > 0 ? Core.Palette.Gold : Core.Palette.Brass50);
            _ins.SetRing(fill);
            _insKey.Set(entries.ToString() + "/" + cost.ToString());
        }

        /// <summary>
        /// Mirrors each ability slot onto its column: visibility from On, a dimmed icon and overlay
        /// while recharging, a countdown label, and a keycap when a key is bound.
        /// </summary>
        private void TickAbilities()
        {
            // The abilities source is only ticked while the mod is on.
            bool any = EpicLoot.On && LanlaNia.Mods.Abilities.Tick();
            // Nothing now and nothing on the last Tick: the columns keep their state and no work
            // is done.
            if (!any && !_abAny) { AbilityBusy = false; return; }
            _abAny = any;
            var show = Prefs.Abilities.KeyShow.Value;
            if (show != _abShow)
            {
                _abShow = show;
                // Makes every keycap be re-evaluated against the new setting.
                for (int i = 0; i < _abKeyLast.Length; i++) _abKeyLast[i] = "-";
            }
            var slots = LanlaNia.Mods.Abilities.Slots;
            bool recharging = false;
            for (int i = 0; i < _ab.Length; i++)
            {
                var a = slots[i];
                var go = _abCol[i].gameObject;
                if (go.activeSelf != a.On) go.SetActive(a.On);   // the second and third unlock as effects activate
                if (!a.On) continue;
                bool spent = a.Left > 0f;
                recharging |= spent;
                _ab[i].SetIcon(a.Icon, spent ? Dim : Color.white);
                // a.Left is the overlay fraction; zero clears it.
                _ab[i].SetOverlay(spent ? a.Left : 0f);
                // Whole minutes while it's being recharged, as with the guardian power; under a
                // minute, seconds, never below one.
                int t = spent ? (a.Seconds >= 60 ? Mathf.CeilToInt(a.Seconds / 60f) : -Mathf.Max(1, a.Seconds)) : int.MinValue;
                // Example codes: 90 seconds gives 2 (2m), 59 gives -59 (59s), 0 gives -1 (1s), and
                // an idle slot gives int.MinValue, which hides the label.
                if (t != _abLast[i])
                {
                    _abLast[i] = t;
                    bool gone = t == int.MinValue;
                    if (_abTime[i].gameObject.activeSelf != !gone) _abTime[i].gameObject.SetActive(!gone);
                    if (!gone) _abTime[i].SetText(t >= 0 ? "{0}m" : "{0}s", t >= 0 ? t : -t);
                }
                if (a.Key != _abKeyLast[i])
                {
                    _abKeyLast[i] = a.Key;
                    bool kgo = _abShow && !string.IsNullOrEmpty(a.Key);     // no key bound, no keycap
                    _abKey[i].Root.gameObject.SetActive(kgo);
                    if (kgo) _abKey[i].Set(a.Key.ToUpperInvariant());
                }
            }
            // True when any shown slot is recharging.
            AbilityBusy = recharging;
        }

        /// <summary>
        /// Applies each group's shape variant and quarter turn to all its gauges, the inspiration
        /// gauge following the abilities; each value takes two bits of the key, and any change
        /// reapplies them all.
        /// </summary>
        private void Shapes()
        {
            int f = Prefs.Food.Variant.Value, p = Prefs.Power.Variant.Value, a = Prefs.Abilities.Variant.Value;
            // Rotations snap to quarter turns, so a tilt under 45 degrees leaves the gauges' turn
            // unchanged.
            int fr = TurnOf(Prefs.Food.Rot), pr = TurnOf(Prefs.Power.Rot), ar = TurnOf(Prefs.Abilities.Rot);
            int key = f | p << 2 | a << 4 | fr << 8 | pr << 10 | ar << 12;
            if (key == _shapeKey) return; _shapeKey = key;
            for (int i = 0; i < _food.Length; i++) { _food[i].SetShape(f); _food[i].SetTurn(fr * 90f); }
            for (int i = 0; i < _pp.Length; i++) { _pp[i].SetShape(p); _pp[i].SetTurn(pr * 90f); }
            for (int i = 0; i < _ab.Length; i++) { _ab[i].SetShape(a); _ab[i].SetTurn(ar * 90f); }
            _ins.SetShape(a); _ins.SetTurn(ar * 90f);
        }

        // Right-row timer placement depends on the readout width we sample directly from TMP.
        private void PlaceFoodTime(int i)
        {
            var tm = _foodTime[i];
            float rad = Prefs.Food.Rot * Mathf.Deg2Rad;
            // Width as the tilted line is seen along, so a rotated timer keeps its gap to the icon.
            float extent = (Mathf.Abs(Mathf.Cos(rad)) * tm.preferredWidth
                          + Mathf.Abs(Mathf.Sin(rad)) * tm.fontSize * 0.8f) * 0.5f;
            // The label is 80 wide with centred text, so its left edge goes at the icon edge (32)
            // plus the gap plus half the horizontal extent, minus 40; unrotated, 30 wide, gap 4:
            // 32 + 4 + 15 - 40 = 11.
            float nx = Mathf.Round(32f + Prefs.Food.TimeGap.Value + extent - FoodTextW * 0.5f);
            // No move when the rounded position is unchanged.
            if (nx == _foodTimeX[i]) return;
            _foodTimeX[i] = nx;
            tm.rectTransform.anchoredPosition = new Vector2(nx, _foodTimeY[i]);
        }

        /// <summary>
        /// Quarter turns in 0..3 from any angle: 450 gives 5 % 4 = 1, and -90 gives (-1 % 4 + 4) %
        /// 4 = 3, since the C# remainder keeps the sign.
        /// </summary>
        private static int TurnOf(float rot) { return (Mathf.RoundToInt(rot / 90f) % 4 + 4) % 4; }

        /// <summary>
        /// Restarts the gold flash Tick paints while _upgrade is below 1.2 seconds.
        /// </summary>
        public void FlashHealth() { _upgrade = 0f; }

        // Under ring look the same two colours stand for the bar and the disk; the status tint
        // goes to the disk there and to the badge under the bar.
        private void Paint(Color top, Color bottom, Color tint)
        {
            if (_look == 1)
            {
                // The ring takes one colour, the midpoint of the two.
                _ring.SetColor(Color.Lerp(top, bottom, 0.5f));
                _ring.Disk.color = tint;
                return;
            }
            _health.SetColors(top, bottom);
            _badge.Bg.color = tint;
        }

        // Endurance: a gold column drawn inside the bar, its height the endurance seconds against
        // the bar's full capacity. Shown under the bar look only.
        private RectTransform _en;
        private RoundedFill _enFill;

        /// <summary>
        /// Last corner argument given to the endurance fill.
        /// </summary>
        private float _enK = -1f;
        private float _enH = -1f, _enW = -1f, _enR = -1f;
        /// <summary>
        /// Whether the fill was last drawn bright (1) or idle (0); -1 forces the first colour set.
        /// </summary>
        private int _enWork = -1;

        private void TickEndurance(float full, float hp)
        {
            float secs;
            // Hidden under the ring look, with no capacity, or when no endurance is reported.
            if (_look != 0 || full <= 0f || !Pov.Endurance(out secs))
            {
                if (_en && _en.gameObject.activeSelf) _en.gameObject.SetActive(false);
                return;
            }
            if (!_en)
            {
                _en = Ui.Node(_health.Root, "endurance");
                _en.anchorMin = _en.anchorMax = _en.pivot = new Vector2(0.5f, 0);
                _en.anchoredPosition = new Vector2(0, 2);
                _enFill = Ui.Fill(_en, 6f, EnIdle, EnIdle);
                // The read has to stay visible over the bar, so the gold comes in behind it.
                _en.SetSiblingIndex(_hpTxt.rectTransform.GetSiblingIndex());
            }
            if (!_en.gameObject.activeSelf) _en.gameObject.SetActive(true);
            // The usable height leaves 2 pixels of track border at each end.
            float usable = _barH - 4f;
            // Example: bar 170, 30 seconds against a capacity of 150: 0.2 × 166 = 33.2, rounded to
            // 33; never under 2 nor over 166.
            float h = Mathf.Min(usable, Mathf.Max(2f, Mathf.Round(Mathf.Clamp01(secs / full) * usable)));
            // Width is the thickness less the border, at least 2.
            float inner = Mathf.Max(2f, _barT - 4f);
            // The fill radius goes in as the corner argument when the column reaches the top or
            // the bar variant is 1; otherwise zero.
            float k = h >= usable - 0.5f || Prefs.Vitals.Variant.Value == 1 ? _health.FillRadius : 0f;
            if (h != _enH || inner != _enW || _health.FillRadius != _enR || k != _enK)
            {
                _enK = k;
                _enH = h; _enW = inner; _enR = _health.FillRadius;
                _en.sizeDelta = new Vector2(inner, h);
                _enFill.SetRadius(_enR, k);
            }
            // Turn is set every Tick, in quarter turns of the bar's rotation.
            _enFill.SetTurn(Mathf.RoundToInt(Prefs.Vitals.Rot / 90f));
            int work = hp < secs ? 1 : 0;          // brighter while health is below it
            if (work == _enWork) return;
            _enWork = work;
            _enFill.SetColors(work == 1 ? EnWork : EnIdle, work == 1 ? EnWork : EnIdle);
        }

        // The shield, over the top of the health fill. In bar look it is its own column inside the
        // track with its number in a badge above the bar; under the ring it is the ring's shield arc.
        private void TickShield(float maxHp, int rd)
        {
            float have, minimum; bool hitting;
            if (!(Pov.Shield(out have, out minimum, out hitting) && maxHp > 0f))
            {
                _esVal = 0;
                // The hide happens once per disappearance, guarded by _esShown.
                if (_esShown != 0)
                {
                    _esShown = 0;
                    if (_es) _es.gameObject.SetActive(false);
                    if (_esBadge != null) _esBadge.Root.gameObject.SetActive(false);
                    // Clears the ring's arc as well, whichever look is up.
                    _ring.SetShield(0f, 0, Color.white, 1f);
                }
                return;
            }
            if (!_es)
            {
                _es = Ui.Node(_health.Root, "shield");
                _es.anchorMin = _es.anchorMax = _es.pivot = new Vector2(0.5f, 0);
                _es.anchoredPosition = new Vector2(0, 2);
                _esFill = Ui.Fill(_es, 6f, EsTop, EsBottom);
                _esGroup = _es.gameObject.AddComponent<CanvasGroup>();
                _esGroup.blocksRaycasts = false;
                // The badge goes on the vitals root rather than in the bar, so it can sit above
                // the bar.
                _esBadge = new Badge(_root, "es", Styles.BadgeEitr, TextStyles.BadgeLight);
            }
            // Rounded up: 0.2 of shield reads as 1.
            int n = Mathf.CeilToInt(have);
            // Readout 0 or 3 puts the number in a badge over the bar; 1 or 2 hand it to the read
            // as +n.
            bool badge = _look == 0 && (rd == 0 || rd == 3);
            bool show = n > 0;
            _esVal = _look == 0 && (rd == 1 || rd == 2) ? n : 0;
            // -1 in _esH forces a resize on the frame the shield reappears.
            if (_esShown != 1) { _esShown = 1; _esH = -1f; }
            if (_es.gameObject.activeSelf != (show && _look == 0)) _es.gameObject.SetActive(show && _look == 0);
            bool tag = badge && show;
            if (_esBadge.Root.gameObject.activeSelf != tag) _esBadge.Root.gameObject.SetActive(tag);
            float usable = _barH - 4f;
            // Same sizing as endurance with a 3-pixel minimum: 40 shield on a capacity of 200 with
            // a 170 bar gives 0.2 × 166 = 33.2, so 33.
            float h = show ? Mathf.Min(usable, Mathf.Max(3f, Mathf.Round(Mathf.Clamp01(have / maxHp) * usable))) : 0f;
            float inner = Mathf.Max(2f, _barT - 4f);
            float k = h >= usable - 0.5f || Prefs.Vitals.Variant.Value == 1 ? _health.FillRadius : 0f;
            if (h != _esH || inner != _esW || _health.FillRadius != _esR || k != _esK)
            {
                _esK = k;
                _esH = h; _esW = inner; _esR = _health.FillRadius;
                _es.sizeDelta = new Vector2(inner, h);
                _esFill.SetRadius(_esR, k);
                // A column under half a pixel tall is not drawn.
                _esFill.enabled = h > 0.5f;
            }
            _esFill.SetTurn(Mathf.RoundToInt(Prefs.Vitals.Rot / 90f));
            if (_look == 1)
            {
                // The ring's shield arc in its own colour, pulsing while the shield is being hit.
                _ring.SetShield(show ? Mathf.Clamp01(have / maxHp) : 0f, n,
                    EsRing, hitting ? 0.55f + 0.45f * Mathf.Abs(Mathf.Sin(Time.time * 3f)) : 1f);
            }
            // In the bar look the pulse swings alpha between 0.55 and 0.90.
            if (_look == 0) _esGroup.alpha = hitting ? 0.55f + 0.35f * Mathf.Abs(Mathf.Sin(Time.time * 3f)) : 1f;
            // The badge text and position are rewritten only when the number changes while the
            // badge shows.
            if (!tag || n == _esText) return;
            _esText = n;
            _esBadge.Set(n);
            // Centred over the gauge column and 8 above the bar's top.
            Ui.Place(_esBadge.Root, 0, 0, (_badgeW - _esBadge.Width) * 0.5f, FoodPad + _barH + 8f, _esBadge.Width, 26f);
        }

        // Where the figure sits in the bar: centred at 1, near the bottom at 0, near the top
        // otherwise, kept clear of the ends by its rotated extent.
        private void PlaceRead(bool force)
        {
            int at = (int)Prefs.Vitals.ReadAt.Value;
            float rot = Prefs.Vitals.Rot;
            // Packs position, rounded rotation, bar length and the first figure; font size is
            // compared separately, and force bypasses the check when the text has changed.
            int key = at | Mathf.RoundToInt(rot) << 2 | Mathf.RoundToInt(_barH) << 12 | _hpA << 24;
            if (!force && key == _readKey && _hpTxt.fontSize == _readFs) return;
            _readKey = key;
            _readFs = _hpTxt.fontSize;
            var rt = _hpTxt.rectTransform;
            if (at == 1)
            {
                rt.anchoredPosition = Vector2.zero;
                return;
            }
            // Height is one line at 1.25 times the font size; width is what TMP measures for the
            // current text.
            float h = _hpTxt.fontSize * 1.25f, w = _hpTxt.preferredWidth;
            float rad = rot * Mathf.Deg2Rad;
            // Half the read's extent along the bar: upright that is half its height, turned 90
            // degrees half its width.
            float extent = (Mathf.Abs(Mathf.Sin(rad)) * w + Mathf.Abs(Mathf.Cos(rad)) * h) * 0.5f;
            float half = _barH * 0.5f;
            // Example: font 13, no rotation, bar 170: extent 8.125, so at the bottom cy = -85 + 2
            // + 4 + 8.125 = -70.875.
            float cy = at == 0 ? -half + BarPad + 4 + extent : half - BarPad - 4 - extent;
            rt.anchoredPosition = new Vector2(0, cy);
        }

        // ── Tick ───────────────────────────────────────────────────────────
        public void Tick(Player player)
        {
            // Accent colours are recomputed only when the accent setting's text changes.
            var key = Prefs.Vitals.AccentS.Value;
            if (key != _accKey)
            {
                _accKey = key;
                Color tint;
                if (Prefs.Vitals.TryAccent(out tint))
                {
                    // Top colour is the accent lightened by a quarter, bottom the accent at 72
                    // percent.
                    _hpTop = Color.Lerp(tint, Color.white, 0.25f);
                    _hpBottom = new Color(tint.r * 0.72f, tint.g * 0.72f, tint.b * 0.72f, 1f);
                }
                else { _hpTop = HpTop; _hpBottom = HpBottom; }
                // Makes Paint reapply with the new colours.
                _mode = -1;
            }

            float max = player.GetMaxHealth(), hp = player.GetHealth();
            float frac = max > 0f ? hp / max : 0f;
            var foods = player.GetFoods();
            // With capacity and keep-space on, the full length adds the health each food could
            // still give: max 100 plus a food worth 30 now giving 20 yields 110.
            float full = max;
            if (Plugin.HealthCapacity.Value && Plugin.HealthKeepSpace.Value)
                for (int i = 0; i < foods.Count; i++) full += Mathf.Max(0f, foods[i].m_item.m_shared.m_food - foods[i].m_health);
            // Exponential smoothing factor: at 60 frames per second about 0.14 of the gap closes
            // each frame, so the approach rate holds across frame rates.
            float k = 1f - Mathf.Exp(-Time.deltaTime * 9f);
            // Capped step for the ghost, so one long frame does not drain it at once.
            float dt = Mathf.Min(Time.deltaTime, 0.05f);
            // The first Tick seeds the smoothed values with the current ones.
            if (_dispFull < 0f) { _dispFull = full; _dispHp = _ghostHp = hp; }
            else
            {
                // Snaps when within 0.05 so the approach ends instead of creeping.
                _dispFull = Mathf.Abs(full - _dispFull) < 0.05f ? full : _dispFull + (full - _dispFull) * k;
                // A drop of more than 0.05 moves the shown health down at once and leaves a ghost
                // at the level shown before, held for 0.4 seconds.
                if (hp < _dispHp - 0.05f)
                {
                    // Max keeps an older, higher ghost when hits arrive in quick succession.
                    _ghostHp = Mathf.Max(_ghostHp, _dispHp);
                    _ghostHold = GhostDelay;
                    _dispHp = hp;
                }
                else _dispHp = Mathf.Abs(hp - _dispHp) < 0.05f ? hp : _dispHp + (hp - _dispHp) * k;
                if (_ghostHold > 0f) _ghostHold -= dt;
                else if (_ghostHp > _dispHp) _ghostHp = Mathf.Max(_dispHp, _ghostHp - dt * ((_ghostHp - _dispHp) * 3f + _dispFull * 0.12f));
                // Follows the health back up when healing passes the ghost.
                if (_ghostHp < _dispHp) _ghostHp = _dispHp;
            }

            // ── Depiction and the health read ───────────────────────────────
            int look = Prefs.Vitals.Style.Value == Prefs.Look.Ring ? 1 : 0;
            if (look != _look) ApplyLook(look);
            int readout = Prefs.Vitals.Readout.Value;
            // Readout 0 shows the badge under the bar; 1 and 2 show the read inside it, as current
            // and max or as a percentage.
            bool bottomTag = _look == 0 && readout == 0;
            bool fraction = _look == 0 && (readout == 1 || readout == 2);
            if (_badge.Root.gameObject.activeSelf != bottomTag) _badge.Root.gameObject.SetActive(bottomTag);
            if (_hpTxt.gameObject.activeSelf != fraction) _hpTxt.gameObject.SetActive(fraction);

            // ── Size ───────────────────────────────────────────────────────
            float fx = Prefs.Vitals.Fixed.Value;
            // A fixed length wins, clamped to 48..600; otherwise the capacity-scaled length, or
            // 170 when capacity scaling is off.
            float h = fx > 0f ? Mathf.Clamp(fx, BarMin, 600f)
                : Plugin.HealthCapacity.Value ? Prefs.Vitals.Length(_dispFull, 25f, BarPerHp, BarBase, BarMin, BarMax) : 170f;
            // Thickness is clamped to 8..40 when set, else 24.
            float thick = Prefs.Vitals.Thick.Value > 0f ? Mathf.Clamp(Prefs.Vitals.Thick.Value, 8f, 40f) : 24f;
            if (h != _barH || thick != _barT)
            {
                _barH = h; _barT = thick;
                _health.Resize(thick, h);
            }
            // Runs after the look and size changes, so the repack sees the current width.
            Layout();
            TickShield(full, readout);
            TickEndurance(full, hp);

            _health.SetShape(Prefs.Vitals.Variant.Value, Prefs.Vitals.Rot);
            if (_look == 1)
            {
                // Both looks take fractions of the smoothed capacity, not of max health.
                _ring.Set(_dispFull > 0f ? _dispHp / _dispFull : 0f);
                _ring.SetGhost(_dispFull > 0f && _ghostHp > _dispHp ? _ghostHp / _dispFull : 0f, GhostColor);
                _ring.SetReadout(readout,
                    readout == 2 ? Mathf.RoundToInt(max > 0f ? hp / max * 100f : 0f) : Mathf.CeilToInt(hp),
                    Prefs.Vitals.ShowMax.Value ? Mathf.RoundToInt(max) : -1);
            }
            else
            {
                _health.Set(_dispFull > 0f ? _dispHp / _dispFull : 0f);
                _health.SetGhost(_dispFull > 0f && _ghostHp > _dispHp ? _ghostHp / _dispFull : 0f, GhostColor);
                // Passes max over capacity: with 100 of 110 that is about 0.91; 1 when capacity
                // scaling is off.
                _health.SetLocked(Plugin.HealthCapacity.Value && _dispFull > 0f ? max / _dispFull : 1f);
                _badge.Set(Mathf.CeilToInt(hp));
                if (fraction)
                {
                    // Repainted only when one of the figures or the mode moves.
                    int span = readout == 1 ? Mathf.CeilToInt(hp) : Mathf.RoundToInt(_dispFull > 0f ? hp / max * 100f : 0f);
                    // -1 drops the second figure; percent mode has none.
                    int other = readout == 1 ? (Prefs.Vitals.ShowMax.Value ? Mathf.RoundToInt(max) : -1) : 0;
                    if (span != _hpA || other != _hpB || readout != _hpM || _esVal != _hpS)
                    {
                        _hpA = span; _hpB = other; _hpM = readout; _hpS = _esVal;
                        // Arguments are positional: {0} the figure, {1} the max, {2} the shield.
                        if (readout == 1) _hpTxt.SetText(other < 0 ? (_esVal > 0 ? "{0}  +{2}" : "{0}") : (_esVal > 0 ? "{0} / {1}  +{2}" : "{0} / {1}"), span, other, _esVal);
                        else _hpTxt.SetText(_esVal > 0 ? "{0}%  +{1}" : "{0}%", span, _esVal);
                        // Forced because the text's width may have changed.
                        PlaceRead(true);
                    }
                    else PlaceRead(false);
                }
            }

            _upgrade += Time.deltaTime;
            // Under a quarter of max health while still alive; at zero health there is no pulse.
            bool critical = frac < 0.25f && hp > 0f;
            // The gold flash takes priority over the critical pulse, which takes priority over the
            // plain colours.
            if (_upgrade < 1.2f)
            {
                // The flash curve is sampled at the elapsed share of 1.2 seconds scaled to 0.7.
                float gt = Alerts.Flash(_upgrade * 0.7f / 1.2f, 1.5f);
                Paint(Color.Lerp(_hpTop, Alerts.GoldTop, gt), Color.Lerp(_hpBottom, Alerts.GoldBottom, gt),
                    Color.Lerp(Color.white, Alerts.GoldTint, gt));
                // A non-zero mode makes the plain colours repaint once the flash or pulse ends.
                _mode = 2;
            }
            else if (critical)
            {
                float pw = Alerts.Pulse(1.2f);
                Paint(Color.Lerp(_hpTop, Alerts.BloodBright, pw), Color.Lerp(_hpBottom, Alerts.BloodDeep, pw),
                    Color.Lerp(Color.white, Alerts.RedTint, pw));
                bool v = Plugin.AlertFlash.Value;
                if (_vignette.enabled != v) _vignette.enabled = v;
                if (v)
                {
                    var c = _vignette.color;
                    // Alpha rises from 0.18 by 0.22 times the pulse.
                    c.a = 0.18f + 0.22f * pw;
                    _vignette.color = c;
                }
                _mode = 1;
            }
            else if (_mode != 0)
            {
                _mode = 0;
                Paint(_hpTop, _hpBottom, Color.white);
                _vignette.enabled = false;
            }

            // One tick per 25 points of capacity, when ticks are on.
            int maxHp = Prefs.Vitals.Ticks.Value ? Mathf.RoundToInt(full / 25f) : 0;
            if (maxHp != _maxHp) { _maxHp = maxHp; _health.SetTicks(maxHp); }

            // ── Foods ───────────────────────────────────────────────────────
            Shapes();
            // Alpha between 0.4 and 1.0 for foods that can be eaten again.
            float pulse = 0.7f + Mathf.Sin(Time.time * 5f) * 0.3f;
            // Each food's remaining time is divided by this rate to give the seconds shown.
            float burn = Game.m_foodRate;
            bool timeOn = Prefs.Food.TimeShow.Value;
            // Packs the gap in quarter pixels, the rotation shifted by 360 to stay non-negative
            // down to -360, and the timer switch.
            int tyKey = (Mathf.RoundToInt(Prefs.Food.TimeGap.Value * 4f))
                      | (Mathf.RoundToInt(Prefs.Food.Rot + 360f) << 10)
                      | (timeOn ? 1 << 22 : 0);
            bool nGap = tyKey != _ftKey;
            _ftKey = tyKey;

            // One card per food name: the count goes on the card, and the one with the most time
            // left drives it.
            int slots = 0;
            // Example: foods X, X, Y give two slots with counts 2 and 1, and card 0 follows
            // whichever X has more time; a fourth distinct name finds no slot and is not shown.
            for (int k2 = 0; k2 < foods.Count; k2++)
            {
                var f2 = foods[k2];
                int at = 0;
                // Names are compared by reference first, then by value.
                while (at < slots && !ReferenceEquals(foods[_gIdx[at]].m_item.m_shared.m_name, f2.m_item.m_shared.m_name)
                    && foods[_gIdx[at]].m_item.m_shared.m_name != f2.m_item.m_shared.m_name) at++;
                if (at < slots) { _gCnt[at]++; if (f2.m_time > foods[_gIdx[at]].m_time) _gIdx[at] = k2; }
                else if (slots < 3) { _gIdx[slots] = k2; _gCnt[slots] = 1; slots++; }
            }
            // _doubledAt starts at -100, so the first Tick scans.
            bool doNow = Time.frameCount - _doubledAt >= 20;   // one scan, every 20 frames
            if (doNow) _doubledAt = Time.frameCount;
            for (int i = 0; i < 3; i++)
            {
                var ft = _foodTime[i];
                int n = i < slots ? _gCnt[i] : 0;
                if (n != _foodNLast[i])
                {
                    _foodNLast[i] = n;
                    var ftn = _foodN[i];
                    if (ftn.gameObject.activeSelf != n > 1) ftn.gameObject.SetActive(n > 1);
                    if (n > 1) ftn.SetText("×{0}", n);
                }

                // Between scans the last answer holds.
                bool dbl = i < slots && _dblOn[i];
                // Checks the food that drives the card.
                if (doNow) dbl = i < slots && Pov.On && Pov.Doubled(player, foods[_gIdx[i]].m_name);
                if (dbl != _dblOn[i])
                {
                    _dblOn[i] = dbl;
                    _dbl[i].gameObject.SetActive(dbl);
                }
                if (i < slots)
                {
                    var f = foods[_gIdx[i]];
                    _food[i].SetIcon(f.m_item.GetIcon(), f.CanEatAgain() ? new Color(1f, 1f, 1f, pulse) : Color.white);
                    float total = f.m_item.m_shared.m_foodBurnTime;
                    // The ring shows the share of burn time left.
                    _food[i].SetRing(total > 0f ? f.m_time / total : 0f);
                    if (_foodTime[i].gameObject.activeSelf != timeOn) _foodTime[i].gameObject.SetActive(timeOn);
                    // With timers off the code is reset, so switching them on writes the text
                    // again.
                    if (!timeOn) { _foodLast[i] = int.MinValue; continue; }
                    float left = f.m_time / burn;
                    // Minutes rounded up at a minute or more, else seconds rounded down as a
                    // negative code: 125 seconds gives 3 (3m), 42.7 gives -42 (42s).
                    int t = left >= 60f ? Mathf.CeilToInt(left / 60f) : -Mathf.FloorToInt(left);
                    if (t != _foodLast[i])
                    {
                        _foodLast[i] = t;
                        ft.SetText(t >= 0 ? "{0}m" : "{0}s", t >= 0 ? t : -t);
                        // Colour follows the share of burn time left.
                        ft.color = Core.Palette.Progress(total > 0f ? f.m_time / total : 0f);
                        PlaceFoodTime(i);
                    }
                    else if (nGap) PlaceFoodTime(i);
                    // Seconds blink around 0.4 with a 0.6 swing; minutes stay solid.
                    ft.alpha = t >= 0 ? 1f : GhostDelay + Mathf.Sin(Time.time * 10f) * 0.6f;
                }
                else
                {
                    // An empty card shows no icon, an empty ring and no timer.
                    _food[i].SetIcon(null, Color.white);
                    _food[i].SetRing(0f);
                    if (_foodTime[i].gameObject.activeSelf) _foodTime[i].gameObject.SetActive(false);
                    _foodLast[i] = int.MinValue;
                }
            }
            FoodBusy = slots > 0;

            // ── Abilities (EpicLoot) ──
            TickAbilities();

            // ── Magic Supremacy's inspiration ────────────────────────────────
            TickInspiration(player);

            // ── Magic Supremacy's knowledge ──────────────────────────────────
            MagicSupremacy.TickNative();

            // ── Guardian powers ──────────────────────────────────────────────
            // Passive Powers replaces the whole guardian group (see TickPassive); the legacy
            // path below is only taken when that mod isn't enabled.
            if (PassivePowers.On) { TickPassive(player); return; }

            // ── Guardian power cooldown ─────────────────────────────────────────
            player.GetGuardianPowerHUD(out var cur, out float cd);
            if (cur)
            {
                _gp.SetIcon(cur.m_icon, cd > 0f ? Dim : Color.white);
                // The overlay is the remaining share of the power's cooldown, zero when it has
                // none.
                _gp.SetOverlay(cd > 0f && cur.m_cooldown > 0f ? cd / cur.m_cooldown : 0f);
            }
            else { _gp.SetIcon(null, Color.white); _gp.SetOverlay(0f); }
            PowerBusy = cur && cd > 0f;
            // Same codes as the foods, but seconds round up: 90.2 gives 2 (2m), 12.3 gives -13
            // (13s).
            int t2 = cur && cd > 0f ? (cd >= 60f ? Mathf.CeilToInt(cd / 60f) : -Mathf.CeilToInt(cd)) : int.MinValue;
            if (t2 != _gpLast)
            {
                _gpLast = t2;
                bool gone = t2 == int.MinValue;
                if (_gpTime.gameObject.activeSelf != !gone) _gpTime.gameObject.SetActive(!gone);
                if (!gone) _gpTime.SetText(t2 >= 0 ? "{0}m" : "{0}s", t2 >= 0 ? t2 : -t2);
            }

            var showing = Prefs.Power.KeyShow.Value;
            // A toggled setting forces the keycap refresh on this Tick.
            if (showing != _gpShow) { _gpShow = showing; _keyFrame = -1; }
            int frame = Time.frameCount;
            // Refreshes when forced, after more than 120 frames, or when the key-binding version
            // changes.
            if (_keyFrame < 0 || frame - _keyFrame > 120 || _gpVer != Plugin.KeyVersion)
            {
                _keyFrame = frame;
                _gpVer = Plugin.KeyVersion;
                if (Pad.On)
                {
                    var label = Pad.LabelOf("JoyGP");                       // no label, no keycap
                    _gpKey.Set(label ?? ""); _gpKey.Tint(Pad.TintOf("JoyGP"));
                    _gpKey.Root.gameObject.SetActive(label != null && _gpShow);
                }
                else
                {
                    _gpKey.Set(Plugin.BoundKeyName("GP"));
                    _gpKey.Tint(TextStyles.Key.Color);
                    _gpKey.Root.gameObject.SetActive(_gpShow);
                }
            }
        }

        // ── Guardian (Passive Powers): one gauge per power ──
        // All powers share the player's one guardian cooldown, shown against the mod's maximum.
        // The first gauge is the column's own and stays in the power slot; the rest follow it to
        // the right, and the abilities move over to make room.
        private void TickPassive(Player player)
        {
            // A new count shows columns 1 to n-1 and hides the rest, and forces the inspiration
            // gauge to re-place and the keycaps to refresh; Layout runs earlier in Tick, so the
            // row repacks for the new count on the next Tick.
            int n = LanlaNia.Mods.PassivePowers.Count(player);
            if (n != _ppN)
            {
                for (int i = 1; i < _ppCol.Length; i++) _ppCol[i].gameObject.SetActive(i < n);
                _ppN = n;
                _insAb = -1;
                _keyFrame = -1;
            }
            // A negative cooldown counts as zero.
            float cd = Mathf.Max(0f, player.m_guardianPowerCooldown);
            float cdMax = LanlaNia.Mods.PassivePowers.CooldownMax;
            // One countdown code for every power, since they share the cooldown.
            int tag = cd > 0f ? (cd >= 60f ? Mathf.CeilToInt(cd / 60f) : -Mathf.CeilToInt(cd)) : int.MinValue;

            bool recharging = false;
            // With no powers only gauge 0 needs clearing; columns 1 to 6 are already hidden.
            if (n == 0)
            {
                _gp.SetIcon(null, Color.white);
                _gp.SetOverlay(0f);
                if (_gpTime.gameObject.activeSelf) _gpTime.gameObject.SetActive(false);
                if (_gpKey.Root.gameObject.activeSelf) _gpKey.Root.gameObject.SetActive(false);
                _ppLast[0] = int.MinValue;
                PowerBusy = false;
                return;
            }
            for (int i = 0; i < n; i++)
            {
                var fx = LanlaNia.Mods.PassivePowers.Effect(i);
                // A power shows as recharging only if it can be activated and the shared cooldown
                // is running.
                bool live = LanlaNia.Mods.PassivePowers.CanActivate(i) && cd > 0f;
                recharging |= live;
                _pp[i].SetIcon(fx.m_icon, live ? Dim : Color.white);
                // Overlay is the cooldown as a share of the mod's maximum, clamped to 0..1.
                _pp[i].SetOverlay(live && cdMax > 0f ? Mathf.Clamp01(cd / cdMax) : 0f);
                int t = live ? tag : int.MinValue;
                if (t != _ppLast[i])
                {
                    _ppLast[i] = t;
                    bool gone = t == int.MinValue;
                    if (_ppTime[i].gameObject.activeSelf != !gone) _ppTime[i].gameObject.SetActive(!gone);
                    if (!gone) _ppTime[i].SetText(t >= 0 ? "{0}m" : "{0}s", t >= 0 ? t : -t);
                }
            }
            PowerBusy = recharging;

            var showing = Prefs.Power.KeyShow.Value;
            if (showing != _gpShow) { _gpShow = showing; _keyFrame = -1; }
            int frame = Time.frameCount;
            // Keycaps refresh at most once per 61 frames unless forced or the binding version
            // moved.
            if (_keyFrame >= 0 && frame - _keyFrame <= 60 && _gpVer == Plugin.KeyVersion) return;
            _keyFrame = frame;
            _gpVer = Plugin.KeyVersion;
            for (int i = 0; i < n; i++)
            {
                var key = LanlaNia.Mods.PassivePowers.Key(i);
                // No keycap when keys are hidden by the setting, the power cannot be activated, or
                // no main key is bound.
                bool use = _gpShow && LanlaNia.Mods.PassivePowers.CanActivate(i) && key.MainKey != KeyCode.None;
                if (use) { _ppKey[i].Set(Plugin.KeyName(key)); _ppKey[i].Tint(TextStyles.Key.Color); }
                if (_ppKey[i].Root.gameObject.activeSelf != use) _ppKey[i].Root.gameObject.SetActive(use);
            }
        }
    }
}
