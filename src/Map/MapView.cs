/*
 * Puts a custom world-map layer over the game's large Minimap. It also reuses the vanilla map
 * image, pin names, markers and filters through Harmony field and method accessors that are
 * resolved once when the type initializes. Apply(true) moves the vanilla map image and pin-name
 * root into a stencil-masked frame and fades out the other vanilla chrome. Apply(false) undoes
 * each step from the parents, sibling indices, offsets and sprites saved in the constructor. While
 * the map is applied and open, Tick runs every frame and updates the header, filter chips, pin
 * tools, action panel, scale bar and hover tooltips, caching values so text and layout are only
 * rebuilt when something changes. BeforeUpdateMap and AfterUpdateMap bracket vanilla's map update
 * to ease zoom and fly-to panning, and BeginClose with TickAnim fades the layer out before
 * committing the requested map mode.
 */
using System.Collections.Generic;
using System.Text;
using BepInEx.Configuration;
using HarmonyLib;
using LanlaNia.Components;
using LanlaNia.Core;
using LanlaNia.Inv;
using LanlaNia.Net;
using LanlaNia.Patches;
using LanlaNia.Theme;
using LanlaNia.Hud;
using LanlaNia.Mods;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace LanlaNia.Map;

// World map layer over vanilla's large map. Filters go through Minimap's own delegates,
// and Apply swaps the paint in and out.
public sealed class MapView
{
    /// <summary>
    /// Inset is how far the frame, ring and overlay are pulled in from the root; it is passed
    /// negated to Ui.Stretch.
    /// </summary>
    private const float Inset = 24f;
    /// <summary>
    /// Edge is the shared outer margin for the header pills, tool column, action panel, hint row
    /// and scale pill, and it is also the switch knob's 16×16 size.
    /// </summary>
    private const float Edge = 16f;
    /// <summary>
    /// Tool buttons are square; the column advances by ToolSize plus a 6-unit gap per tool.
    /// </summary>
    private const float ToolSize = 44f;
    /// <summary>
    /// Width of the scale-bar track; TickScale keeps the gold bar within ScaleW - 2 so it stays
    /// inside the track's 1-unit inset.
    /// </summary>
    private const float ScaleW = 80f;
    /// <summary>
    /// Property IDs are looked up once here so that Stencil can set material floats without string
    /// lookups.
    /// </summary>
    private static readonly int StencilId = Shader.PropertyToID("_Stencil");
    private static readonly int StencilComp = Shader.PropertyToID("_StencilComp");
    private static readonly int StencilOp = Shader.PropertyToID("_StencilOp");
    private static readonly int StencilRead = Shader.PropertyToID("_StencilReadMask");
    private static readonly int StencilWrite = Shader.PropertyToID("_StencilWriteMask");
    /// <summary>
    /// Ref accessors to private Minimap fields read and write the live field, so an assignment such
    /// as PinUpdate(_mm) = true changes vanilla's own state directly. VisibleTypes is indexed by
    /// the integer value of a PinType.
    /// </summary>
    private static readonly AccessTools.FieldRef<Minimap, bool[]> VisibleTypes = AccessTools.FieldRefAccess<Minimap, bool[]>("m_visibleIconTypes");
    private static readonly AccessTools.FieldRef<Minimap, Minimap.PinType> SelectedType = AccessTools.FieldRefAccess<Minimap, Minimap.PinType>("m_selectedType");
    private static readonly AccessTools.FieldRef<Minimap, bool> ShowShared = AccessTools.FieldRefAccess<Minimap, bool>("m_showSharedMapData");
    private static readonly AccessTools.FieldRef<Minimap, Vector3> MapOffset = AccessTools.FieldRefAccess<Minimap, Vector3>("m_mapOffset");
    private static readonly AccessTools.FieldRef<Minimap, bool> PinUpdate = AccessTools.FieldRefAccess<Minimap, bool>("m_pinUpdateRequired");
    private static readonly AccessTools.FieldRef<Minimap, Material> LargeShader = AccessTools.FieldRefAccess<Minimap, Material>("m_mapLargeShader");
    /// <summary>
    /// Open delegates to private Minimap methods, so the Minimap instance is passed as the first
    /// argument on each call.
    /// </summary>
    private static readonly System.Action<Minimap, Minimap.PinType> SelectIcon = AccessTools.MethodDelegate<System.Action<Minimap, Minimap.PinType>>(AccessTools.Method(typeof(Minimap), "SelectIcon"));
    private static readonly System.Action<Minimap, Minimap.PinType> ToggleFilter = AccessTools.MethodDelegate<System.Action<Minimap, Minimap.PinType>>(AccessTools.Method(typeof(Minimap), "ToggleIconFilter"));
    private static readonly System.Func<Minimap, Minimap.PinData> ClosestPin = AccessTools.MethodDelegate<System.Func<Minimap, Minimap.PinData>>(AccessTools.Method(typeof(Minimap), "GetClosestPinToCursor"));
    private static readonly System.Action<Minimap, Vector3> CenterMap = AccessTools.MethodDelegate<System.Action<Minimap, Vector3>>(AccessTools.Method(typeof(Minimap), "CenterMap"));
    private static readonly System.Action<Minimap, Player, Quaternion> UpdatePlayerMarker = AccessTools.MethodDelegate<System.Action<Minimap, Player, Quaternion>>(AccessTools.Method(typeof(Minimap), "UpdatePlayerMarker"));
    /// <summary>
    /// GetClosestPin takes a world position, a search radius and a flag; OpenDialog calls it with
    /// vanilla's removal radius scaled by the current zoom.
    /// </summary>
    private static readonly System.Func<Minimap, Vector3, float, bool, Minimap.PinData> ClosestPinAt =
        AccessTools.MethodDelegate<System.Func<Minimap, Vector3, float, bool, Minimap.PinData>>(AccessTools.Method(typeof(Minimap), "GetClosestPin"));
    private static readonly AccessTools.FieldRef<Minimap, float> RemoveRadius = AccessTools.FieldRefAccess<Minimap, float>("m_removeRadius");
    /// <summary>
    /// Exposed so that other map code can fetch the sprite vanilla uses for a pin type.
    /// </summary>
    public static readonly System.Func<Minimap, Minimap.PinType, Sprite> SpriteOf = AccessTools.MethodDelegate<System.Func<Minimap, Minimap.PinType, Sprite>>(AccessTools.Method(typeof(Minimap), "GetSprite"));
    /// <summary>
    /// ScreenToWorldPoint is looked up with an explicit Vector3 parameter list so the overload
    /// taking a screen position is bound.
    /// </summary>
    private static readonly System.Func<Minimap, Vector3, Vector3> ScreenToWorld = AccessTools.MethodDelegate<System.Func<Minimap, Vector3, Vector3>>(AccessTools.Method(typeof(Minimap), "ScreenToWorldPoint", [typeof(Vector3)]));
    internal static readonly System.Func<Minimap, Vector3, bool> IsExplored = AccessTools.MethodDelegate<System.Func<Minimap, Vector3, bool>>(AccessTools.Method(typeof(Minimap), "IsExplored"));

    /// <summary>
    /// Mirrors whether the pin dialog has text focus. It is copied from the dialog each Tick and
    /// cleared whenever the dialog is closed by this class.
    /// </summary>
    public static bool Typing;

    public bool SharedPins => _sharedPins;

    /// <summary>
    /// Read fresh on each access, so a change to the HUD scale or the map scale preference is
    /// picked up by the next SyncSize or animation frame.
    /// </summary>
    private static float Scale => HudRoot.Scale * Prefs.Map.Scale;

    public static bool Enabled => Prefs.Map.Active;

    private readonly Minimap _mm;
    private readonly RectTransform _large;
    private readonly RectTransform _root;
    // Stencil children clip to _frame; the root itself does not mask.
    private readonly RectTransform _frame;
    /// <summary>
    /// Holds all interactive chrome. As a sibling of the frame rather than its child, it is not
    /// clipped by the frame's mask.
    /// </summary>
    private RectTransform _overlay;
    private readonly RectTransform _map;
    private readonly RectTransform _nameRoot; // reparented together with the map
    /// <summary>
    /// The original parents, sibling indices and offsets are captured in the constructor so that
    /// Apply(false) can put the map image and name root back where vanilla had them.
    /// </summary>
    private readonly Transform _mapParent, _nameParent;
    private readonly int _mapIndex, _nameIndex;
    private readonly Vector2 _largeMin, _largeMax, _mapOffMin, _mapOffMax, _nameOffMin, _nameOffMax;
    private readonly Graphic _largeGraphic;
    private readonly Image _marker;
    private readonly Sprite _markerSprite;
    private readonly Vector2 _markerSize;
    private readonly RectTransform _cone;
    /// <summary>
    /// CanvasGroups faded out by Apply(true); Apply(false) restores and then clears them, so each
    /// activation collects a fresh set.
    /// </summary>
    private readonly List<CanvasGroup> _hidden = new(DimCapacity);
    private const int DimCapacity = 12;

    /// <summary>
    /// Header rows: the title with the in-game time, the biome under the cursor, and the
    /// coordinates row (_pcoords), which carries both player and cursor coordinates.
    /// </summary>
    private readonly Pill _title, _cursor, _coords, _pcoords;
    private readonly TextMeshProUGUI _titleTime, _pcoordsXY, _cLabel, _cursorBiome;
    private readonly RectTransform _sepC;
    /// <summary>
    /// There are 16 filter chips. Indices 0–7 follow ChipTypes, 8 is shared pins, 9 and 10 are the
    /// EpicMap toggles, 11 is hidden live marks, 12 is ore, 3, 13 and 14 are kind rules 0, 2 and 3,
    /// and 15 is dungeons. OnChip, TickChips and PinsOf all branch on these indices.
    /// </summary>
    private readonly Chip[] _chips = new Chip[16];
    /// <summary>
    /// Per-chip view state. On mirrors the filter and Hover the pointer, and Last is the count last
    /// painted, where -1 forces a remeasure and repaint.
    /// </summary>
    private sealed class Chip
    {
        public RectTransform Root;
        public Image Bg, Icon;
        public TextMeshProUGUI Text, Count;
        public bool On = true, Hover;
        public int Last = -1;
    }
    private readonly Sprite _chipOn, _chipOff, _chipHover;
    private readonly RectTransform _toolsHost;
    /// <summary>
    /// Ten pin tools, kept parallel to ToolTypes, ToolCustom and ToolIcons by index.
    /// </summary>
    private readonly Tool[] _tools = new Tool[10];
    private sealed class Tool
    {
        public RectTransform Root;
        public Image Bg, Icon;
        public bool On, Hover;
        public readonly Tip Tip = new();
    }
    private readonly Sprite _tool, _toolHover, _toolOn;
    // Bottom-right panel: position switch, shared-map switch, zoom row and the two size sliders
    private readonly RectTransform _actions, _switch;
    private readonly Image _switchBg, _switchOff;
    private readonly RectTransform _knob;
    private readonly TextMeshProUGUI _switchText;
    /// <summary>
    /// The knob's current x and its target: 3 when the position is private and 21 when it is
    /// public.
    /// </summary>
    private float _knobX, _knobTarget;
    private readonly RectTransform _sharedSw, _sharedKnob;
    private readonly Image _sharedBg;
    private readonly TextMeshProUGUI _sharedText;
    /// <summary>
    /// Last scale applied by SyncSize; TickAnim sets it to -1 so the next SyncSize writes the plain
    /// scale back.
    /// </summary>
    private float _lastScale;
    private readonly Tb _zoomIn, _zoomOut, _center;
    private readonly SliderBar _pinSlider, _nameSlider;
    private readonly TextMeshProUGUI _pinLabel, _pinValue, _nameLabel, _nameValue;
    private readonly PinList _list;
    private readonly PortalLinks _links;
    /// <summary>
    /// Hover state for pins, add-on marks and clusters. TickHoverPin compares these by reference to
    /// avoid re-showing the same tooltip each frame.
    /// </summary>
    private Minimap.PinData _hoverPin;
    private RectTransform _hoverMark;
    private MapPins.Cluster _hoverCluster;
    /// <summary>
    /// The value -1 means no slider value has been shown yet. _rowDy is 0 or 32, the downward shift
    /// applied to the lower action rows while the shared-map row is visible.
    /// </summary>
    private float _pinShown = -1, _nameShown = -1, _rowDy;
    private readonly Tip _clusterTip = new();
    private readonly StringBuilder _clusterSb = new(96);
    /// <summary>
    /// Fly-to state: _fly runs from 0 to 1, with 1 meaning idle. _flyLast is the offset last
    /// written, so AfterUpdateMap can tell whether the user panned in between.
    /// </summary>
    private Vector3 _flyFrom, _flyTo, _flyLast;
    private float _fly = 1f;

    private readonly HintRow _hints;

    private readonly RectTransform _scaleHost;
    private readonly RectTransform _scaleBar;
    private readonly TextMeshProUGUI _scaleText;
    private readonly Tip _pinTip = new(), _chipTip = new();
    private readonly PinDialog _dialog;
    private readonly TextMeshProUGUI _toolsLabel;

    private Vector2 _lastSize;
    private bool _applied, _shown;
    private string _lang;
    /// <summary>
    /// _cmode at -1 forces the coordinates row to relayout. The int.MinValue keys force the next
    /// coordinate text to be written.
    /// </summary>
    private int _cmode = -1, _pxyLast = int.MinValue;
    private int _timeKey = -1, _scaleMeters = -1, _scaleShown = -1;
    private string _biomeLast;
    private int _publicState = -1;
    private int _lastSelectedTool = -1;
    private int _sharedState = -1;
    private float _sharedX, _sharedTarget;
    private bool _sharedPins = true;
    private int _xyLast = int.MinValue, _xyOn = -1, _listChip = -1;
    private float _cursorX = -1, _cursorRight, _pW, _cW, _pLw, _cLw;
    private TextMeshProUGUI _cursorXY;
    private float _biomeW, _timeW, _countW;
    private readonly CanvasGroup _group;
    private float _anim;
    private bool _closing;
    private Minimap.MapMode _pendingMode;
    /// <summary>
    /// _minZoom at -1 means Tick has not yet overridden vanilla's m_minZoom.
    /// </summary>
    private float _zoomBefore, _minZoom = -1f;
    private float _zoomCur, _zoomTarget; // animated LargeZoom
    private string _timePrefix;
    /// <summary>
    /// _hintKey starts at -2, which matches neither the desktop key (-1) nor any pad version, so
    /// the first Tick builds the hint row.
    /// </summary>
    private int _hintKey = -2, _padQuiet;

    public MapView(Minimap mm)
    {
        // RestoreFilters runs before any UI exists; it only touches Minimap filter arrays and
        // MapPins state, plus the _sharedPins flag.
        _mm = mm;
        RestoreFilters();
        // The original layout of every vanilla element this class moves or resizes is captured
        // here, before Apply changes any of it.
        _large = (RectTransform)mm.m_largeRoot.transform;
        _largeMin = _large.offsetMin;
        _largeMax = _large.offsetMax;
        _largeGraphic = mm.m_largeRoot.GetComponent<Graphic>();
        _map = mm.m_mapImageLarge.rectTransform;
        _mapParent = _map.parent;
        _mapIndex = _map.GetSiblingIndex();
        _mapOffMin = _map.offsetMin;
        _mapOffMax = _map.offsetMax;
        _nameRoot = mm.m_pinNameRootLarge;
        _nameParent = _nameRoot.parent;
        _nameIndex = _nameRoot.GetSiblingIndex();
        _nameOffMin = _nameRoot.offsetMin;
        _nameOffMax = _nameRoot.offsetMax;
        _marker = mm.m_largeMarker.GetComponent<Image>();
        // The large marker may have no Image; every later sprite swap checks _marker first.
        if (_marker) _markerSprite = _marker.sprite;
        _markerSize = mm.m_largeMarker.sizeDelta;

        // Added as the last child of the large root so it draws over the vanilla children. The
        // centred pivot lets TickAnim scale it around the screen centre.
        _root = Ui.Node(_large, "LanlaNia_Map");
        _root.anchorMin = _root.anchorMax = _root.pivot = new(0.5f, 0.5f);
        _root.localScale = new(Scale, Scale, 1);
        _root.SetAsLastSibling();
        _group = _root.gameObject.AddComponent<CanvasGroup>();
        // An opaque backdrop that takes raycasts, so pointer events over the layer are caught here
        // instead of reaching vanilla elements beneath it.
        Ui.Img(Ui.Stretch(_root, "bg"), null, Palette.Rgba(6, 9, 8, 0.90f)).raycastTarget = true;

        // The sliced white image under a Mask with its graphic hidden gives the frame its rounded
        // clip shape. The reparented map image is clipped to it by the stencil values set in
        // Apply.
        _frame = Ui.Stretch(_root, "frame", -Inset);
        Ui.Img(_frame, Skin.Sliced(64, new BoxStyle(10f, Color.white, Palette.Clear, 0f), -1), Color.white).type = Image.Type.Sliced;
        _frame.gameObject.AddComponent<Mask>().showMaskGraphic = false;
        // The ring is a later sibling of the frame, so the border draws above the clipped map.
        Ui.Skinned(Ui.Stretch(_root, "ring", -Inset), Skin.Sliced(64, Styles.MapFrame, -1), Styles.MapFrame.Pad);

        _overlay = Ui.Stretch(_root, "overlay", -Inset);
        // The cone is a child of the large marker so it follows the marker's position; Heading
        // sets its local rotation.
        _cone = Ui.Center(mm.m_largeMarker, "cone", 0, 0, 220, 220);
        Ui.Img(_cone, Skin.Cone(220, 30f, new(1f, 1f, 1f, 0.14f)), Color.white);
        _cone.SetAsFirstSibling(); // below the marker dot
        _cone.gameObject.SetActive(false);

        _title = new(_overlay, "title", 32, 10, 14, 18, 10, TextStyles.MapTitle, 1.3f);
        Ui.Place(_title.Root, 0, 1, Edge, -16, 60, 32);
        _title.SetIcon(Icons.Get("compass"), Palette.Brass);
        TextStyle sub = TextStyles.MapSub;
        TextStyle val = TextStyles.MapValue;
        TextStyle subLabel = TextStyles.MapSubLabel;
        // Vertical offset that centres a line of height 1.3 × font size inside the 32-tall pill.
        // For a 14-point style, (32 - 18.2) × 0.5 = 6.9, plus the style's baseline.
        _titleTime = Ui.Label(_title.Root, "time", sub, 0, 0, (32 - sub.Size * 1.3f) * 0.5f + sub.Baseline(1.3f), 200, TextAlignmentOptions.TopLeft);
        // The cursor, coords and pcoords pills start at the title's position; TickHeader's first
        // run moves the cursor row to y -54 and the coordinates row to y -92.
        _cursor = new(_overlay, "cursor", 32, 14, 14, 0, 0, TextStyles.MapSubLabel, 1.3f);
        Ui.Place(_cursor.Root, 0, 1, Edge, -16, 60, 32);
        _coords = new(_overlay, "coords", 32, 14, 14, 0, 0, TextStyles.MapSubLabel, 1.3f);
        Ui.Place(_coords.Root, 0, 1, Edge, -16, 60, 32);
        _pcoords = new(_overlay, "pcoords", 32, 14, 14, 0, 0, TextStyles.MapSubLabel, 1.3f);
        Ui.Place(_pcoords.Root, 0, 1, Edge, -16, 60, 32);
        _pcoordsXY = Ui.Label(_pcoords.Root, "xy", sub, 0, 0, (32 - sub.Size * 1.3f) * 0.5f + sub.Baseline(1.3f), 200, TextAlignmentOptions.TopLeft);
        _cursorBiome = Ui.Label(_cursor.Root, "b", val, 0, 0, (32 - val.Size * 1.3f) * 0.5f + val.Baseline(1.3f), 200, TextAlignmentOptions.TopLeft);
        // The cursor coordinates label is parented to the coordinates row, not the cursor pill, so
        // player and cursor coordinates share one row that LayoutCoords lays out.
        _cursorXY = Ui.Label(_pcoords.Root, "cxy", sub, 0, 0, (32 - sub.Size * 1.3f) * 0.5f + sub.Baseline(1.3f), 200, TextAlignmentOptions.TopLeft);
        _cLabel = Ui.Label(_pcoords.Root, "cl", subLabel, 0, 0, (32 - subLabel.Size * 1.3f) * 0.5f + subLabel.Baseline(1.3f), 200, TextAlignmentOptions.TopLeft);
        _sepC = Ui.TL(_pcoords.Root, "sep", 0, 9, 1, 14);
        Ui.Img(_sepC, null, Palette.Rgba(217, 183, 109, 0.3f));
        _coords.Root.gameObject.SetActive(false);
        _cursorXY.gameObject.SetActive(false);

        _chipOn = Skin.Sliced(28, Styles.Chip, -1);
        _chipOff = Skin.Sliced(28, Styles.ChipOff, -1);
        _chipHover = Skin.Sliced(28, Styles.ChipHover, -1);
        // A C# for-loop variable is shared across iterations, so idx copies i for the closures.
        // Otherwise every chip would report the final index.
        for (int i = 0; i < _chips.Length; i++)
        {
            int idx = i;
            Chip c = new();
            c.Root = Ui.TC(_overlay, "chip" + i, 0, Edge, 100, 28);
            c.Bg = Ui.Skinned(c.Root, _chipOn, Styles.Chip.Pad);
            // A transparent full-size image makes the whole chip a raycast target, so hover and
            // clicks register over gaps between the icon and the text.
            Ui.Img(c.Root, null, Palette.Clear).raycastTarget = true;
            UIInputHandler h = c.Root.gameObject.AddComponent<UIInputHandler>();
            h.m_onPointerEnter = _ => { c.Hover = true; PaintChip(c); };
            h.m_onPointerExit = _ => { c.Hover = false; PaintChip(c); };
            h.m_onLeftClick = _ => OnChip(idx);
            h.m_onRightClick = _ => OnChipList(idx);
            LanlaNia.Components.Tooltip.Bind(h, c.Root, () => ChipTip(idx));
            c.Icon = Ui.Icon(c.Root, "i", Icons.Get(ChipIcons[i]), Palette.Brass, 0, 0.5f, 8, 0, 14);
            c.Icon.preserveAspect = true;
            TextStyle ct = TextStyles.ChipText;
            // Chip text starts at x 28, past the 14-unit icon placed at x 8.
            c.Text = Ui.Label(c.Root, "t", ct, 0, 28, (28 - ct.Size * 1.3f) * 0.5f + ct.Baseline(1.3f), 200, TextAlignmentOptions.TopLeft);
            c.Count = Ui.Label(c.Root, "n", TextStyles.ChipCount, 0, 0, (28 - ct.Size * 1.3f) * 0.5f + ct.Baseline(1.3f), 60, TextAlignmentOptions.TopLeft);
            _chips[i] = c;
        }

        // The tool column is anchored to the right edge's middle; its height is set after the
        // loop, once the total height is known.
        _toolsHost = Ui.Place(Ui.Node(_overlay, "tools"), 1, 0.5f, -Edge, 0, 60, 100);
        Ui.Panel(_toolsHost, Skin.Sliced(64, Styles.Glass78, -1), Styles.Glass78);
        TextStyle tl = TextStyles.ToolLabel;
        _toolsLabel = Ui.Label(_toolsHost, "l", tl, 0.5f, 0, 10 + tl.Baseline(1.3f), 60, TextAlignmentOptions.Top);
        _tool = Skin.Sliced(44, Styles.Tool, -1);
        _toolHover = Skin.Sliced(44, Styles.ToolHover, -1);
        _toolOn = Skin.Sliced(44, Styles.ToolOn, -1);
        float y = 10 + tl.Size * 1.3f + 6; // clear the label line, then a breath before the first tool
        for (int i = 0; i < _tools.Length; i++)
        {
            int idx = i;
            // Tool 9, the boss pin, gets a separator and 5 extra units above it.
            if (i == 9)
            {
                Ui.Img(Ui.TL(_toolsHost, "sep", 12, y + 2, 36, 1), null, Palette.Rgba(217, 183, 109, 0.25f)); // the last tool sits apart
                y += 5;
            }
            Tool t = new();
            t.Root = Ui.TL(_toolsHost, "tool" + i, 8, y, ToolSize, ToolSize);
            t.Bg = Ui.Skinned(t.Root, _tool, Styles.ToolOn.Pad);
            Ui.Img(t.Root, null, Palette.Clear).raycastTarget = true;
            UIInputHandler h = t.Root.gameObject.AddComponent<UIInputHandler>();
            h.m_onPointerEnter = _ => { t.Hover = true; PaintTool(t); };
            h.m_onPointerExit = _ => { t.Hover = false; PaintTool(t); };
            h.m_onLeftClick = _ => OnTool(idx);
            LanlaNia.Components.Tooltip.Bind(h, t.Root, () => ToolTip(idx), left: true);
            t.Icon = Ui.Icon(t.Root, "i", Icons.Get(ToolIcons[i]), Palette.Brass, 0.5f, 0.5f, 0, 0, 22);
            t.Icon.preserveAspect = true;
            _tools[i] = t;
            // Vertical stride per tool: 44 + 6 = 50.
            y += ToolSize + 6;
        }
        // Final height: the y position after the last tool plus a 4-unit bottom pad.
        _toolsHost.sizeDelta = new(60, y + 4);

        // The initial height of 92 is replaced by Relocalize and TickActions with 146 plus the
        // shared-row shift.
        _actions = Ui.Place(Ui.Node(_overlay, "actions"), 1, 0, -Edge, Edge, 200, 92);
        Ui.Panel(_actions, Skin.Sliced(64, Styles.Glass78, -1), Styles.Glass78);
        _switch = Ui.TL(_actions, "sw", 12, 10, 40, 22);
        // Two track layers: the off track takes the clicks, and the "on" overlay's alpha follows
        // the knob position in TickActions.
        _switchOff = SwitchBox.TrackImage(_switch, false);
        _switchOff.raycastTarget = true;
        _switchBg = SwitchBox.TrackImage(Ui.Stretch(_switch, "on"), true);
        _switch.gameObject.AddComponent<UIInputHandler>().m_onLeftClick = _ => OnSwitch();
        // The 16×16 knob starts at x 3, the off position.
        _knob = Ui.Place(Ui.Node(_switch, "k"), 0, 0.5f, 3, 0, Edge, Edge);
        Ui.Img(_knob, SwitchBox.KnobSprite, Color.white);
        TextStyle swText = TextStyles.MapValue;
        _switchText = Ui.Label(_actions, "swt", swText, 0, 62, 10 + (22 - swText.Size * 1.3f) * 0.5f + swText.Baseline(1.3f), 300, TextAlignmentOptions.TopLeft);
        // Shared-map switch under the position switch; shown only while vanilla shows its shared-map hint.
        _sharedSw = Ui.TL(_actions, "sw2", 12, 42, 40, 22);
        Graphic ssOff = SwitchBox.TrackImage(_sharedSw, false);
        ssOff.raycastTarget = true;
        _sharedBg = SwitchBox.TrackImage(Ui.Stretch(_sharedSw, "on"), true);
        // The switch flips vanilla's m_showSharedMapData. Shared pins are then hidden unless both
        // this switch and the shared chip (8) are on.
        _sharedSw.gameObject.AddComponent<UIInputHandler>().m_onLeftClick = _ =>
        {
            if (!Plugin.Active) return;
            ShowShared(_mm) = !ShowShared(_mm);
            MapPins.HideShared(_mm, !_sharedPins || !ShowShared(_mm));
            PinUpdate(_mm) = true;
        };
        _sharedKnob = Ui.Place(Ui.Node(_sharedSw, "k"), 0, 0.5f, 3, 0, Edge, Edge);
        Ui.Img(_sharedKnob, SwitchBox.KnobSprite, Color.white);
        _sharedText = Ui.Label(_actions, "swt2", swText, 0, 62, 42f + (22 - swText.Size * 1.3f) * 0.5f + swText.Baseline(1.3f), 300, TextAlignmentOptions.TopLeft);
        _sharedSw.gameObject.SetActive(false);
        _sharedText.gameObject.SetActive(false);
        // LargeZoom is the fraction of the map texture that is visible, so 0.5 halves it (zoom in)
        // and 1.5 enlarges it (zoom out).
        _zoomIn = new(_actions, "zin", "plus", () => Zoom(0.5f));
        _zoomOut = new(_actions, "zout", "minus", () => Zoom(1.5f));
        _center = new(_actions, "center", "target", Center);
        // These row y positions are relative to the panel top; TickActions moves them down by 32
        // while the shared-map row is shown.
        _zoomIn.Root.anchoredPosition = new(12, -42);
        _zoomOut.Root.anchoredPosition = new(54, -42);
        _center.Root.anchoredPosition = new(96, -42);
        _pinLabel = Ui.Label(_actions, "pl", swText, 0, 12, 84 + (22 - swText.Size * 1.3f) * 0.5f + swText.Baseline(1.3f), 120, TextAlignmentOptions.TopLeft);
        // The slider writes the preference in 5% steps: a drag to 0.93 stores Round(18.6) / 20 =
        // 0.95.
        _pinSlider = new(_actions, "ps", 100, 0.5f, 1.5f, v => Plugin.MapPinScale.Value = Mathf.Round(v * 20f) / 20f);
        _pinValue = Ui.Label(_actions, "pv", swText, 1, -12, 84 + (22 - swText.Size * 1.3f) * 0.5f + swText.Baseline(1.3f), 46, TextAlignmentOptions.TopRight);
        _nameLabel = Ui.Label(_actions, "nl", swText, 0, 12, 112 + (22 - swText.Size * 1.3f) * 0.5f + swText.Baseline(1.3f), 120, TextAlignmentOptions.TopLeft);
        _nameSlider = new(_actions, "ns", 100, 0.5f, 1.5f, v => Plugin.MapNameScale.Value = Mathf.Round(v * 20f) / 20f);
        _nameValue = Ui.Label(_actions, "nv", swText, 1, -12, 112 + (22 - swText.Size * 1.3f) * 0.5f + swText.Baseline(1.3f), 46, TextAlignmentOptions.TopRight);
        _hints = new(_overlay);
        Ui.Place(_hints.Root, 0, 0, Edge, Edge, 100, 40); // width set by Build once the row's content is known

        // The scale pill is anchored to the bottom centre; TickScale sets its width from the
        // label.
        _scaleHost = Ui.BC(_overlay, "scale", 0, Edge, 160, 30);
        Ui.Panel(_scaleHost, Skin.Sliced(30, Styles.Pill, -1), Styles.Pill);
        RectTransform seg = Ui.TL(_scaleHost, "bar", 12, 12, ScaleW, 6);
        Ui.Img(Ui.Stretch(seg, "b"), Skin.Sliced(6, Styles.ScaleBar, -1), Color.white).type = Image.Type.Sliced;
        // The gold bar sits 1 unit inside the track; TickScale sets its width in canvas units.
        _scaleBar = Ui.Place(Ui.Node(seg, "h"), 0, 0, 1, 1, 40, 4);
        Ui.Img(_scaleBar, null, Palette.Gold);
        TextStyle scale = TextStyles.Legend;
        // The label starts at x 102, which is the bar's 12-unit offset plus ScaleW (80) plus a
        // 10-unit gap.
        _scaleText = Ui.Label(_scaleHost, "t", scale, 0, 102, (30 - scale.Size * 1.3f) * 0.5f + scale.Baseline(1.3f), 60, TextAlignmentOptions.TopLeft);

        _pcoords.Root.gameObject.SetActive(false); // only when asked for

        // The dialog, pin list and portal links are created last, so they are later siblings that
        // draw over the rest of the overlay.
        _dialog = new(_overlay, this);
        _list = new(_overlay, this);
        _links = new(this, _overlay);
        // The root stays hidden until Apply(true) activates it.
        _root.gameObject.SetActive(false);
    }

    public Minimap Mm => _mm;
    public bool Closing => _closing;

    // Stencil state on the large map's material
    private static void Stencil(Material m, float id, float comp, float read, float write)
    {
        if (!m) return;
        m.SetFloat(StencilId, id);
        m.SetFloat(StencilComp, comp);
        m.SetFloat(StencilOp, 0);
        m.SetFloat(StencilRead, read);
        m.SetFloat(StencilWrite, write);
    }

    /// <summary>
    /// Reuses a CanvasGroup already on the child, or adds one, so each fade goes through a single
    /// group.
    /// </summary>
    private static CanvasGroup Group(Transform t) => t.GetComponent<CanvasGroup>() ?? t.gameObject.AddComponent<CanvasGroup>();

    public void Apply(bool on)
    {
        // Turning off resets vanilla's minimum zoom to 0.01 whenever Tick had overridden it, and
        // this runs even if the view is already off.
        if (!on && _minZoom > 0) { _mm.m_minZoom = 0.01f; _minZoom = -1f; }
        // Repeated calls with the same state do nothing, so the saved originals are never
        // overwritten with modified values.
        if (_applied == on) return;
        _applied = on;
        if (on)
        {
            // Zero offsets stretch the large root over its parent, and its own background graphic
            // is disabled in favour of this layer's backdrop.
            _large.offsetMin = Vector2.zero;
            _large.offsetMax = Vector2.zero;
            if (_largeGraphic) _largeGraphic.enabled = false;
            // vanilla chrome fades out; the map, its click catcher, crosshair and name root stay
            for (int i = 0; i < _large.childCount; i++)
            {
                Transform ch = _large.GetChild(i);
                string n = ch.name;
                // Children are skipped by name: the map, vanilla's outside-click catcher, the
                // gamepad crosshair, the pin-name root and this layer's own root keep working.
                if (ch == _root || n == "map" || n == "OutsideMapClick" || n == "GamepadCrosshair" || n == "large_mapNamePin_root") continue;
                CanvasGroup g = Group(ch);
                g.alpha = 0;
                g.blocksRaycasts = false;
                g.interactable = false;
                _hidden.Add(g);
            }
            // With worldPositionStays false the map takes the frame's space and is stretched to
            // fill it. Making it the first sibling keeps it under the name root and anything else
            // in the frame.
            _map.SetParent(_frame, false);
            _map.anchorMin = Vector2.zero;
            _map.anchorMax = Vector2.one;
            _map.offsetMin = Vector2.zero;
            _map.offsetMax = Vector2.zero;
            _map.SetAsFirstSibling();
            _nameRoot.SetParent(_frame, false);
            _nameRoot.anchorMin = Vector2.zero;
            _nameRoot.anchorMax = Vector2.one;
            _nameRoot.offsetMin = Vector2.zero;
            _nameRoot.offsetMax = Vector2.zero;
            // The map is taken out of Unity's automatic masking so the stencil values written
            // directly on the large-map material decide the clipping.
            _mm.m_mapImageLarge.maskable = false;
            Stencil(LargeShader(_mm), 1, 3, 1, 0);
            if (_marker) _marker.sprite = Icons.Get("marker");
            // The layer uses its own 30×30 marker sprite; the original sprite and size are
            // restored on Apply(false).
            _mm.m_largeMarker.sizeDelta = new(30, 30);
            LanlaNia.Hud.MinimapView.ShipMarker(_mm.m_largeShipMarker, true);
            _cone.gameObject.SetActive(Plugin.MapCone.Value);
            _root.gameObject.SetActive(true);
            // Requests a pin rebuild so vanilla re-places the pins inside the resized map rect.
            PinUpdate(_mm) = true;
            return;
        }
        // The off path reverses each change of the on path, using the values captured in the
        // constructor.
        _root.gameObject.SetActive(false);
        _large.offsetMin = _largeMin;
        _large.offsetMax = _largeMax;
        if (_largeGraphic) _largeGraphic.enabled = true;
        for (int i = 0; i < _hidden.Count; i++)
        {
            _hidden[i].alpha = 1;
            _hidden[i].blocksRaycasts = true;
            _hidden[i].interactable = true;
        }
        // Cleared so that the next Apply(true) does not fade the same groups twice or keep stale
        // ones.
        _hidden.Clear();
        _map.SetParent(_mapParent, false);
        _map.SetSiblingIndex(_mapIndex);
        _map.offsetMin = _mapOffMin;
        _map.offsetMax = _mapOffMax;
        _nameRoot.SetParent(_nameParent, false);
        _nameRoot.SetSiblingIndex(_nameIndex);
        _nameRoot.offsetMin = _nameOffMin;
        _nameRoot.offsetMax = _nameOffMax;
        _mm.m_mapImageLarge.maskable = true;
        Stencil(LargeShader(_mm), 0, 8, 255, 255);
        if (_marker) _marker.sprite = _markerSprite;
        _mm.m_largeMarker.sizeDelta = _markerSize;
        LanlaNia.Hud.MinimapView.ShipMarker(_mm.m_largeShipMarker, false);
        _cone.gameObject.SetActive(false);
        // Pin state owned by MapPins is put back and the custom tool selection is cleared, so
        // vanilla sees its own pins and a plain pin type again.
        MapPins.Restore(_mm);
        MapPins.SelectedCustom = 0;
        _dialog.Close();
        _list.Close();
        Typing = false;
        PinUpdate(_mm) = true;
    }

    // Filters are ours to persist; minimap.json stays readable by vanilla.
    private void RestoreFilters()
    {
        // The saved value is a comma-separated token list. "s" turns shared pins off, "u" and "o"
        // hide the dungeon and ore types, "k0" to "k4" hide a kind rule, "3" hides kind 0, and
        // other numbers hide the chip type at that index. For example, "0,s,k2" hides Icon0, turns
        // shared pins off and hides kind 2.
        string s = Plugin.MapFilters.Value;
        if (string.IsNullOrEmpty(s)) return;
        // The array is fetched again after each Extend, because the field may then refer to a new,
        // longer array.
        bool[] vis = VisibleTypes(_mm);
        foreach (string t in s.Split(','))
        {
            string k = t.Trim();
            if (k == "s") { _sharedPins = false; continue; }
            if (k == "u") { MapPins.Extend(_mm, (int)MapPins.Dungeon + 1); vis = VisibleTypes(_mm); vis[(int)MapPins.Dungeon] = false; continue; }
            if (k == "o") { MapPins.Extend(_mm, (int)MapPins.Ore + 1); vis = VisibleTypes(_mm); vis[(int)MapPins.Ore] = false; MapPins.KindHidden[1] = true; continue; }
            if (k.Length == 2 && k[0] == 'k' && k[1] is >= '0' and <= '4') { MapPins.KindHidden[k[1] - '0'] = true; continue; }
            if (k == "3") { MapPins.KindHidden[0] = true; continue; } // kind 0 rule
            // Unknown, non-numeric or out-of-range tokens are skipped. Token "3" is handled above,
            // so chip 3 never hides the Icon3 type itself.
            if (!int.TryParse(k, out int idx) || idx < 0 || idx >= ChipTypes.Length) continue;
            // The token is a chip index and is mapped through ChipTypes to a pin type index before
            // indexing the visibility array.
            int vi = (int)ChipTypes[idx]; // type index, not chip index
            // Guards against a type index beyond the current visibility array.
            if (vi < vis.Length) vis[vi] = false;
            // Hiding houses (Icon1) also hides beds, which is the same pairing OnChip keeps.
            if (ChipTypes[idx] == Minimap.PinType.Icon1) vis[(int)Minimap.PinType.Bed] = false;
            // The vehicle chip also controls kind rule 4.
            if (idx == 7) MapPins.KindHidden[4] = true;
        }
        // Live ship, cart and portal marks take the restored visibility of their parent filters.
        MirrorLive(vis);
    }

    private void SaveFilters()
    {
        // Only hidden filters are written, so an empty string means everything is visible. Chip 3
        // is skipped because the Icon3 type always stays visible; its state is written as "k0"
        // instead. For example, Icon0 hidden, shared off and kind 2 hidden give "0,s,k2", which
        // RestoreFilters reads back to the same state.
        bool[] vis = VisibleTypes(_mm);
        var sb = new StringBuilder(24);
        for (int i = 0; i < ChipTypes.Length; i++)
        {
            int vi = (int)ChipTypes[i];
            // Each token after the first is preceded by a comma.
            if (i != 3 && vi < vis.Length && !vis[vi]) sb.Append(sb.Length > 0 ? "," : "").Append(i);
        }
        if (!_sharedPins) sb.Append(sb.Length > 0 ? "," : "").Append('s');
        int ore = (int)MapPins.Ore; if (ore < vis.Length && !vis[ore]) sb.Append(sb.Length > 0 ? "," : "").Append('o');
        int dng = (int)MapPins.Dungeon; if (dng < vis.Length && !vis[dng]) sb.Append(sb.Length > 0 ? "," : "").Append('u');
        // Kinds 1 and 4 are not written as "k" tokens because they are restored through "o" and
        // the vehicle chip index 7.
        if (MapPins.KindHidden[0]) sb.Append(sb.Length > 0 ? "," : "").Append("k0");
        if (MapPins.KindHidden[2]) sb.Append(sb.Length > 0 ? "," : "").Append("k2");
        if (MapPins.KindHidden[3]) sb.Append(sb.Length > 0 ? "," : "").Append("k3");
        Plugin.MapFilters.Value = sb.ToString();
    }

    /// <summary>
    /// Builds the chip tooltip from its label and on/off text; chips 9 and 10 get no list hint
    /// because OnChipList ignores them.
    /// </summary>
    private Tip ChipTip(int i)
    {
        Chip c = _chips[i];
        return Tips.Text(_chipTip, c.Text.text, (c.On ? Loc.ChipOnTip : Loc.ChipOffTip) + (i == 9 || i == 10 ? "" : "\n\n" + Loc.ChipListHint));
    }

    /// <summary>
    /// Pin types behind chips 0–7, in chip order; the last entry is the custom vehicle type from
    /// MapPins.
    /// </summary>
    private static readonly Minimap.PinType[] ChipTypes =
    [
        Minimap.PinType.Icon0, Minimap.PinType.Icon1, Minimap.PinType.Icon2, Minimap.PinType.Icon3,
        Minimap.PinType.Icon4, Minimap.PinType.Boss, Minimap.PinType.Death, MapPins.Vehicle,
    ];

    /// <summary>
    /// Icon names for all 16 chips, in chip-index order.
    /// </summary>
    private static readonly string[] ChipIcons =
        ["flame", "house", "hammer", "dot", "portal", "stag", "tomb", "ship",
         "eye", "swords", "chest", "eyeoff", "ore", "bag", "alert", "dungeon"];

    private void OnChip(int i)
    {
        // Each chip index has its own branch. Every branch except the EpicMap toggles changes
        // Minimap or MapPins state directly, and SaveFilters runs after every accepted click.
        if (!Plugin.Active) return;
        // The ore chip grows the visibility array if needed, toggles the ore type and sets kind
        // rule 1 to the same hidden state. Kinds then reasserts Icon3 and the shared-pin filter.
        if (i == 12) { bool[] v = VisibleTypes(_mm); int oi = (int)MapPins.Ore; MapPins.Extend(_mm, oi + 1); v = VisibleTypes(_mm); v[oi] = !v[oi]; MapPins.KindHidden[1] = !v[oi]; Kinds(); }
        else if (i == 15) { int di = (int)MapPins.Dungeon; MapPins.Extend(_mm, di + 1); bool[] v = VisibleTypes(_mm); v[di] = !v[di]; }
        else if (i is 3 or 13 or 14) { int k = i == 3 ? 0 : i == 13 ? 2 : 3; MapPins.KindHidden[k] = !MapPins.KindHidden[k]; Kinds(); }
        else if (i == 11) LiveMarks.ToggleHidden();
        else if (i == 8) { _sharedPins = !_sharedPins; MapPins.HideShared(_mm, !_sharedPins || !ShowShared(_mm)); PinUpdate(_mm) = true; }
        else if (i >= 9)
        {
            // Chips 9 and 10 map to EpicMap toggles 0 and 1; flipping isOn hands the change to
            // that toggle, and a missing toggle leaves nothing to do.
            Toggle t = LanlaNia.Mods.EpicMap.Toggle(i - 9);
            if (t) t.isOn = !t.isOn;
        }
        else
        {
            // Other chips go through vanilla's own ToggleIconFilter for their pin type.
            ToggleFilter(_mm, ChipTypes[i]);
            // Kind rule 4 follows the vehicle type's new visibility.
            if (i == 7) { MapPins.KindHidden[4] = !VisibleTypes(_mm)[(int)MapPins.Vehicle]; Kinds(); }
            // beds follow the houses chip
            if (ChipTypes[i] == Minimap.PinType.Icon1) { bool[] v = VisibleTypes(_mm); v[(int)Minimap.PinType.Bed] = v[(int)Minimap.PinType.Icon1]; }
            // Live ship, cart and portal marks copy their parent filters after the change.
            MirrorLive(VisibleTypes(_mm));
        }
        // Saved after every chip click; the hidden-marks chip (11) changes nothing that
        // SaveFilters encodes.
        SaveFilters();
    }

    // The kind rules are our own filter layer, so the Icon3 type they live on stays visible.
    private void Kinds()
    {
        bool[] vis = VisibleTypes(_mm);
        int si = (int)Minimap.PinType.Icon3; if (si < vis.Length && !vis[si]) { vis[si] = true; PinUpdate(_mm) = true; }
        // Reapplies shared-pin hiding, which stays on unless both the shared chip and vanilla's
        // shared-data switch are on.
        MapPins.HideShared(_mm, !_sharedPins || !ShowShared(_mm));
    }

    // live ships and carts follow the vehicle filter, live portals the portal filter
    private static void MirrorLive(bool[] vis)
    {
        int td = (int)MapPins.Vehicle;
        if (vis.Length <= (int)LiveMarks.PinPortal) return;
        vis[(int)LiveMarks.PinShip] = vis[td];
        vis[(int)LiveMarks.PinCart] = vis[td];
        vis[(int)LiveMarks.PinPortal] = vis[6];
    }

    /// <summary>
    /// Right-click opens the chip's pin list. Chips 9 and 10 have no list, and a second right-click
    /// on the same chip closes it.
    /// </summary>
    private void OnChipList(int i)
    {
        if (!Plugin.Active) return;
        if (i is 9 or 10) return;
        if (_list.Open && _listChip == i) { _list.Close(); return; }
        _listChip = i;
        RectTransform root = _chips[i].Root;
        string label = _chips[i].Text.text;
        // The hidden-marks chip lists LiveMarks' hidden set, with unhiding as the row action.
        // Every other chip lists PinsOf for that chip, with RemoveListed as the row action.
        if (i == 11) _list.ShowSet(label, root, LiveMarks.HiddenPins, LiveMarks.Unhide, Loc.HiddenHint);
        else if (i == 12) _list.ShowSet(label, root, () => PinsOf(12), RemoveListed);
        else _list.ShowSet(label, root, () => PinsOf(i), RemoveListed);
    }
    // Same chip, same rows every right-click.
    private List<Minimap.PinData> PinsOf(int i)
    {
        // A new list is built on each call. Kinds are only read for Icon3 pins and are -1
        // otherwise, so the kind-based cases never match pins of other types.
        var o = new List<Minimap.PinData>(16);
        var all = MapPins.PinList(_mm);
        for (int k = 0; k < all.Count; k++)
        {
            Minimap.PinType t = all[k].m_type;
            int kind = t == Minimap.PinType.Icon3 ? MapPins.Kind(all[k]) : -1;
            // Chip 8 matches any pin with a non-zero owner, which is a shared pin. The default
            // case adds the extra types each chip controls: vehicle kind 4 and live ships and
            // carts for chip 7, beds for chip 1, and live portals for chip 4.
            bool m = i switch
            {
                14 => kind == 3,
                13 => kind == 2,
                3 => kind == 0,
                15 => t == MapPins.Dungeon,
                12 => t == MapPins.Ore || kind == 1,
                8 => all[k].m_ownerID != 0,
                _ => t == ChipTypes[i]
                    || (i == 7 && (kind == 4 || t == LiveMarks.PinShip || t == LiveMarks.PinCart))
                    || (i == 1 && t == Minimap.PinType.Bed)
                    || (i == 4 && t == LiveMarks.PinPortal)
            };
            if (m) o.Add(all[k]);
        }
        return o;
    }
    /// <summary>
    /// Automatic pins are forgotten by OreScout and live marks are toggled rather than removed.
    /// Unsaved non-death pins are left alone. Saved pins and deaths are removed from both the
    /// custom store and vanilla's list, and then a pin refresh is requested.
    /// </summary>
    private void RemoveListed(Minimap.PinData pin)
    {
        if (MapPins.IsAuto(pin.m_type)) { OreScout.Forget(pin); return; }
        if (LiveMarks.IsPin(pin)) { LiveMarks.Toggle(_mm, pin); return; }
        if (!pin.m_save && pin.m_type != Minimap.PinType.Death) return;
        MapPins.RemoveCustom(Player.m_localPlayer, pin.m_pos);
        _mm.RemovePin(pin);
        RequestPins(_mm);
    }

    /// <summary>
    /// Runs when Loc.Stamp changes. Because _lang starts null, this includes the first Tick. It
    /// resets every cache that depends on text width, so the following Tick remeasures everything
    /// in the new language.
    /// </summary>
    private void Relocalize()
    {
        _title.SetText(Loc.WorldMap);
        _cursor.SetText(Loc.UnderCursor);
        _coords.SetText(Loc.CursorCoords);
        _cLabel.text = Loc.CursorCoords;
        _cmode = -1; // next Tick relays the row out
        _toolsLabel.text = Loc.PinLabel;
        _chips[0].Text.text = Loc.ChipFires;
        _chips[1].Text.text = Loc.ChipHouses;
        _chips[2].Text.text = Loc.ChipBenches;
        _chips[3].Text.text = Loc.ChipDots;
        _chips[4].Text.text = Loc.ChipPortals;
        _chips[5].Text.text = Loc.ChipBosses;
        _chips[6].Text.text = Loc.ChipDeaths;
        _chips[7].Text.text = Loc.ChipVehicles;
        _chips[8].Text.text = Loc.ChipShared;
        _chips[12].Text.text = Loc.ChipOre;
        _chips[13].Text.text = Loc.ChipChests;
        _chips[14].Text.text = Loc.ChipDanger;
        _chips[15].Text.text = Loc.ChipDungeon;
        // The EpicMap chips reuse that mod's own localization keys.
        _chips[9].Text.text = Localization.instance.Localize("$mod_epicloot_merchant_bounties"); // exactly the map's label
        _chips[10].Text.text = Localization.instance.Localize("$mod_epicloot_merchant_treasuremaps");
        _chips[11].Text.text = Loc.ChipHiddenMarks;
        _switchText.text = Loc.PublicPosition;
        _sharedText.text = Loc.MapSharedAreas;
        _center.SetLabel(Loc.ToPlayer);
        _zoomIn.SetLabel(null); // icon only
        _zoomOut.SetLabel(null);
        // The hint row is rebuilt for the current device, and its key is recorded so that Tick
        // does not rebuild it again.
        _hints.Build(Pad.On);
        _hintKey = Pad.On ? Pad.Version : -1;
        _pinLabel.text = Loc.MapPinsSize;
        _nameLabel.text = Loc.MapNamesSize;
        // The panel width is the widest of three rows: switch row 62 + label + 12, zoom row 96 +
        // centre button + 12, and slider row 12 + label + 12 + 120 + 8 + 46 + 12. A slider label
        // of 80 gives at least 290.
        float aw = Mathf.Max(Ui.Measure(_switchText, _switchText.text).x, Ui.Measure(_sharedText, _sharedText.text).x);
        float labW = Mathf.Ceil(Mathf.Max(Ui.Measure(_pinLabel, _pinLabel.text).x, Ui.Measure(_nameLabel, _nameLabel.text).x));
        float boxW = Mathf.Max(62 + aw + 12, 96 + _center.Width + 12, 12 + labW + 12 + 120 + 8 + 46 + 12);
        // The slider gets the width left over after the label, gaps and the 46-unit readout. For a
        // panel of 290 and a label of 80, that is 120.
        float sw = boxW - 12 - labW - 12 - 8 - 46 - 12;
        // The centre button starts at x 96, so boxW - 108 makes its right edge end 12 units from
        // the panel edge.
        _center.Stretch(boxW - 12 - 84 - 12);
        // The height and slider rows include the current shared-row shift, so relocalizing while
        // that row is visible keeps them aligned.
        _actions.sizeDelta = new(boxW, 146 + _rowDy);
        _pinSlider.Root.sizeDelta = new(sw, 22);
        _pinSlider.Root.anchoredPosition = new(12 + labW + 12, -84 - _rowDy);
        _nameSlider.Root.sizeDelta = new(sw, 22);
        _nameSlider.Root.anchoredPosition = new(12 + labW + 12, -112 - _rowDy);
        // These resets force the slider readouts, chip counts, time, biome, scale label and
        // coordinate widths to be rewritten on the next Tick.
        _pinShown = _nameShown = -1;
        for (int i = 0; i < _chips.Length; i++) _chips[i].Last = -1; // counts repaint in the new locale
        _timeKey = -1;
        _biomeLast = null;
        _scaleMeters = _scaleShown = -1;
        _timePrefix = null; // slots remeasure on the first Tick
        _xyOn = -1; // cursor slot remeasures on the first Tick
        // The biome slot starts at the dash's width and grows to the widest localized biome name.
        // Names that come back as "[" markers are untranslated and are skipped.
        _biomeW = Ui.Measure(_cursorBiome, "—").x;
        Localization loc = Localization.instance; // an absent term reads back as its own "[$key]" marker
        foreach (string n in System.Enum.GetNames(typeof(Heightmap.Biome))) // widest biome name in this locale
        {
            if (n == "None" || n == "All") continue;
            string s = loc.Localize("$biome_" + n.ToLowerInvariant());
            if (!s.StartsWith("[", System.StringComparison.Ordinal)) _biomeW = Mathf.Max(_biomeW, Ui.Measure(_cursorBiome, s).x);
        }
        // Chip counts are given at least the width of "00" so the chip row does not shift as a
        // count goes from 9 to 10.
        _countW = Ui.Measure(_chips[0].Count, "00").x; // two-digit counts keep the chip width steady
    }

    /// <summary>
    /// Hover only changes the background of chips that are on; off chips use a single muted colour
    /// for text, count and icon.
    /// </summary>
    private void PaintChip(Chip c)
    {
        c.Bg.sprite = c.On ? (c.Hover ? _chipHover : _chipOn) : _chipOff;
        Color fg = c.On ? Palette.Parchment : Palette.Hex(0x8C8070, 1f);
        c.Text.color = fg;
        c.Count.color = c.On ? Palette.Gold : Palette.Hex(0x8C8070, 1f);
        c.Icon.color = c.On ? Palette.Brass : Palette.Hex(0x8C8070, 1f);
    }

    // Glyph tint carries the selection
    private void PaintTool(Tool t) { t.Bg.sprite = t.On ? _toolOn : (t.Hover ? _toolHover : _tool); t.Icon.color = t.On ? Palette.Parchment : Palette.Brass; }

    /// <summary>
    /// Tool 0 gets the general tool tip and custom-kind tools get the custom tip; the others show
    /// only their type name.
    /// </summary>
    private Tip ToolTip(int i) => Tips.Text(_tools[i].Tip, MapPins.TypeName(ToolTypes[i], ToolCustom[i]), i == 0 ? Loc.ToolTip : ToolCustom[i] > 0 ? Loc.ToolCustomTip : null);

    // Tools 5..8 place custom kinds on Icon3.
    private static readonly Minimap.PinType[] ToolTypes =
        [Minimap.PinType.Icon0, Minimap.PinType.Icon1, Minimap.PinType.Icon2,
         Minimap.PinType.Icon3, Minimap.PinType.Icon4, Minimap.PinType.Icon3, Minimap.PinType.Icon3, Minimap.PinType.Icon3,
         Minimap.PinType.Icon3, Minimap.PinType.Boss];
    /// <summary>
    /// Runs parallel to ToolTypes: a tool is selected when vanilla's selected type and
    /// MapPins.SelectedCustom both match its entries.
    /// </summary>
    private static readonly int[] ToolCustom = [0, 0, 0, 0, 0, 1, 2, 3, 4, 0];
    private static readonly string[] ToolIcons =
        ["flame", "house", "hammer", "dot", "portal",
         "ore", "bag", "alert", "ship", "stag"];
    /// <summary>
    /// The custom kind is set before vanilla's SelectIcon. Resetting _lastSelectedTool makes the
    /// next TickTools repaint every tool.
    /// </summary>
    private void OnTool(int i) { if (!Plugin.Active) return; MapPins.SelectedCustom = ToolCustom[i]; SelectIcon(_mm, ToolTypes[i]); _lastSelectedTool = -1; } // re-sync glyph tints next Tick

    /// <summary>
    /// A positive d moves the element down, because anchored y decreases downward.
    /// </summary>
    private static void Shift(RectTransform rt, float d) => rt.anchoredPosition = new(rt.anchoredPosition.x, rt.anchoredPosition.y - d);

    /// <summary>
    /// Only asks ZNet to flip the public-position flag; TickActions moves the knob once
    /// IsReferencePositionPublic reports the change.
    /// </summary>
    private void OnSwitch()
    {
        if (!Plugin.Active || !ZNet.instance) return;
        ZNet.instance.SetPublicReferencePosition(!ZNet.instance.IsReferencePositionPublic());
    }

    /// <summary>
    /// Both markers rotate by -yaw about z. The cone's local rotation of yaw - camera yaw combines
    /// with its parent's -yaw to a net -camera yaw, so the cone shows the camera's view direction
    /// while the marker shows the player's.
    /// </summary>
    public void Heading(Player player, Quaternion cam)
    {
        float yaw = LanlaNia.Hud.MinimapView.MarkerYaw(player, cam);
        Quaternion rot = Quaternion.Euler(0, 0, -yaw);
        _mm.m_smallMarker.rotation = rot;
        _mm.m_largeMarker.rotation = rot;
        bool cone = Plugin.MapCone.Value; // runtime toggle without an Apply cycle
        // The cone is only activated while the map is open.
        if (_cone.gameObject.activeSelf != cone && _shown) _cone.gameObject.SetActive(cone);
        if (cone) _cone.localRotation = Quaternion.Euler(0, 0, yaw - cam.eulerAngles.y);
    }

    private void Zoom(float k)
    {
        // preference is re-read here, not cached: a runtime toggle takes effect on the next press
        if (Plugin.MapZoom.Value == Plugin.ZoomMode.Instant || !_shown)
        {
            // Instant mode, or a press while the map is closed, applies the factor directly, with
            // no clamp. For example, 0.2 × 0.5 gives 0.1.
            _mm.LargeZoom = _mm.LargeZoom * k;
            _zoomCur = _zoomTarget = _mm.LargeZoom;
            PinUpdate(_mm) = true;
            return;
        }
        // Otherwise only the target moves, clamped to vanilla's zoom range, and AfterUpdateMap
        // eases toward it.
        _zoomTarget = Mathf.Clamp(_zoomTarget * k, _mm.m_minZoom, _mm.m_maxZoom);
    }

    /// <summary>
    /// The map is centred on the player plus this offset, so zeroing it recentres on the player at
    /// the next update.
    /// </summary>
    private void Center()
    {
        MapOffset(_mm) = Vector3.zero;
        PinUpdate(_mm) = true;
    }

    /// <summary>
    /// Maps a world position to map-texture UV and then through the image's uvRect into the map
    /// rect's local space. With texture size 2048 and pixel size 12, x 0 gives u 0.5. With a uvRect
    /// starting at 0.4 and 0.2 wide, and a rect 1000 wide from -500, that gives (0.1 / 0.2) × 1000
    /// - 500 = 0.
    /// </summary>
    public Vector2 WorldToLocal(Vector3 pos)
    {
        int ts = _mm.m_textureSize;
        float px = _mm.m_pixelSize;
        float u = (pos.x / px + ts / 2f) / ts;
        float v = (pos.z / px + ts / 2f) / ts;
        Rect uv = _mm.m_mapImageLarge.uvRect;
        Rect r = _map.rect;
        return new((u - uv.xMin) / uv.width * r.width + r.xMin, (v - uv.yMin) / uv.height * r.height + r.yMin);
    }

    public RectTransform Root => _root;
    public RectTransform MapRect => _map;

    // Re-fits the root whenever the large map's size or the UI scale changes
    private void SyncSize()
    {
        Vector2 sz = _large.rect.size;
        float scale = Scale;
        // Does nothing unless the large map's size or the effective scale changed since the last
        // call.
        if (sz == _lastSize && scale == _lastScale) return;
        _lastSize = sz;
        _lastScale = scale;
        _root.localScale = new(scale, scale, 1);
        // For example, a 1920-wide screen at scale 1.5 gives a size of 1280, which localScale
        // brings back to 1920.
        _root.sizeDelta = sz / scale; // scaled width fills the whole screen
    }

    public void Tick()
    {
        // Does nothing unless Apply(true) is in effect.
        if (!_applied) return;
        // A preference of 2 gives a minimum zoom of 0.005, twice as close as vanilla's 0.01;
        // vanilla's field is only written when the value changes.
        float zmin = 0.01f / Plugin.MapZoomIn.Value; // allows deeper zoom in
        if (zmin != _minZoom) { _minZoom = zmin; _mm.m_minZoom = zmin; }
        // On opening, the tooltip system is attached, the tool and chip caches are invalidated,
        // the fade starts from alpha 0 and the zoom easing starts at vanilla's zoom. On closing,
        // the dialog, list, hover and fly-to are dropped.
        bool shown = _mm.m_mode == Minimap.MapMode.Large;
        if (shown != _shown)
        {
            _shown = shown;
            if (shown) { LanlaNia.Components.Tooltip.Init(_mm.transform, Scale); LanlaNia.Components.Tooltip.Attach(_mm.transform); _lastSelectedTool = -1; foreach (Chip ch in _chips) ch.Last = -1; _anim = 0; _closing = false; _group.alpha = 0; _zoomCur = _zoomTarget = _mm.LargeZoom; }
            else { _dialog.Close(); _list.Close(); Typing = false; _hoverCluster = null; _fly = 1; LanlaNia.Components.Tooltip.Hide(); }
        }
        // While the large map is not shown, nothing below runs.
        if (!shown) return;
        SyncSize();
        TickAnim();
        // The language check runs before any painting, so a locale change is measured and drawn in
        // the same frame.
        string lang = Loc.Stamp;
        if (lang != _lang) { _lang = lang; Relocalize(); }
        TickHeader();
        TickChips();
        TickTools();
        TickActions();
        TickScale();
        // The dialog ticks before Typing is copied, so the flag reflects this frame's focus.
        MapPins.Tick();
        _dialog.Tick();
        _list.Tick();
        Typing = _dialog.Typing;
        TickHoverPin();
        // Portal links use the pin that was hovered in the previous frame, because TickHoverPin
        // updates _hoverPin just after.
        _links.Tick(_hoverPin);
        LanlaNia.Components.Tooltip.Tick(true);
        // -1 stands for desktop and a pad version for gamepad, so both a device switch and a pad
        // change rebuild the hint row.
        int pv = Pad.On ? Pad.Version : -1;
        if (pv != _hintKey) { _hintKey = pv; _hints.Build(pv >= 0); } // glyphs follow the active device
    }

    // Header: title with day and time, biome under the cursor, and the optional coordinates row
    private void TickHeader()
    {
        EnvMan env = EnvMan.instance;
        // The time text changes once per game minute, keyed as day × 1440 + minute; a day fraction
        // of 0.5 gives minute 720, shown as "12:00". When the day prefix changes, the slot is
        // measured as the widest of "00:00" through "99:99" so it does not jitter. The time is
        // then placed after the title and its divider, and clearing _biomeLast makes the cursor
        // row lay out again.
        if (env) { int minutes = Mathf.FloorToInt(env.GetDayFraction() * 1440); int key = env.GetDay() * 1440 + minutes; if (key != _timeKey) { _timeKey = key; string pre = Loc.Day + " " + env.GetDay() + " · "; _titleTime.text = pre + (minutes / 60).ToString("00") + ":" + (minutes % 60).ToString("00"); if (pre != _timePrefix) { _timePrefix = pre; _timeW = 0; for (int d = 0; d < 10; d++) { string dd = new((char)('0' + d), 2); _timeW = Mathf.Max(_timeW, Ui.Measure(_titleTime, pre + dd + ":" + dd).x); } float tx = _title.TextX + Ui.Measure(_title.Text, _title.Text.text).x + 12; _titleTime.rectTransform.anchoredPosition = new(tx + 1 + 12, _titleTime.rectTransform.anchoredPosition.y); _title.Root.sizeDelta = new(tx + 1 + 12 + _timeW + 14, 32); _title.Divider(tx); if (_biomeLast != null) _biomeLast = null; } } }
        // A missing or empty vanilla biome label is shown as a dash.
        string biome = _mm.m_biomeNameLarge ? _mm.m_biomeNameLarge.text : "";
        if (biome.Length == 0) biome = "—";
        // Each coordinate display needs both its preference and the policy. pmode is 0 for none, 1
        // for cursor only, 2 for player only and 3 for both.
        int xy = Plugin.MapCoords.Value && Policy.CanCoordinates ? 1 : 0;
        int mode = xy;
        int pc = Plugin.MapPlayerCoords.Value && Policy.CanCoordinates ? 1 : 0;
        int pmode = pc * 2 + xy;
        // The cursor row is re-laid out only when the biome text or the cursor-coordinate mode
        // changes.
        if (biome != _biomeLast || mode != _xyOn)
        {
            _biomeLast = biome; _xyOn = mode;
            _cursorBiome.text = biome;
            float bw = Ui.Measure(_cursorBiome, biome).x;
            if (bw > _biomeW) _biomeW = bw;
            float cx = _cursor.TextX + Ui.Measure(_cursor.Text, _cursor.Text.text).x + 8;
            _cursorBiome.rectTransform.anchoredPosition = new(cx, _cursorBiome.rectTransform.anchoredPosition.y);
            cx += bw;
            _cursor.Root.sizeDelta = new(cx + 14, 32);
        }
        bool lay = false;
        // A mode change resets the coordinate caches, labels the row for player coordinates when
        // they are on (cursor coordinates otherwise), remeasures the labels, shows or hides the
        // row, and asks for a layout.
        if (pmode != _cmode) { _cmode = pmode; _pxyLast = int.MinValue; _xyLast = int.MinValue; string q = pc == 1 ? Loc.PlayerCoords : Loc.CursorCoords; _pcoords.SetText(q); _pLw = Ui.Measure(_pcoords.Text, q).x; _cLw = Ui.Measure(_cLabel, _cLabel.text).x; if (_pcoords.Root.gameObject.activeSelf != (pmode != 0)) _pcoords.Root.gameObject.SetActive(pmode != 0); lay = true; }
        if (pc == 1)
        {
            Player pl = Player.m_localPlayer;
            if (pl)
            {
                Vector3 pp = pl.transform.position;
                int px = Mathf.RoundToInt(pp.x), pz = Mathf.RoundToInt(pp.z);
                // The rounded coordinates are packed into one key for change detection; for
                // example, (10, -3) gives 400087.
                int key = px * 40009 + pz;
                // A layout is only requested when the text width changes, not on every new value.
                if (key != _pxyLast) { _pxyLast = key; _pcoordsXY.SetText("{0}, {1}", px, pz); float w = _pcoordsXY.preferredWidth; if (w != _pW) { _pW = w; lay = true; } }
            }
        }
        if (xy == 1)
        {
            // the pointer on desktop; the screen centre in gamepad mode
            Vector3 c = ScreenToWorld(_mm, Pad.On ? new(Screen.width * 0.5f, Screen.height * 0.5f, 0) : ZInput.pointerPosition);
            // Rounded the same way as the player coordinates, and packed into the same key form.
            int x = Mathf.RoundToInt(c.x), z = Mathf.RoundToInt(c.z);
            int key = x * 40009 + z;
            if (key != _xyLast)
            {
                _xyLast = key;
                _cursorXY.SetText("{0}, {1}", x, z);
                float w = _cursorXY.preferredWidth;
                if (w != _cW) { _cW = w; lay = true; }
            }
        }
        // The right edge of the title plus a gap; TickChips uses it as the leftmost place the chip
        // row may start.
        float want = Edge + _title.Root.sizeDelta.x + 8;
        // On the first call only, the cursor row is placed at y -54 and the coordinates row at y
        // -92; _cursorX serves only as the flag for this.
        if (_cursorX < 0) { _cursorX = 0; _cursor.Root.anchoredPosition = new(Edge, -54); _pcoords.Root.anchoredPosition = new(Edge, -92); }
        // Skipped while the row is hidden (pmode 0); the next mode change requests a fresh layout.
        if (lay && pmode != 0) LayoutCoords(pc == 1, xy == 1);
        _cursorRight = want;
    }

    // Only the active halves keep layout space.
    private void LayoutCoords(bool player, bool cursor)
    {
        // The layout runs left to right after the row label: player xy, then a 12-unit gap, the
        // 1-unit separator and 12 more units, the cursor label and 8 units, then cursor xy. The
        // row width ends 14 units past the last part.
        float x = _pcoords.TextX + _pLw + 8;
        bool twin = player && cursor;
        _pcoordsXY.gameObject.SetActive(player); _cLabel.gameObject.SetActive(twin); _sepC.gameObject.SetActive(twin); _cursorXY.gameObject.SetActive(cursor);
        if (player) { _pcoordsXY.rectTransform.anchoredPosition = new(x, _pcoordsXY.rectTransform.anchoredPosition.y); x += _pW; }
        if (twin) { x += 12; _sepC.anchoredPosition = new(x, _sepC.anchoredPosition.y); x += 13; _cLabel.rectTransform.anchoredPosition = new(x, _cLabel.rectTransform.anchoredPosition.y); x += _cLw + 8; }
        if (cursor) { _cursorXY.rectTransform.anchoredPosition = new(x, _cursorXY.rectTransform.anchoredPosition.y); x += _cW; }
        _pcoords.Root.sizeDelta = new(x + 14, 32);
    }

    private void TickChips()
    {
        // Each chip works out whether it is on, its count and whether it is shown. A chip whose
        // filter is off stays shown even with zero pins, so the filter can still be turned back
        // on.
        bool[] vis = VisibleTypes(_mm);
        bool shared = _sharedPins, sharedOn = _mm.m_sharedMapHint && _mm.m_sharedMapHint.activeSelf;
        float width = 0;
        for (int i = 0; i < _chips.Length; i++)
        {
            Chip c = _chips[i];
            bool on;
            int n;
            bool active;
            // The ore chip counts as on while the visibility array is too short to hold the ore
            // type; its count adds ore pins and kind-1 pins.
            if (i == 12) { bool[] kv = VisibleTypes(_mm); on = (int)MapPins.Ore >= kv.Length || kv[(int)MapPins.Ore]; n = MapPins.Counts[(int)MapPins.Ore] + MapPins.KindCounts[1]; active = n > 0 || !on; }
            else if (i == 15) { bool[] dv = VisibleTypes(_mm); on = (int)MapPins.Dungeon >= dv.Length || dv[(int)MapPins.Dungeon]; n = MapPins.Counts[(int)MapPins.Dungeon]; active = n > 0 || !on; }
            else if (i is 3 or 13 or 14) { int k = i == 3 ? 0 : i == 13 ? 2 : 3; on = !MapPins.KindHidden[k]; n = MapPins.KindCounts[k]; active = i == 3 || n > 0 || !on; } // UI-only: never write VisibleTypes here
            else if (i == 11) { on = LiveMarks.ShowHidden; n = LiveMarks.HiddenCount; active = n > 0 || on; }
            else if (i >= 9)
            {
                // The EpicMap chips only appear when that integration is enabled and the toggle
                // exists. Their counts come from MapPins.
                Toggle t = LanlaNia.Mods.EpicMap.Toggle(i - 9);
                active = t && LanlaNia.Mods.EpicMap.Enabled;
                on = active && t.isOn;
                n = i == 9 ? MapPins.Bounties : MapPins.Treasures;
            }
            else
            {
                // Chip 8 shows the local shared-pin flag. Other chips read the visibility of their
                // type, counting a type beyond the array as off.
                on = i == 8 ? shared : (int)ChipTypes[i] < vis.Length && vis[(int)ChipTypes[i]];
                // The counts include the extra types each chip controls: live marks and kind 4 for
                // vehicles, live portals for portals, and beds for houses.
                n = i == 8 ? MapPins.SharedCount : i == 7 ? MapPins.Counts[(int)MapPins.Vehicle] + MapPins.Counts[(int)LiveMarks.PinShip] + MapPins.Counts[(int)LiveMarks.PinCart] + MapPins.KindCounts[4] : i == 4 ? (MapPins.Counts[(int)Minimap.PinType.Icon4] + MapPins.Counts[(int)LiveMarks.PinPortal]) : i == 1 ? (MapPins.Counts[(int)Minimap.PinType.Icon1] + MapPins.Counts[(int)Minimap.PinType.Bed]) : MapPins.Counts[(int)ChipTypes[i]];
                // The shared chip only appears while vanilla shows its shared-map hint.
                active = i == 8 ? sharedOn : i != 7 || n > 0 || !on; // vehicles show once there are some, or while filtered off
            }
            // SetActive is only called when the state actually changes.
            if (c.Root.gameObject.activeSelf != active) c.Root.gameObject.SetActive(active);
            if (active)
            {
                if (on != c.On) { c.On = on; PaintChip(c); }
                // The chip is remeasured only when its count changes. With a 60-wide label, the
                // count sits at 28 + 60 + 6 = 94; with a count width of 16, the chip is 94 + 16 +
                // 10 = 120 wide.
                if (n != c.Last)
                {
                    c.Last = n;
                    c.Count.text = n.ToString();
                    float cx = 28 + Ui.Measure(c.Text, c.Text.text).x + 6;
                    c.Count.rectTransform.anchoredPosition = new(cx, c.Count.rectTransform.anchoredPosition.y);
                    c.Root.sizeDelta = new(cx + Mathf.Max(_countW, Ui.Measure(c.Count, c.Count.text).x) + 10, 28);
                }
                // The total row width counts a 6-unit gap between shown chips.
                width += c.Root.sizeDelta.x + (width > 0 ? 6 : 0);
            }
        }
        // centered as one row, clamped to start right of the header
        float x = -width * 0.5f, min = _cursorRight + Edge - _overlay.rect.width * 0.5f;
        if (x < min) x = min;
        for (int i = 0; i < _chips.Length; i++)
        {
            Chip c = _chips[i];
            if (!c.Root.gameObject.activeSelf) continue;
            // Chips are positioned by their centre, because their pivot is centred.
            c.Root.anchoredPosition = new(x + c.Root.sizeDelta.x * 0.5f, -16);
            x += c.Root.sizeDelta.x + 6;
        }
    }

    private void TickTools()
    {
        Minimap.PinType sel = SelectedType(_mm);
        int custom = MapPins.SelectedCustom;
        // Custom kinds are 0 to 4, so multiplying the type by 16 keeps keys unique; the repaint is
        // skipped when the key is unchanged.
        int key = (int)sel * 16 + custom;
        if (key == _lastSelectedTool) return;
        _lastSelectedTool = key;
        for (int i = 0; i < _tools.Length; i++)
        {
            Tool t = _tools[i];
            bool on = ToolTypes[i] == sel && ToolCustom[i] == custom;
            if (on != t.On) { t.On = on; PaintTool(t); }
        }
    }

    private void TickActions()
    {
        // While the mouse button is held, only the percentage readout follows the value, so
        // writing the slider does not fight the drag. The slider itself is set on a change made
        // while the button is up.
        float pin = Plugin.MapPinScale.Value;
        if (pin != _pinShown) PinUpdate(_mm) = true;
        if (pin != _pinShown && !ZInput.GetMouseButton(0)) { _pinShown = pin; _pinSlider.Set(pin); _pinValue.text = Mathf.RoundToInt(pin * 100) + "%"; }
        else if (ZInput.GetMouseButton(0) && pin != _pinShown) { _pinShown = pin; _pinValue.text = Mathf.RoundToInt(pin * 100) + "%"; } // readout follows while dragging
        float np = Plugin.MapNameScale.Value;
        // Name scale uses one branch: the readout always updates, and the slider is only set while
        // the mouse button is up.
        if (np != _nameShown) { PinUpdate(_mm) = true; _nameShown = np; _nameValue.text = Mathf.RoundToInt(np * 100) + "%"; if (!ZInput.GetMouseButton(0)) _nameSlider.Set(np); }
        // The shared-map row only shows while vanilla shows its shared-map hint
        GameObject hint = _mm.m_sharedMapHint;
        bool hintOn = hint && hint.activeSelf;
        // The shared-map row takes 32 units; the rows below it move by the difference, so hiding
        // the row moves them back up.
        float dy = hintOn ? 32f : 0f;
        if (dy != _rowDy)
        {
            float delta = dy - _rowDy;
            _rowDy = dy;
            _sharedSw.gameObject.SetActive(hintOn);
            _sharedText.gameObject.SetActive(hintOn);
            _actions.sizeDelta = new(_actions.sizeDelta.x, 146 + dy);
            Shift(_zoomIn.Root, delta);
            Shift(_zoomOut.Root, delta);
            Shift(_center.Root, delta);
            Shift(_pinLabel.rectTransform, delta);
            Shift(_pinSlider.Root, delta);
            Shift(_pinValue.rectTransform, delta);
            Shift(_nameLabel.rectTransform, delta);
            Shift(_nameSlider.Root, delta);
            Shift(_nameValue.rectTransform, delta);
        }
        if (hintOn)
        {
            int sv = ShowShared(_mm) ? 1 : 0;
            // The first state snaps: starting one unit off the target satisfies the one-unit check
            // below on the first frame.
            if (sv != _sharedState) { bool first = _sharedState < 0; _sharedState = sv; _sharedTarget = sv == 1 ? 21 : 3; if (first) _sharedX = _sharedTarget + 1; }
            if (_sharedX != _sharedTarget)
            {
                // 3 and 21 leave 3 units on each side of the 16-wide knob on the 40-wide track. At
                // 140 units per second the 18-unit travel takes about 0.13 s, and the "on" track's
                // alpha follows (x - 3) / 18.
                _sharedX = Mathf.Abs(_sharedX - _sharedTarget) <= 1 ? _sharedTarget : Mathf.MoveTowards(_sharedX, _sharedTarget, Time.unscaledDeltaTime * 140f);
                _sharedKnob.anchoredPosition = new(_sharedX, 0);
                Color bc = _sharedBg.color;
                bc.a = Mathf.Clamp01((_sharedX - 3f) / 18f);
                _sharedBg.color = bc;
            }
        }
        // Counted as private when there is no ZNet instance.
        bool pub = ZNet.instance && ZNet.instance.IsReferencePositionPublic();
        int pv = pub ? 1 : 0;
        if (pv != _publicState)
        {
            bool first = _publicState < 0;
            _publicState = pv;
            _knobTarget = pub ? 21 : 3;
            if (first) _knobX = _knobTarget + 1; // the first paint snaps into place
        }
        if (_knobX != _knobTarget)
        {
            // The same snap-then-slide motion as the shared knob, with the "on" track's alpha
            // going from 0 at x 3 to 1 at x 21.
            _knobX = Mathf.Abs(_knobX - _knobTarget) <= 1 ? _knobTarget : Mathf.MoveTowards(_knobX, _knobTarget, Time.unscaledDeltaTime * 140f);
            _knob.anchoredPosition = new(_knobX, 0);
            float t = (_knobX - 3) / 18;
            Color c = _switchBg.color;
            c.a = Mathf.Clamp01(t);
            _switchBg.color = c;
        }
    }

    // The big world map doesn't track the player; zoom eases from the frame's starting value.
    public void BeforeUpdateMap() => _zoomBefore = _mm.LargeZoom;

    /// <summary>
    /// Runs after vanilla's map update. Vanilla's input shows up as a change from the zoom captured
    /// in BeforeUpdateMap, and this frame's panning as a change from _flyLast.
    /// </summary>
    public void AfterUpdateMap(Player player)
    {
        if (!_shown || player == null)
        {
            _zoomCur = _zoomTarget = _mm.LargeZoom; // nothing to ease while the map isn't there
            _fly = 1;
            return;
        }
        if (_list.Open && _mm.LargeZoom != _zoomBefore && _list.Over()) _mm.LargeZoom = _zoomBefore; // wheel over the list lets go of the map
        if (_fly < 1f)
        {
            if ((MapOffset(_mm) - _flyLast).sqrMagnitude > 1f) _fly = 1; // the user panned: theirs from here on
            else
            {
                // The fly takes 0.55 s with a cubic ease-out; halfway through, e = 1 - 0.5³ =
                // 0.875 of the way. The map is recentred on the player plus the interpolated
                // offset.
                _fly = Mathf.Min(1f, _fly + Time.unscaledDeltaTime / 0.55f);
                float e = 1 - (1 - _fly) * (1 - _fly) * (1 - _fly);
                _flyLast = Vector3.Lerp(_flyFrom, _flyTo, e);
                MapOffset(_mm) = _flyLast;
                CenterMap(_mm, player.transform.position + _flyLast);
                PinUpdate(_mm) = true;
            }
        }
        float target = _mm.LargeZoom; // what input asked for this frame (wheel / +- / first open)
        Plugin.ZoomMode mode = Plugin.MapZoom.Value;
        // In instant mode, vanilla's value stands and the easing state just tracks it.
        if (mode == Plugin.ZoomMode.Instant) { _zoomCur = _zoomTarget = target; return; }
        if (target != _zoomBefore) _zoomTarget = target; // every scroll retargets
        // Within 0.2% of the target the zoom snaps to it, and vanilla's value is only written back
        // if input moved it.
        if (Mathf.Abs(_zoomCur - _zoomTarget) <= _zoomTarget * 0.002f)
        {
            _zoomCur = _zoomTarget;
            if (target != _zoomCur) _mm.LargeZoom = _zoomCur;
            return;
        }
        // Exponential in the frame time so the approach does not depend on the frame rate; eased in log space
        float rate = mode == Plugin.ZoomMode.Fast ? 36f : 14f;
        // t = 1 - exp(-rate × dt). At 60 fps with rate 14, t is about 0.208; easing from 1.0
        // toward 0.5 in log space then gives 0.5^0.208, about 0.866, for this frame.
        float t = 1 - Mathf.Exp(-rate * Time.unscaledDeltaTime);
        _zoomCur = Mathf.Exp(Mathf.Lerp(Mathf.Log(_zoomCur), Mathf.Log(_zoomTarget), t));
        // Writing the eased value back over vanilla's zoom means the next BeforeUpdateMap sees it,
        // while the requested value is kept in _zoomTarget.
        _mm.LargeZoom = _zoomCur;
        // Vanilla's centring and marker placement are redone so they match the eased zoom in this
        // same frame.
        CenterMap(_mm, player.transform.position + MapOffset(_mm));
        Camera cam = Utils.GetMainCamera();
        if (cam) UpdatePlayerMarker(_mm, player, cam.transform.rotation);
        PinUpdate(_mm) = true; // pins follow the eased zoom
    }

    /// <summary>
    /// Lets other map code ask vanilla to rebuild pins.
    /// </summary>
    public static void RequestPins(Minimap mm) => PinUpdate(mm) = true;

    /// <summary>
    /// Closing is deferred: TickAnim fades the layer out and then commits the stored mode. The
    /// dialog, list and tooltips close right away.
    /// </summary>
    public void BeginClose(Minimap.MapMode mode)
    {
        _closing = true;
        _pendingMode = mode; // committed through vanilla once the fade-out ends
        _dialog.Close();
        _list.Close();
        Typing = false;
        LanlaNia.Components.Tooltip.Hide();
    }

    /// <summary>
    /// The fade takes about 0.22 s to open (4.5 per second) and about 0.17 s to close (6 per
    /// second).
    /// </summary>
    private void TickAnim()
    {
        float target = _closing ? 0 : 1;
        if (_anim == target) return;
        _anim = Mathf.MoveTowards(_anim, target, Time.unscaledDeltaTime * (_closing ? 6f : 4.5f));
        // Squaring accelerates the fade out, while 1 - (1 - a)² decelerates the fade in.
        float e = _closing ? _anim * _anim : 1 - (1 - _anim) * (1 - _anim); // accelerate out, ease in
        _group.alpha = e;
        // The scale goes from 98.5% to 100% around the centred pivot without touching layout. For
        // example, at e = 0.5 it is Scale × 0.9925.
        float s = Scale * (0.985f + 0.015f * e); // subtle, pivot-centered, no layout
        _root.localScale = new(s, s, 1);
        // TickAnim runs after SyncSize, so the animated scale holds for this frame and the next
        // SyncSize writes the plain scale back.
        _lastScale = -1; // next SyncSize re-asserts
        if (_closing && _anim <= 0)
        {
            _closing = false;
            // MapPatches.AllowClose is only raised around this call, so the mode change made here
            // goes through while other close attempts still start the fade.
            MapPatches.AllowClose = true;
            _mm.SetMapMode(_pendingMode);
            MapPatches.AllowClose = false;
        }
    }

    /// <summary>
    /// Scale-bar distances in metres, from smallest to largest.
    /// </summary>
    private static readonly int[] ScaleSteps = [25, 50, 100, 250, 500, 1000, 2000, 5000, 10000];

    private void TickScale()
    {
        // Metres per canvas unit of the map rect's height. At zoom 0.1 with texture size 2048,
        // pixel size 12 and a 1000-high rect, that is 2.4576.
        float px = _mm.LargeZoom * _mm.m_textureSize * _mm.m_pixelSize / _map.rect.height;
        int m = ScaleSteps[0];
        // Picks the largest step whose bar fits in 78 units. At 2.4576 m per unit, 100 m is 40.7
        // units and fits, while 250 m is 101.7 and does not. If none fits, 25 m is kept and the
        // bar is capped at 78.
        for (int i = 0; i < ScaleSteps.Length; i++) if (ScaleSteps[i] / px <= ScaleW - 2f) m = ScaleSteps[i];
        float barW = Mathf.Min(ScaleW - 2f, m / px);
        if (m != _scaleMeters)
        {
            _scaleMeters = m;
            // From 1000 m up, the label switches to kilometres with at most one decimal, so 2000
            // gives "2" followed by the km unit.
            _scaleText.text = m >= 1000 ? (m / 1000f).ToString("0.#") + " " + Loc.Km : m + " " + Loc.M;
        }
        if (_scaleShown != _scaleMeters) // the slot follows only when the string changes
        {
            _scaleShown = _scaleMeters;
            // The pill width is 102 (bar area) plus the label width plus a 14-unit right pad.
            _scaleHost.sizeDelta = new(102 + Ui.Measure(_scaleText, _scaleText.text).x + 14, 30);
        }
        if (_scaleBar.sizeDelta.x != barW) _scaleBar.sizeDelta = new(barW, 4);
    }
    // Hover tooltip over pins, clusters and add-on marks.
    private void TickHoverPin()
    {
        // All hover state and the tooltip are dropped while the dialog or list is open or the
        // mouse is inactive.
        if (_dialog.Open || _list.Open || !ZInput.IsMouseActive()) { if (_hoverPin != null || _hoverMark || _hoverCluster != null) { _hoverPin = null; _hoverMark = null; _hoverCluster = null; LanlaNia.Components.Tooltip.Hide(); } return; }
        int ci = MapPins.ClusterUnder(ZInput.pointerPosition);
        if (ci >= 0) // a cluster marker outranks any pin still under it
        {
            MapPins.Cluster c = MapPins.ClusterAt(ci);
            // A new cluster replaces any pin or mark hover; the same cluster keeps its tooltip
            // without re-showing it.
            if (c != _hoverCluster) { _hoverCluster = c; _hoverPin = null; _hoverMark = null; ShowCluster(c); }
            return;
        }
        // Leaving a cluster clears its tooltip before pins are checked.
        if (_hoverCluster != null) { _hoverCluster = null; _hoverPin = null; _hoverMark = null; LanlaNia.Components.Tooltip.Hide(); }
        // Falls back to a grave lookup at the pointer's world position, within vanilla's removal
        // radius scaled by twice the zoom.
        Minimap.PinData pin = ClosestPin(_mm) ?? MapPins.Grave(_mm, ScreenToWorld(_mm, ZInput.pointerPosition), RemoveRadius(_mm) * (_mm.LargeZoom * 2f));
        RectTransform mark = null;
        System.Func<Tip> addons = null;
        // Add-on marks are only checked when no pin is under the pointer.
        if (pin == null) mark = Core.Addons.MapHover(ZInput.pointerPosition, out addons);
        // Nothing changes while the same pin and mark stay under the pointer.
        if (ReferenceEquals(pin, _hoverPin) && ReferenceEquals(mark, _hoverMark)) return;
        _hoverPin = pin;
        _hoverMark = mark;
        // A pin without a UI element gets no tooltip anchor, so the tooltip is hidden instead.
        if (pin != null && pin.m_uiElement != null) { var p = pin; Components.Tooltip.Show(pin.m_uiElement, () => PinTip(p)); }
        else if (mark) Components.Tooltip.Show(mark, addons);
        else LanlaNia.Components.Tooltip.Hide();
    }

    /// <summary>
    /// The tooltip body is built lazily by ClusterTip each time it is requested.
    /// </summary>
    private void ShowCluster(MapPins.Cluster c) => LanlaNia.Components.Tooltip.Show(c.Root, () => ClusterTip(c));

    private Tip ClusterTip(MapPins.Cluster c)
    {
        // Returns no tip once the cluster's marker is gone or inactive, or the cluster has no
        // pins.
        if (c.Root == null || !c.Root.gameObject.activeInHierarchy || c.Pins.Count == 0) return null;
        // The version combines the pin count with the first pin's hash, so the text is only
        // rebuilt when the cluster's content changes.
        int n = c.Pins.Count, v = n * 31 + c.Pins[0].GetHashCode();
        if (_clusterTip.Version == v) return _clusterTip;
        Tip t = _clusterTip.Reset(Loc.ClusterTitle(n), v);
        StringBuilder b = _clusterSb;
        int k = 0;
        b.Length = 0;
        // Up to five named pins are listed. With 7 pins of which 3 are named, the text is the
        // three names followed by an ellipsis, because 7 > 3.
        for (int i = 0; i < n && k < 5; i++) // pins without a name are skipped
        {
            Minimap.PinData p = c.Pins[i];
            if (p.m_name.Length == 0) continue;
            if (k > 0) b.Append(", ");
            b.Append(Localization.instance.Localize(p.m_name));
            k++;
        }
        if (k > 0) { if (n > k) b.Append(" …"); t.Sub = b.ToString(); }
        // The open hint uses the pad's A button in gamepad mode and the left mouse key otherwise.
        if (Pad.On) t.AddKey(Pad.Label(Pad.Btn.A), Loc.ClusterOpen);
        else t.AddKey(Plugin.KeyName(new(KeyCode.Mouse0)), Loc.ClusterOpen);
        return t;
    }

    // Live marks and automatic pins under the cursor, for the map's own click handling.
    public Minimap.PinData LiveUnder()
    {
        // Uses the same pin or grave lookup as the hover, but only returns live marks and
        // automatic pins.
        Minimap.PinData p = ClosestPin(_mm) ?? MapPins.Grave(_mm, ScreenToWorld(_mm, ZInput.pointerPosition), RemoveRadius(_mm) * (_mm.LargeZoom * 2f));
        return p != null && (LiveMarks.IsPin(p) || MapPins.IsAuto(p.m_type)) ? p : null;
    }
    /// <summary>
    /// Returns true when the click was used, either to close the open list or to open the cluster
    /// under the pointer.
    /// </summary>
    public bool ClusterClick()
    {
        if (_list.Open) { _list.Close(); return true; } // a second click over the map closes the list
        int i = MapPins.ClusterUnder(ZInput.pointerPosition);
        if (i < 0) return false;
        OpenCluster(MapPins.ClusterAt(i));
        return true;
    }
    /// <summary>
    /// Opening a cluster clears its hover, hides the tooltip and closes the dialog before the list
    /// shows the cluster's pins.
    /// </summary>
    private void OpenCluster(MapPins.Cluster c) { _hoverCluster = null; LanlaNia.Components.Tooltip.Hide(); _dialog.Close(); _list.Show(c); }
    public PinList List => _list;

    // Ease the map center over to the pin and zoom in far enough to separate it from its nearest neighbour.
    public void FlyTo(Minimap.PinData pin, List<Minimap.PinData> mates)
    {
        Player player = Player.m_localPlayer;
        if (player == null || pin == null) return;
        float near = float.MaxValue;
        // Finds the horizontal distance to the nearest other pin in the group.
        for (int i = 0; i < mates.Count; i++) if (!ReferenceEquals(mates[i], pin)) { float d = Utils.DistanceXZ(mates[i].m_pos, pin.m_pos); if (d < near) near = d; }
        // world is metres per map-rect unit at zoom 1, with the height floored at 1 to avoid
        // dividing by zero.
        float zmax = _mm.LargeZoom, world = _mm.m_textureSize * _mm.m_pixelSize / Mathf.Max(1f, _map.rect.height);
        float pinSpace = 46.8f * Plugin.MapPinScale.Value * world;
        // The zoom is chosen so that the neighbour lands about 46.8 × pin scale units away. With
        // 100 m to the nearest pin, scale 1 and world 24.576, pinSpace is 1150 and the zoom 0.087.
        // With no neighbour, the zoom halves instead.
        float zoom = near < float.MaxValue ? near / pinSpace : zmax * 0.5f;
        // The fly only ever zooms in or stays put: the result is capped at the current zoom and
        // floored at vanilla's minimum.
        zoom = Mathf.Clamp(Mathf.Min(zoom, zmax), _mm.m_minZoom, zmax);
        _flyFrom = MapOffset(_mm);
        // The target offset is relative to the player, because the map centres on the player
        // position plus the offset.
        _flyTo = pin.m_pos - player.transform.position;
        _flyLast = _flyFrom;
        _fly = 0;
        if (Plugin.MapZoom.Value == Plugin.ZoomMode.Instant || !_shown) { _mm.LargeZoom = zoom; _zoomCur = _zoomTarget = zoom; } // closed or motion-free: snap now
        else _zoomTarget = zoom; // the normal ease
        PinUpdate(_mm) = true;
        // Flashes the pin to mark it as the fly-to destination.
        MapPins.Flash(pin);
    }

    private Tip PinTip(Minimap.PinData pin)
    {
        // There is no tip once the pin's UI element is gone.
        if (pin.m_uiElement == null) return null;
        // Only Icon3 pins carry a custom kind, looked up by position.
        int custom = pin.m_type == Minimap.PinType.Icon3 ? MapPins.CustomOf(pin.m_pos) : 0;
        string typeName = MapPins.TypeName(pin.m_type, custom);
        // Named pins use their localized name as the title; unnamed pins fall back to their type
        // name.
        string title = pin.m_name.Length > 0 ? Localization.instance.Localize(pin.m_name) : typeName;
        Player player = Player.m_localPlayer;
        // The distance is left out when there is no local player.
        string dist = player ? Loc.Dist(Utils.DistanceXZ(player.transform.position, pin.m_pos)) : "";
        // biome name only where explored
        string b = IsExplored(_mm, pin.m_pos) ? WorldGenerator.instance.GetBiomeSector(pin.m_pos, false).GetName(false) : null;
        // distance rounded to 10 m so the tip rebuilds as the player moves
        int v = title.GetHashCode() * 31 + (int)pin.m_type;
        // The version mixes the title, type, checked and shared flags, and a 10 m distance bucket;
        // the tip is only rebuilt when one of these changes.
        v = v * 31 + (pin.m_checked ? 1 : 0) + (pin.m_ownerID != 0 ? 2 : 0);
        v = v * 31 + (int)(Utils.DistanceXZ(player ? player.transform.position : Vector3.zero, pin.m_pos) / 10f);
        if (_pinTip.Version == v) return _pinTip;
        Tip t = _pinTip.Reset(title, v);
        string s = typeName;
        if (b != null) s += " · " + b;
        if (dist.Length > 0) s += " · " + dist;
        // Coordinates are added under the same preference and policy check as the header row.
        if (Plugin.MapCoords.Value && Policy.CanCoordinates) s += " · " + Mathf.RoundToInt(pin.m_pos.x) + ", " + Mathf.RoundToInt(pin.m_pos.z);
        t.Sub = s;
        // The checked note is set after the shared note, so on a checked, non-automatic pin it
        // wins.
        if (pin.m_ownerID != 0) t.Warn = Loc.PinSharedNote;
        if (pin.m_checked && !MapPins.IsAuto(pin.m_type)) t.Warn = Loc.PinCheckedNote;
        // Automatic pins offer hiding and live marks offer hiding or unhiding. Saved pins offer
        // check, remove and, except for deaths, a double-click edit.
        if (MapPins.IsAuto(pin.m_type)) t.AddKey(Plugin.KeyName(new(KeyCode.Mouse0)), Loc.PinHide);
        else if (LiveMarks.IsPin(pin)) t.AddKey(Plugin.KeyName(new(KeyCode.Mouse0)), pin.m_checked ? Loc.PinUnhide : Loc.PinHide);
        else if (!pin.m_save) { if (pin.m_type == Minimap.PinType.Death) t.AddKey(Plugin.KeyName(new(KeyCode.Mouse1)), Loc.PinRemove); } // of vanilla's unsaved pins only deaths can be removed; no hint otherwise
        else
        {
            // The key names follow the current mouse binding labels.
            string un = Plugin.KeyName(new(KeyCode.Mouse0)), rm = Plugin.KeyName(new(KeyCode.Mouse1));
            t.AddKey(un, pin.m_checked ? Loc.PinUncheck : Loc.PinCheck);
            t.AddKey(rm, Loc.PinRemove);
            if (pin.m_type != Minimap.PinType.Death) t.AddKey("2×" + un, Loc.PinEdit);
        }
        return t;
    }

    // Pad buttons the map would otherwise act on while the dialog or the list drives input
    private static readonly string[] PadMapKeys =
        ["JoyButtonA", "JoyButtonB", "JoyButtonX", "JoyButtonY",
         "JoyDPadUp", "JoyDPadDown", "JoyDPadLeft", "JoyDPadRight",
         "JoyTabLeft", "JoyTabRight", "JoyLBumper", "JoyRBumper",
         "JoyLStickLeft", "JoyLStickRight", "JoyLStickUp", "JoyLStickDown"];

    /// <summary>
    /// Called each frame. While the dialog or list reads the pad, and for 12 frames afterwards, the
    /// listed buttons are reset so the map does not act on them too.
    /// </summary>
    public void PadDialog()
    {
        // keep the buttons swallowed for a few frames after the dialog or list last drove input
        if (_dialog.PadDrive() || _list.PadDrive()) _padQuiet = Time.frameCount + 12;
        else if (Time.frameCount > _padQuiet) return;
        // Clears the status of every listed button so the map sees none of them this frame.
        foreach (string k in PadMapKeys) ZInput.ResetButtonStatus(k);
    }

    public void OpenDialog(Vector3 pos)
    {
        // The list owns the map while open; close it first instead.
        if (_list.Open) return;
        // Clusters are looked up at the screen centre in gamepad mode and at the pointer
        // otherwise; a cluster hit opens the list instead of the dialog.
        int ci = MapPins.ClusterUnder(Pad.On ? new Vector2(Screen.width * 0.5f, Screen.height * 0.5f) : (Vector2)ZInput.pointerPosition);
        if (ci >= 0) { OpenCluster(MapPins.ClusterAt(ci)); return; }
        float reach = RemoveRadius(_mm) * (_mm.LargeZoom * 2f); // vanilla removal radius
        // A saved, non-death pin within reach opens the dialog in edit mode with its custom kind.
        Minimap.PinData existing = ClosestPinAt(_mm, pos, reach, true);
        if (existing != null && existing.m_save && existing.m_type != Minimap.PinType.Death)
        {
            int custom = existing.m_type == Minimap.PinType.Icon3 ? MapPins.CustomOf(existing.m_pos) : 0;
            _dialog.Edit(existing, custom);
            return;
        }
        // Otherwise a new pin dialog opens at the position, using the current tool's type and
        // custom kind.
        _dialog.Open_(pos, SelectedType(_mm), MapPins.SelectedCustom);
    }

    // Bottom-left row of control hints, rebuilt for the active device.
    private sealed class HintRow
    {
        /// <summary>
        /// The hint row's pill; its width is set by Build.
        /// </summary>
        public readonly RectTransform Root;
        /// <summary>
        /// Hint items are reused by index across rebuilds; HintBar.Get supplies item n from this
        /// list.
        /// </summary>
        private readonly List<HintBar.Item> _items = new(6);
        public HintRow(RectTransform parent) { Root = Ui.Node(parent, "hints"); Ui.Panel(Root, Skin.Sliced(40, Styles.Pill, -1), Styles.Pill); } // width set by Build
        /// <summary>
        /// The width is a 20-unit inset, each item's width with a 22-unit gap after all but the
        /// last, and a 20-unit right inset. Five items 60 wide give 20 + 300 + 88 + 20 = 428.
        /// </summary>
        public void Build(bool pad)
        {
            float w = 20; int n = 0;
            if (pad)
            {
                w += HintBar.PadAction(HintBar.Get(Root, _items, n++), Loc.HintPin, "JoyButtonA", null, "/") + 22;
                w += HintBar.PadAction(HintBar.Get(Root, _items, n++), Loc.HintCheck, "JoyTabLeft", null, "/") + 22;
                w += HintBar.PadAction(HintBar.Get(Root, _items, n++), Loc.HintRemovePin, "JoyTabRight", null, "/") + 22;
                w += HintBar.PadAction(HintBar.Get(Root, _items, n++), Loc.HintPing, "JoyButtonX", null, "/") + 22;
                w += HintBar.PadAction(HintBar.Get(Root, _items, n++), Loc.HintZoom, "JoyMapZoomIn", "JoyMapZoomOut", "/") + 22;
                w += HintBar.PadAction(HintBar.Get(Root, _items, n++), Loc.HintClose, "JoyButtonB", null, "/");
            }
            else
            {
                string pin = Plugin.KeyName(new(KeyCode.Mouse0));
                string remove = Plugin.KeyName(new(KeyCode.Mouse1));
                string ping = Plugin.KeyName(new(KeyCode.Mouse2)), close = Plugin.BoundKeyName("Map");
                w += HintBar.Fill(HintBar.Get(Root, _items, n++), Loc.HintPin, "2×" + pin, null, "+") + 22;
                w += HintBar.Fill(HintBar.Get(Root, _items, n++), Loc.HintCheck, pin, null, "+") + 22;
                w += HintBar.Fill(HintBar.Get(Root, _items, n++), Loc.HintRemovePin, remove, null, "+") + 22;
                w += HintBar.Fill(HintBar.Get(Root, _items, n++), Loc.HintPing, ping, null, "+") + 22;
                w += HintBar.Fill(HintBar.Get(Root, _items, n++), Loc.HintClose, close, null, "+");
                for (int i = 0; i < n; i++) { _items[i].Keys[0].Tint(TextStyles.Key.Color); _items[i].Keys[1].Tint(TextStyles.Key.Color); } // desktop keys keep the themed key colour
            }
            w += 20; // symmetric inset
            // Items left over from a longer build are hidden, such as the sixth pad item after
            // switching to the five desktop hints.
            for (int i = n; i < _items.Count; i++) if (_items[i].Root.gameObject.activeSelf) _items[i].Root.gameObject.SetActive(false);
            float x = 20;
            // Items are placed left to right from x 20, each advancing by its width plus 22.
            for (int i = 0; i < n; i++) { _items[i].Root.anchoredPosition = new(x, 0); x += _items[i].Width + 22; }
            // The width is rounded up to a whole unit.
            Root.sizeDelta = new(Mathf.Ceil(w), 40);
        }
    }
}
