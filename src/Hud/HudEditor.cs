/*
 * An in-game layout editor overlay for HUD elements. It builds a screen-space canvas above the HUD
 * root holding a frame with four corner handles per edit target, a draggable toolbar, a hint plate
 * and an inspector panel. Pointer drags run Down → BeginMove or BeginResize → DoMove or DoResize →
 * Put, which writes each element's position, size or glue offsets into its config entries; EndDrag
 * saves the file once and pushes a Rec snapshot for undo. Update handles closing, the Escape
 * chain, the fade and keys, while LateUpdate re-places frames from live rects, finds overlaps and
 * docks the panel and bar. A static instance _i backs every static query, and Ready must build
 * before Show opens it.
 */
using BepInEx.Configuration;
using TalmeVik.API;
using LanlaNia.Components;
using LanlaNia.Core;
using LanlaNia.Inv;
using LanlaNia.Theme;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using Prefs = LanlaNia.Core.Prefs;

namespace LanlaNia.Hud
{
    // Editor: drag to move, drag the corner handles to resize.
    public sealed class HudEditor : MonoBehaviour
    {
        /// <summary>
        /// W and H are the toolbar's fixed size in canvas units; Handle is the corner grip's side,
        /// and it is also added to the zone margin wherever the bar or the panel dock.
        /// </summary>
        const float W = 844f, H = 48f, Handle = 14f;
        /// <summary>
        /// Pad widens each frame and its hit test around the element's rect. Snap is the spacing
        /// tolerance handed to Spacing.Snap. MinScale and MaxScale bound the absolute size a resize
        /// can reach, and DimMax is the HUD dim applied at full fade-in.
        /// </summary>
        const float Pad = 5f, Snap = 8f, MinScale = 0.5f, MaxScale = 2f, DimMax = 0.45f;
        /// <summary>
        /// Sorting order of the overlay canvas, so the editor draws above lower-ordered canvases.
        /// </summary>
        const int Order = 30500;

        static readonly BoxStyle ZoneEdge = new BoxStyle(6f, Palette.Clear, Palette.Rgba(230, 199, 124, 0.6f), 1f).Dashed(8f, 6f);
        static readonly BoxStyle FrameEdge = new BoxStyle(4f, Palette.Rgba(230, 199, 124, 0.07f), Palette.Rgba(230, 199, 124, 0.95f), 1.5f);
        static readonly BoxStyle HandleBox = new BoxStyle(3f, Palette.Hex(0xE6C67E, 1f), Palette.Hex(0x6B5426, 1f), 1.5f);
        static readonly Color Banned = Palette.Rgba(150, 40, 32, 0.3f);
        static readonly Color Guide = Palette.Rgba(255, 60, 220, 0.9f);
        static readonly Color HotMark = Palette.Rgba(255, 60, 220, 0.95f);
        static readonly Color CoolMark = Palette.Rgba(214, 178, 110, 0.6f);
        static readonly Color ClashOn = new Color(1f, 0.32f, 0.26f, 1f);
        static readonly Color ClashOff = new Color(1f, 0.32f, 0.26f, 0.8f);
        /// <summary>
        /// Shared scratch buffer for GetWorldCorners in PopToast; being static, it is reused on
        /// every call instead of allocating.
        /// </summary>
        static readonly Vector3[] Corners = new Vector3[4];
        readonly Tip _gridTip = new Tip(), _viewTip = new Tip(), _othersTip = new Tip(), _limTip = new Tip(), _objTip = new Tip();
        /// <summary>
        /// -1 never matches a real state, so the first TickChrome always applies the zone and
        /// limits visuals.
        /// </summary>
        int _zoneShown = -1, _limShown = -1;
        /// <summary>
        /// -1 forces GridSprite to build the texture the first time the grid is turned on.
        /// </summary>
        float _gridStep = -1f;

        static HudEditor _i;
        /// <summary>
        /// Starts far in the past so Open is false before any close. Half of int.MinValue keeps
        /// frameCount minus this value from overflowing.
        /// </summary>
        int _closedFrame = int.MinValue / 2;
        /// <summary>
        /// -1 forces Zone to recompute the margin, safe rect and edge strips on the next call.
        /// </summary>
        float _margin = -1f;
        /// <summary>
        /// ExtElements.Version captured at build time; Ready compares against it to decide on a
        /// rebuild.
        /// </summary>
        int _extVersion = -1;
        /// <summary>
        /// _shown is the target the inspector was last bound to, and -1 forces a rebind in Update.
        /// _slot is the inspector's dock slot (0..5), and -1 makes DockPanel choose a side afresh.
        /// </summary>
        int _shown = -1, _slot = -1;
        /// <summary>
        /// _raised is the target whose frame was last brought to the front; _hover is the target
        /// under the pointer, -1 for none.
        /// </summary>
        int _raised = -1, _hover = -1;
        /// <summary>
        /// Rec snapshots taken before each finished gesture; PushUndo caps this list at 40 entries.
        /// </summary>
        readonly System.Collections.Generic.List<Rec> _undo = new System.Collections.Generic.List<Rec>(32);
        readonly System.Collections.Generic.List<Rec> _redo = new System.Collections.Generic.List<Rec>(32);
        /// <summary>
        /// Time after which a held-arrow nudge gesture counts as finished and gets saved.
        /// </summary>
        float _nudgeIdle = -1f;

        RectTransform _bar, _hintBox;
        CanvasGroup _hintGroup, _barGroup;
        /// <summary>
        /// _barAway runs 0..1 as the bar slides off-screen; _awayUntil keeps it away for a short
        /// while after the trigger ends.
        /// </summary>
        float _barAway, _awayUntil;
        /// <summary>
        /// _barCur is the bar's resting position without the slide-away offset; _barGrab is the
        /// pointer's offset from it while dragging.
        /// </summary>
        Vector2 _barCur, _barGrab;
        /// <summary>
        /// _barPinned stops automatic re-docking once the user has dragged the bar; _barManualX
        /// keeps the dropped x instead of the slot's x; _barPlaced makes the first dock jump
        /// instead of easing.
        /// </summary>
        bool _barHover, _barDrag, _barPinned, _barPlaced, _barManualX;
        int _barSlot;
        float _barX;
        float _hintUntil;
        RectTransform _host;
        CanvasGroup _group;
        TextMeshProUGUI _title, _hint;
        GoldButton _done, _prof;
        ProfileMenu _profiles;
        float _toastUntil;
        /// <summary>
        /// _solo is focus mode with the inspector shown; _showAll overrides the hiding of other
        /// elements; _preview is the toggled preview and _peek the held preview key; _viewShown is
        /// the viewing state TickChrome last applied.
        /// </summary>
        bool _built, _failed, _open, _solo, _showAll, _preview, _peek, _viewShown, _hinted;
        Tb _gridBtn, _viewBtn, _othersBtn, _limBtn, _objBtn;
        ObjectsMenu _objects;
        RectTransform _gridRt;
        Image _gridImg;
        /// <summary>
        /// Frame of the last open or close, so the Escape that triggered it isn't handled again in
        /// the same frame.
        /// </summary>
        int _toggleFrame;
        /// <summary>
        /// Loc.Stamp last applied by Relocalize; null forces the texts to be rewritten.
        /// </summary>
        string _lang;
        /// <summary>
        /// Open fade progress from 0 to 1, eased as _anim * (2 - _anim) for alpha and dim.
        /// </summary>
        float _anim;
        RectTransform _top, _bottom, _left, _right, _zone;
        /// <summary>
        /// _safe is the screen inset by the margin plus Pad, the default limit for placement;
        /// _bounds is the whole screen.
        /// </summary>
        Rect _safe, _bounds;
        EditTarget[] _targets;
        bool _tabOpened, _tabMode;
        OwnerSwitch _modeSw;
        RectTransform[] _frames;
        Image[] _frameImg;
        RectTransform[][] _handles;
        /// <summary>
        /// Per target, whether its frame is active and draggable this frame; recomputed each
        /// LateUpdate.
        /// </summary>
        bool[] _can;
        /// <summary>
        /// Per target, the index of the first overlapping unrelated target, or -1.
        /// </summary>
        int[] _clash;
        int _clashAt;
        /// <summary>
        /// Per target, the rect last read from Frame(); it resets to Rect.zero when editability
        /// flips so the frame is placed again.
        /// </summary>
        Rect[] _last;
        /// <summary>
        /// Rect each target had while its PosX was negative and it wasn't glued; Limit widens the
        /// allowed area to include it.
        /// </summary>
        Rect[] _home;
        int _sel;
        bool _present;
        HudInspector _insp;
        RectTransform[] _tags;
        TextMeshProUGUI[] _tagText;
        /// <summary>
        /// State of the element when the current gesture began; PushUndo stores it if anything
        /// changed.
        /// </summary>
        Rec _before;
        float _nudgeAt;
        /// <summary>
        /// _nudging marks an arrow-key gesture in progress; _wasSel and _moved let Up tell a plain
        /// click on the selected element from a drag.
        /// </summary>
        bool _nudging, _wasSel, _moved;
        RectTransform _guideX, _guideY;
        /// <summary>
        /// Gesture state set in Begin: the target being edited, the corner for a resize, the
        /// pointer start, the centre start, the frame start and the scale start.
        /// </summary>
        EditTarget _t;
        int _corner;
        Vector2 _p0, _c0;
        Rect _f0;
        float _s0;
        float _demoMsgAt;
        float _dockCalm;

        public static EditTarget[] Targets => _i ? _i._targets : null;
        public static int ClashOf(int t) => _i && _i._clash != null && t >= 0 && t < _i._clash.Length ? _i._clash[t] : -1;
        public static bool TabMode => _i && _i._tabMode;
        bool Viewing => _preview || _peek;
        bool HideOthers => _solo && !_showAll && !Viewing;
        /// <summary>
        /// Like Hides but only in tab mode, so only tab-layer windows get hidden there.
        /// </summary>
        public static bool HidesWindow(Prefs.Elem e) => _i && _i._built && _i._open && _i._tabMode && _i.HideOthers && _i.Cur.E != e && !e.Under(_i.Cur.E);
        /// <summary>
        /// In focus mode, outside preview and without "show others", every element except the
        /// selected one and those under it reports hidden.
        /// </summary>
        public static bool Hides(Prefs.Elem e) => _i && _i._built && _i._open && _i.HideOthers && _i.Cur.E != e && !e.Under(_i.Cur.E);
        /// <summary>
        /// Only counts while the editor is built and open, so demo content never shows outside the
        /// editor.
        /// </summary>
        public static bool Demo(Prefs.Elem e) => _i && _i._built && _i._open && _i._demo.Contains(e);

        /// <summary>
        /// Does nothing before the instance exists; adding an element that is already present
        /// leaves the set unchanged.
        /// </summary>
        public static void SetDemo(Prefs.Elem e, bool on)
        {
            if (!_i) return;
            if (on) _i._demo.Add(e);
            else _i._demo.Remove(e);
        }

        /// <summary>
        /// Scratch lists reused per pointer event: hit candidates, snap reference rects and spacing
        /// marks.
        /// </summary>
        readonly System.Collections.Generic.List<int> _cands = new System.Collections.Generic.List<int>(8);
        readonly System.Collections.Generic.List<Rect> _others = new System.Collections.Generic.List<Rect>(24);
        readonly System.Collections.Generic.List<Mark> _marks = new System.Collections.Generic.List<Mark>(16);
        /// <summary>
        /// Pool of marker visuals; only the first MarkPool entries of _marks are ever drawn.
        /// </summary>
        readonly MarkUi[] _markUi = new MarkUi[16];
        const int MarkPool = 16;
        int _mode = -1; // -1 none, 0 move, 1 resize
        readonly System.Collections.Generic.HashSet<Prefs.Elem> _demo = new System.Collections.Generic.HashSet<Prefs.Elem>();
        /// <summary>
        /// True while the selected target is the enemy target; assumes Build has filled _targets,
        /// since _built is checked after _targets is indexed.
        /// </summary>
        public static bool EnemyPreview => _i && _i._open && _i._built && _i._targets[_i._sel] is EnemyTarget;

        public static bool Focused => _i && _i._built && _i._open && _i._solo;
        public static EditTarget Selected => _i && _i._built && _i._open ? _i._targets[_i._sel] : null;

        EditTarget Cur => _targets[_sel];

        /// <summary>
        /// Also reports open on the frame the editor closed and the frame after, so code checking
        /// it then still treats input as owned by the editor.
        /// </summary>
        public static bool Open => _i && (_i._open || Time.frameCount - _i._closedFrame <= 1);

        /// <summary>
        /// Creates the one editor object; no-op on a dedicated server or when it already exists,
        /// and DontDestroyOnLoad keeps it across scene loads.
        /// </summary>
        public static void Create()
        {
            if (_i || Plugin.Dedicated) return;
            WindowTarget.Hook();
            var go = new GameObject("LanlaNia_HudEditor", typeof(RectTransform));
            HotReload.Track(go);
            DontDestroyOnLoad(go);
            _i = go.AddComponent<HudEditor>();
        }

        /// <summary>
        /// Requires an active plugin and a local player; returns false if the lazy build fails or
        /// the HUD root isn't built yet.
        /// </summary>
        public static bool Show()
        {
            if (!Plugin.Active || !Player.m_localPlayer) return false;
            Create();
            if (!_i || !_i.Ready()) return false;
            _i.SetOpen(true);
            return true;
        }

        public static void Hide()
        {
            if (_i) _i.SetOpen(false);
        }

        /// <summary>
        /// Rebuilds only while closed so an open session's arrays never change under it; Rebuild
        /// clears _built, so the next lines build again immediately. A failed build is never
        /// retried.
        /// </summary>
        bool Ready()
        {
            if (_built && _extVersion != ExtElements.Version && !_open) Rebuild();
            if (_built) return true;
            if (_failed) return false;
            if (!HudRoot.Built) return false;
            try { Build(); _built = true; }
            catch (System.Exception ex)
            {
                _failed = true;
                Plugin.Log.LogError("TalmeVik UI: HUD editor build failed: " + ex);
                // Removes any half-built children so no partial UI remains on the overlay.
                for (int i = transform.childCount - 1; i >= 0; i--) Destroy(transform.GetChild(i).gameObject);
            }
            return _built;
        }

        /// <summary>
        /// Switching layers ends any drag and selects the first present, available target of the
        /// new kind; the resets force an inspector rebind and a fresh dock side.
        /// </summary>
        void SetMode(bool tab)
        {
            if (_tabMode == tab) return;
            _tabMode = tab;
            EndDrag();
            for (int i = 0; i < _targets.Length; i++)
                if (_targets[i].IsTab == tab && _targets[i].Present && _targets[i].Available) { Select(i); break; }
            _shown = -1;
            _slot = -1;
            _hover = -1;
        }

        /// <summary>
        /// Opens the game inventory for tab mode and remembers doing so; it closes it only if the
        /// editor opened it, leaving an inventory the player had open alone.
        /// </summary>
        void TickTab()
        {
            InventoryView.GhostWanted = _tabMode;
            var gui = InventoryGui.instance;
            if (!gui) return;
            bool want = _tabMode;
            if (want && !InventoryGui.IsVisible()) { gui.Show(null, 1); _tabOpened = true; }
            else if (!want && _tabOpened)
            {
                _tabOpened = false;
                if (InventoryGui.IsVisible()) gui.Hide();
            }
        }

        /// <summary>
        /// Destroy takes effect at the end of the frame, and Build reuses the root's Canvas, scaler
        /// and raycaster, which are not children and survive this.
        /// </summary>
        void Rebuild()
        {
            for (int i = transform.childCount - 1; i >= 0; i--) Destroy(transform.GetChild(i).gameObject);
            _built = false;
            _present = false;
            _sel = 0;
            _shown = _slot = _raised = _hover = -1;
            _lang = null;
            // History is cleared along with the rebuilt targets.
            _undo.Clear();
            _redo.Clear();
        }

        void Build()
        {
            // Reused when already present from an earlier build.
            var can = gameObject.GetComponent<Canvas>() ?? gameObject.AddComponent<Canvas>();
            can.renderMode = RenderMode.ScreenSpaceOverlay;
            can.sortingOrder = Order;
            var scaler = gameObject.GetComponent<CanvasScaler>() ?? gameObject.AddComponent<CanvasScaler>();
            // Constant pixel size at factor 1 makes one canvas unit one screen pixel, which is why
            // Screen.width and Screen.height serve as coordinates throughout.
            scaler.uiScaleMode = CanvasScaler.ScaleMode.ConstantPixelSize;
            scaler.scaleFactor = 1f;
            // referencePixelsPerUnit scales child transforms; stay in screen units like the panel and
            // the element frames, which write offsets the root layout divides back out.
            var ui = HudRoot.Root ? HudRoot.Root.GetComponentInParent<Canvas>() : null;
            scaler.referencePixelsPerUnit = ui ? ui.rootCanvas.referencePixelsPerUnit : 50f;
            if (!gameObject.GetComponent<GraphicRaycaster>()) gameObject.AddComponent<GraphicRaycaster>();

            // Host starts off: the dim stays on the HUD root the whole time, and the editor only exists on top of it.
            _host = Ui.Stretch(transform, "host");
            _group = Ui.Group(_host);
            // A clear full-screen image catches pointer events on empty space; a right-click there
            // reaches RightDown, which leaves focus mode when no element is hit.
            var hit = Ui.Img(_host, null, Palette.Clear);
            hit.raycastTarget = true;
            var hostDrag = _host.gameObject.AddComponent<DragSurface>();
            hostDrag.OnRight = RightDown;

            _gridRt = Ui.Stretch(_host, "grid");
            _gridImg = Ui.Img(_gridRt, null, Color.white);
            _gridImg.type = Image.Type.Tiled;
            _gridImg.raycastTarget = false;
            _gridRt.gameObject.SetActive(false);

            // Four red strips outside the safe zone plus a dashed border; Zone sizes them from the
            // margin.
            _top = Ui.Node(_host, "top"); _bottom = Ui.Node(_host, "bottom");
            _left = Ui.Node(_host, "left"); _right = Ui.Node(_host, "right");
            _zone = Ui.Stretch(_host, "zone");
            Ui.Img(_top, null, Banned); Ui.Img(_bottom, null, Banned);
            Ui.Img(_left, null, Banned); Ui.Img(_right, null, Banned);
            Ui.Panel(_zone, Skin.Sliced(32, ZoneEdge, -1), ZoneEdge, true);

            // Guide lines anchor at the lower-left; ShowGuide sets their position and length.
            _guideX = Ui.Place(Ui.Node(_host, "guideX"), 0f, 0f, 0f, 0f, 1f, 1f);
            _guideY = Ui.Place(Ui.Node(_host, "guideY"), 0f, 0f, 0f, 0f, 1f, 1f);
            Ui.Img(_guideX, null, Guide);
            Ui.Img(_guideY, null, Guide);
            _guideX.gameObject.SetActive(false);
            _guideY.gameObject.SetActive(false);

            // Markers are built once and reused, so drags never create UI objects.
            for (int i = 0; i < MarkPool; i++) _markUi[i] = BuildMark(i);

            // This order is each target's index in every parallel array, and fallback selection
            // picks the first match in it. Down and RightDown scan from the end, so later entries
            // are tried first among overlapping candidates.
            var targets = new EditTarget[]
            {
                new MinimapTarget(), new InfoTarget(),
                new RigTarget(Prefs.Status, () => HudRoot.RigStatus, () => Loc.HudIdleNoEffects, o =>
                {
                    RigTarget.StatusOptions(o);
                    o.Add(RigTarget.Variant(Prefs.Status, () => Loc.HudStatusCard, () => Loc.HudStatusCompact));
                }, null),
                new RigTarget(Prefs.Vitals, () => HudRoot.RigVitals, () => Loc.HudIdleFull, o =>
                {
                    o.Add(RigTarget.Style(Prefs.Vitals));
                    RigTarget.BarOptions(o, Prefs.Vitals, true, () => Plugin.HealthCapacity.Value);
                    o.Add(RigTarget.Capacity(() => Plugin.HealthCapacity.Value, v => Plugin.HealthCapacity.Value = v));
                    o.Add(RigTarget.KeepSpace());
                }, null),
                new RigTarget(Prefs.Food, () => HudRoot.RigFood, () => Loc.HudIdleFood, o =>
                {
                    o.Add(RigTarget.CircShapes(Prefs.Food));
                    RigTarget.TimeOptions(o, Prefs.Food);
                }, Prefs.Vitals),
                new RigTarget(Prefs.Power, () => HudRoot.RigPower, () => Loc.HudIdleReady, o =>
                {
                    o.Add(RigTarget.CircShapes(Prefs.Power));
                    o.Add(RigTarget.KeyOption(Prefs.Power));
                }, Prefs.Vitals),
                new RigTarget(Prefs.Abilities, () => HudRoot.RigAbilities, () => Loc.HudIdleReady, o =>
                {
                    o.Add(RigTarget.CircShapes(Prefs.Abilities));
                    o.Add(RigTarget.KeyOption(Prefs.Abilities));
                }, Prefs.Vitals),
                new RigTarget(Prefs.Stamina, () => HudRoot.RigStamina, () => Loc.HudIdleBar, o =>
                {
                    o.Add(RigTarget.Style(Prefs.Stamina));
                    RigTarget.BarOptions(o, Prefs.Stamina, false, () => Plugin.StaminaCapacity.Value);
                    o.Add(RigTarget.Capacity(() => Plugin.StaminaCapacity.Value, v => Plugin.StaminaCapacity.Value = v));
                }, null),
                new RigTarget(Prefs.Eitr, () => HudRoot.RigEitr, () => Loc.HudIdleBar, o =>
                {
                    o.Add(RigTarget.Style(Prefs.Eitr));
                    RigTarget.BarOptions(o, Prefs.Eitr, false, () => Plugin.EitrCapacity.Value);
                    o.Add(RigTarget.Capacity(() => Plugin.EitrCapacity.Value, v => Plugin.EitrCapacity.Value = v));
                }, null),
                new RigTarget(Prefs.Adrenaline, () => HudRoot.RigAdrenaline, () => Loc.HudIdleEmpty, o =>
                {
                    o.Add(RigTarget.Style(Prefs.Adrenaline));
                    RigTarget.BarOptions(o, Prefs.Adrenaline, false, null);
                }, null),
                new RigTarget(Prefs.ActionBar, () => HudRoot.RigAction, () => Loc.HudIdleEmpty, null, null),
                new RigTarget(Prefs.Messages, () => HudRoot.RigMessages, () => Loc.HudIdleEmpty, o =>
                {
                    o.Add(RigTarget.Variant(Prefs.Messages, () => Loc.HudNotePill, () => Loc.HudNoteCard, () => Loc.HudNoteClean));
                    o.Add(RigTarget.DemoOption(Prefs.Messages));
                }, null),
                new EnemyTarget(),
                new RigTarget(Prefs.Hotbar, () => HudRoot.RigHotbar, () => Loc.HudIdleNothing, o =>
                {
                    o.Add(RigTarget.Shapes(Prefs.Hotbar));
                    RigTarget.Cells(o, Prefs.Hotbar);
                    o.Add(RigTarget.HideEmpty(Prefs.Hotbar));
                    o.Add(RigTarget.Option(Loc.OptHotbarNumbers, () => Plugin.HudSlotNumbers.Value, v => Plugin.HudSlotNumbers.Value = v));
                }, null),
                new RigTarget(Prefs.HotFood, () => HudRoot.RigHbFood, () => Loc.HudIdleEmpty, o =>
                {
                    o.Add(RigTarget.Shapes(Prefs.HotFood));
                    RigTarget.Cells(o, Prefs.HotFood);
                    o.Add(RigTarget.HideEmpty(Prefs.HotFood));
                    o.Add(RigTarget.Option(Loc.OptQuickSlots, () => Plugin.HudQuickSlots.Value, v => Plugin.HudQuickSlots.Value = v));
                    o.Add(RigTarget.Option(Loc.OptSlotKeys, () => Plugin.SlotKeys.Value, v => Plugin.SlotKeys.Value = v));
                }, Prefs.Hotbar),
                new RigTarget(Prefs.HotActions, () => HudRoot.RigHbActions, () => Loc.HudIdleEmpty, o =>
                {
                    o.Add(RigTarget.Shapes(Prefs.HotActions));
                    RigTarget.Cells(o, Prefs.HotActions);
                    o.Add(RigTarget.HideEmpty(Prefs.HotActions));
                    o.Add(RigTarget.Option(Loc.OptActionSlots, () => Plugin.HudActionSlots.Value, v => Plugin.HudActionSlots.Value = v));
                    o.Add(RigTarget.Option(Loc.OptSlotKeys, () => Plugin.SlotKeys.Value, v => Plugin.SlotKeys.Value = v));
                }, Prefs.Hotbar),
                new RigTarget(Prefs.HotQuiver, () => HudRoot.RigHbQuiver, () => Loc.HudIdleEmpty, o =>
                {
                    o.Add(RigTarget.Shapes(Prefs.HotQuiver));
                    RigTarget.Cells(o, Prefs.HotQuiver);
                    o.Add(RigTarget.Option(Loc.OptHudQuiver, () => Plugin.HudQuiver.Value || Plugin.HudBbhQuiver.Value, v => { Plugin.HudQuiver.Value = v; Plugin.HudBbhQuiver.Value = v; }));
                    o.Add(RigTarget.Option(Loc.OptSlotKeys, () => Plugin.SlotKeys.Value, v => Plugin.SlotKeys.Value = v));
                }, Prefs.Hotbar),
                new RigTarget(Prefs.Crosshair, () => HudRoot.RigCrosshair, () => Loc.HudIdleNothing, o =>
                {
                    o.Add(RigTarget.Variant(Prefs.Crosshair, () => Loc.HudXhDefault, () => Loc.HudXhDot, () => Loc.HudXhCross, () => Loc.HudXhRing, () => Loc.HudXhBrackets));
                }, null),
                new RigTarget(Prefs.Hover, () => HudRoot.RigHover, () => Loc.HudIdleNothing, null, null),
                new RigTarget(Prefs.Hints, () => HudRoot.RigHints, () => Loc.HudIdleNothing, o => o.Add(RigTarget.Variant(Prefs.Hints, () => Loc.HudKeysCaps, () => Loc.HudKeysPlain)), null),
                new RigTarget(Prefs.Build, () => HudRoot.RigBuild, () => Loc.HudIdleNothing, o =>
                {
                    o.Add(RigTarget.Variant(Prefs.Build, () => Loc.HudBuildClassic, () => Loc.HudBuildGlass));
                    o.Add(RigTarget.DemoOption(Prefs.Build));
                }, null),
                new RigTarget(Prefs.Center, () => HudRoot.RigCenter, () => Loc.HudIdleNothing, o => RigTarget.CenterOptions(o, null), null),
                new RigTarget(Prefs.Stealth, () => HudRoot.RigStealth, () => Loc.HudIdleNothing, o => RigTarget.CenterOptions(o, Plugin.StealthAlways), Prefs.Center),
                new RigTarget(Prefs.Stagger, () => HudRoot.RigStagger, () => Loc.HudIdleNothing, o => RigTarget.CenterOptions(o, Plugin.StaggerAlways), Prefs.Center),
                new RigTarget(Prefs.PieceHp, () => HudRoot.RigPiece, () => Loc.HudIdleNothing, o => RigTarget.CenterOptions(o, Plugin.PieceAlways), Prefs.Center),
                new RigTarget(Prefs.Compass, () => HudRoot.RigCompass, () => Loc.HudIdleNothing, o =>
                {
                    o.Add(RigTarget.Variant(Prefs.Compass, () => Loc.HudCompassPill, () => Loc.HudCompassFloat, () => Loc.HudCompassLine, () => Loc.HudCompassLetters));
                }, null),
                new RigTarget(Prefs.Bosses, () => HudRoot.RigBosses, () => Loc.HudIdleEmpty, o =>
                {
                    o.Add(RigTarget.Variant(Prefs.Bosses, () => Loc.HudBossOrnate, () => Loc.HudBossClean, () => Loc.HudBossSlim));
                    o.Add(RigTarget.DemoOption(Prefs.Bosses));
                }, null),
                new RigTarget(Prefs.Debug, () => HudRoot.RigDebug, () => Loc.HudIdleEmpty, o => o.Add(RigTarget.Variant(Prefs.Debug, () => Loc.HudDebugPill, () => Loc.HudDebugCard)), null),
                new RigTarget(Prefs.Ship, () => HudRoot.RigShip, () => Loc.HudIdleEmpty, o => o.Add(RigTarget.DemoOption(Prefs.Ship)), null),
                new RigTarget(Prefs.Weight, () => HudRoot.RigWeight, () => Loc.HudIdleNothing, o => RigTarget.WeightOptions(o, Prefs.Weight), null),
                new RigTarget(Prefs.Wind, () => HudRoot.RigWind, () => Loc.HudIdleEmpty, o => o.Add(RigTarget.DemoOption(Prefs.Wind)), null),
                new WindowTarget(Prefs.Inventory, -1), new WindowTarget(Prefs.Tabs, 0),
                new WindowTarget(Prefs.Craft, 1), new WindowTarget(Prefs.Container, 2),
                new WindowTarget(Prefs.HintBar, -2),
            };
            // Targets from ExtElements go after the built-ins; the version is recorded so Ready
            // can rebuild when it changes.
            var ext = ExtElements.Targets();
            _extVersion = ExtElements.Version;
            _targets = new EditTarget[targets.Length + ext.Length];
            System.Array.Copy(targets, _targets, targets.Length);
            System.Array.Copy(ext, 0, _targets, targets.Length, ext.Length);
            // The |= keeps any accent a target set itself and adds it for these five keys.
            foreach (var t in _targets)
            {
                var k = t.E.Key;
                t.HasAccent |= k == "Health" || k == "Stamina" || k == "Eitr" || k == "Adrenaline" || k == "Crosshair";
            }
            // Arrays parallel to _targets, each indexed by target number.
            int n = _targets.Length;
            _frames = new RectTransform[n];
            _frameImg = new Image[n];
            _handles = new RectTransform[n][];
            _can = new bool[n];
            _clash = new int[n];
            _last = new Rect[n];
            _home = new Rect[n];
            _tags = new RectTransform[n];
            _tagText = new TextMeshProUGUI[n];
            for (int i = 0; i < n; i++) BuildFrame(i);
            BuildBar();
            _insp = new HudInspector(_host);
            // Closing the inspector leaves focus mode; picking an entry in it changes the
            // selection.
            _insp.OnClose = () => LeaveSolo();
            _insp.OnPick = Select;
            // The host stays inactive until SetOpen activates it.
            _host.gameObject.SetActive(false);
        }

        /// <summary>
        /// One gap marker: a 1-unit line, a tick at each end and a value pill. All parts ignore
        /// raycasts so they never block a drag underneath. The label's y offset centres the text in
        /// the 18-unit pill.
        /// </summary>
        MarkUi BuildMark(int i)
        {
            var m = default(MarkUi);
            m.Root = Ui.Place(Ui.Node(_host, "gap" + i), 0f, 0f, 0f, 0f, 1f, 1f);
            m.Line = Ui.Img(m.Root, null, CoolMark);
            m.T1 = Ui.Place(Ui.Node(m.Root, "t1"), 0f, 0f, 0f, 0f, 1f, 1f);
            m.T2 = Ui.Place(Ui.Node(m.Root, "t2"), 0f, 0f, 0f, 0f, 1f, 1f);
            m.Tick1 = Ui.Img(m.T1, null, CoolMark);
            m.Tick2 = Ui.Img(m.T2, null, CoolMark);
            m.Pill = Ui.Place(Ui.Node(m.Root, "pill"), 0.5f, 0.5f, 0f, 0f, 40f, 18f);
            m.Back = Ui.Img(m.Pill, null, Palette.Shade(0.8f));
            var ts = TextStyles.ChipText;
            m.Text = Ui.Label(m.Pill, "v", ts, 0.5f, 0f, (18f - ts.Size * 1.3f) * 0.5f + ts.Baseline(1.3f), 60f, TextAlignmentOptions.Center);
            m.Back.raycastTarget = false; m.Line.raycastTarget = false; m.Tick1.raycastTarget = false; m.Tick2.raycastTarget = false; m.Text.raycastTarget = false;
            m.Root.gameObject.SetActive(false);
            return m;
        }

        /// <summary>
        /// A mark is drawn horizontally when its endpoints share y within half a unit. For
        /// A=(160,50) and B=(100,50) the root sits at (100,50), sized 60×1, with 9-unit ticks at
        /// both ends. The pill shows Value rounded, which is separate from the drawn length. Unused
        /// pool entries are hidden.
        /// </summary>
        void ShowMarks()
        {
            for (int i = 0; i < MarkPool; i++)
            {
                var u = _markUi[i];
                if (i >= _marks.Count) { if (u.Root.gameObject.activeSelf) u.Root.gameObject.SetActive(false); continue; }
                var m = _marks[i];
                bool h = Mathf.Abs(m.A.y - m.B.y) < 0.5f;
                Vector2 a = new Vector2(Mathf.Min(m.A.x, m.B.x), Mathf.Min(m.A.y, m.B.y));
                float len = h ? Mathf.Abs(m.B.x - m.A.x) : Mathf.Abs(m.B.y - m.A.y);
                Color c = m.Hot ? HotMark : CoolMark;
                if (!u.Root.gameObject.activeSelf) u.Root.gameObject.SetActive(true);
                // Rounded to whole units so the 1-unit line stays crisp.
                u.Root.anchoredPosition = new Vector2(Mathf.Round(a.x), Mathf.Round(a.y));
                u.Root.sizeDelta = h ? new Vector2(len, 1f) : new Vector2(1f, len);
                u.Line.color = c; u.Tick1.color = c; u.Tick2.color = c;
                if (h) { TickAt(u.T1, 0f, 0.5f, 1f, 9f); TickAt(u.T2, 1f, 0.5f, 1f, 9f); }
                else { TickAt(u.T1, 0.5f, 0f, 9f, 1f); TickAt(u.T2, 0.5f, 1f, 9f, 1f); }
                u.Back.color = m.Hot ? HotMark : Palette.Shade(0.8f);
                u.Text.color = m.Hot ? Color.white : Palette.Linen;
                u.Text.text = Mathf.RoundToInt(m.Value).ToString();
            }
        }

        /// <summary>
        /// Pins a tick to a point of its parent, centred there, with the given size.
        /// </summary>
        static void TickAt(RectTransform rt, float ax, float ay, float w, float h)
        {
            rt.anchorMax = rt.anchorMin = new Vector2(ax, ay);
            rt.pivot = new Vector2(0.5f, 0.5f);
            rt.anchoredPosition = Vector2.zero;
            rt.sizeDelta = new Vector2(w, h);
        }

        /// <summary>
        /// Clearing the list and redrawing hides every pooled marker.
        /// </summary>
        void HideMarks()
        {
            _marks.Clear();
            ShowMarks();
        }

        /// <summary>
        /// Frames are placed in LateUpdate from each target's live rect. The drag surface hit-tests
        /// all targets, not just this one.
        /// </summary>
        void BuildFrame(int t)
        {
            var f = Ui.Place(Ui.Node(_host, "frame" + t), 0f, 0f, 0f, 0f, 10f, 10f);
            _frameImg[t] = Ui.Panel(f, Skin.Sliced(32, FrameEdge, -1), FrameEdge, true);
            var d = f.gameObject.AddComponent<DragSurface>();
            var hit = Ui.Img(f, null, Palette.Clear);
            hit.raycastTarget = true;
            d.OnDown = p => Down(p);
            d.OnMove = DoMove; d.OnUp = Up;
            d.OnRight = RightDown;
            // Hover drives the tag and the hint; exit only clears the hover if no other frame has
            // already claimed it.
            d.OnEnter = () => { _hover = t; HoverHint(t); };
            d.OnExit = () => { if (_hover == t) _hover = -1; };

            // The name tag sits just above the frame's top-left corner, pivoting from its
            // bottom-left.
            var tag = Ui.Place(Ui.Node(f, "tag"), 0f, 1f, 0f, Pad - 1f, 40f, 22f);
            tag.pivot = new Vector2(0f, 0f);
            var tImg = Ui.Skinned(tag, Skin.Sliced(22, Styles.Chip, -1), Styles.Chip.Pad, true);
            tImg.raycastTarget = false;
            _tags[t] = tag;
            _tagText[t] = Ui.Label(tag, "t", TextStyles.ChipText, 0f, 10f, (22f - TextStyles.ChipText.Size * 1.3f) * 0.5f + TextStyles.ChipText.Baseline(1.3f), 220f, TextAlignmentOptions.Left);
            tag.gameObject.SetActive(false);
            _frames[t] = f;

            _handles[t] = new RectTransform[4];
            f.gameObject.SetActive(false);
            // Handles are children of the host rather than the frame, so LateUpdate can raise the
            // selected target's handles above every frame.
            for (int i = 0; i < 4; i++)
            {
                // A copy per iteration, because a lambda capturing the for variable would see its
                // final value.
                int corner = i;
                var h = Ui.Place(Ui.Node(_host, "handle" + t + "_" + i), 0.5f, 0.5f, 0f, 0f, Handle, Handle);
                Ui.Panel(h, Skin.Sliced(16, HandleBox, -1), HandleBox, true);
                var hImg = Ui.Img(h, null, Palette.Clear);
                hImg.raycastTarget = true;
                var hd = h.gameObject.AddComponent<DragSurface>();
                hd.OnDown = p => BeginResize(t, corner, p);
                hd.OnMove = DoResize; hd.OnUp = EndDrag;
                _handles[t][i] = h;
                h.gameObject.SetActive(false);
            }
        }

        /// <summary>
        /// Control x offsets on the bar are fixed; the objects button's x of 478 is reused in
        /// DockBar to place its menu.
        /// </summary>
        void BuildBar()
        {
            _bar = Ui.Place(Ui.Node(_host, "bar"), 0f, 0f, 0f, 0f, W, H);
            Ui.Panel(_bar, Skin.Sliced(48, Styles.Glass78, -1), Styles.Glass78, false);
            var title = TextStyles.PanelTitle;
            var plain = TextStyles.Hint;

            // This group fades the bar and stops it taking input while it is slid away.
            _barGroup = _bar.gameObject.GetComponent<CanvasGroup>() ?? _bar.gameObject.AddComponent<CanvasGroup>();
            // A clear full-bar grab surface, created before the buttons so they sit above it and
            // keep their own clicks.
            var grab = Ui.Stretch(_bar, "grab");
            Ui.Img(grab, null, Palette.Clear).raycastTarget = true;
            var d = grab.gameObject.AddComponent<DragSurface>();
            d.OnDown = BarDown; d.OnMove = BarMove; d.OnUp = BarUp;
            d.OnEnter = () => _barHover = true;
            d.OnExit = () => _barHover = false;

            _title = Ui.Label(_bar, "title", title, 0f, 18f, (H - title.Size * 1.3f) * 0.5f + title.Baseline(1.3f), 170f, TextAlignmentOptions.Left);

            _done = new GoldButton(_bar, "done", 110f, () => SetOpen(false), 34, false, null);
            Ui.Place(_done.Root, 1f, 0.5f, -Pad - 5f, 0f, 110f, 34f);

            // Closes the objects menu first so only one menu is open at a time.
            _prof = new GoldButton(_bar, "prof", 130f, () => { _objects.Close(); _profiles.Toggle(); }, 34, true, TextStyles.BtnDarkText);
            Ui.Place(_prof.Root, 1f, 0.5f, -128f, 0f, 130f, 34f);

            // Index 0 is the HUD layer and index 1 the tab layer.
            _modeSw = new OwnerSwitch(_bar, "mode", new[] { Loc.HudModeHud, Loc.HudModeTab }, i => SetMode(i == 1), 130f);
            Ui.Place(_modeSw.Root, 0f, 0.5f, 204f, 0f, _modeSw.Width, 28f);
            _modeSw.SetIdx(0, false);

            _gridBtn = BarTb("gridb", "grid", 346, () => Plugin.HudGridOn.Value = !Plugin.HudGridOn.Value,
                () => Tips.Text(_gridTip, Loc.HudEdGrid, Loc.HudEdGridTip));
            _viewBtn = BarTb("viewb", "eye", 390, () => SetPreview(!_preview),
                () => Tips.Text(_viewTip, Loc.HudEdPreview, string.Format(Loc.HudEdPreviewTip, Plugin.HudPreviewKey.Value)));
            _limBtn = BarTb("limb", "lock", 434, ToggleLimits,
                () => Tips.Text(_limTip, Loc.HudEdLimits, Plugin.HudNoLimits.Value ? Loc.HudEdLimitsOffTip : Loc.HudEdLimitsTip));
            _objBtn = BarTb("objb", "rows", 478, ToggleObjects,
                () => Tips.Text(_objTip, Loc.HudEdObjects, Loc.HudEdObjectsTip));
            _othersBtn = BarTb("othersb", "layers", 522, () => _showAll = !_showAll,
                () => Tips.Text(_othersTip, Loc.HudEdOthers, Loc.HudEdOthersTip));
            // Shown only in focus mode; TickChrome toggles it.
            _othersBtn.Root.gameObject.SetActive(false);

            // The hint plate starts invisible and never takes input; DockBar fades it in.
            _hintBox = Ui.Place(Ui.Node(_host, "hintbox"), 0f, 0f, 0f, 0f, 400f, 30f);
            Ui.Panel(_hintBox, Skin.Sliced(48, Styles.Glass78Flat, -1), Styles.Glass78Flat, false);
            _hintGroup = _hintBox.gameObject.AddComponent<CanvasGroup>();
            _hintGroup.alpha = 0f;
            _hintGroup.blocksRaycasts = false;
            _hintGroup.interactable = false;
            _hint = Ui.Label(_hintBox, "t", plain, 0f, 14f, (30f - plain.Size * 1.3f) * 0.5f + plain.Baseline(1.3f), 400f, TextAlignmentOptions.Left);
            _hint.color = Palette.Rgba(169, 156, 134, 0.95f);

            _profiles = new ProfileMenu(_host);
            _profiles.Button = _prof.Root;
            _profiles.Toast = Toast;
            _objects = new ObjectsMenu(_host);
            _objects.Button = _objBtn.Root;
            _objects.OnPick = i => { Select(i); Focus(); };
            // Applying a profile clears both histories, so undo can't step back across it.
            _profiles.Applied = () => { _undo.Clear(); _redo.Clear(); };
        }

        /// <summary>
        /// Closes the profiles menu so the two menus never overlap.
        /// </summary>
        void ToggleObjects()
        {
            _profiles.Close();
            _objects.Toggle(_sel);
        }

        /// <summary>
        /// Places an icon-only toolbar button vertically centred at x on the bar.
        /// </summary>
        Tb BarTb(string name, string icon, float x, System.Action click, System.Func<Tip> tip)
        {
            var b = new Tb(_bar, name, icon, click, tip);
            b.SetLabel(null);
            Ui.Place(b.Root, 0f, 0.5f, x, 0f, b.Width, 36f);
            return b;
        }

        /// <summary>
        /// Turning limits back on happens at once; turning them off needs confirmation.
        /// </summary>
        void ToggleLimits()
        {
            if (Plugin.HudNoLimits.Value) { Plugin.HudNoLimits.Value = false; Toast(Loc.HudEdLimitsOn); return; }
            Dialogs.Confirm(Loc.HudEdLimitsAsk, Loc.HudEdLimitsWarn,
                () => { Plugin.HudNoLimits.Value = true; Toast(Loc.HudEdLimitsOff); }, null,
                Loc.HudEdLimitsYes, null);
        }

        /// <summary>
        /// Entering preview closes the inspector's open select and removes its focus.
        /// </summary>
        void SetPreview(bool on)
        {
            _preview = on;
            if (on) CloseSoloSelect();
        }

        void CloseSoloSelect()
        {
            _insp.CloseSelect();
            _insp.Blur();
        }

        // Right-click takes the smallest element under the cursor.
        void RightDown(Vector2 p)
        {
            if (Viewing || _mode >= 0) return;
            _cands.Clear();
            for (int t = _targets.Length - 1; t >= 0; t--)
                if (_can[t] && Hit(t, p)) _cands.Add(t);
            if (_cands.Count == 0) { LeaveSolo(); return; }
            int pick = _cands[0];
            float best = float.MaxValue;
            for (int i = 0; i < _cands.Count; i++)
            {
                var r = _last[_cands[i]];
                float a = r.width * r.height;
                if (a < best) { best = a; pick = _cands[i]; }
            }
            Select(pick);
            Focus();
        }

        /// <summary>
        /// The dock slot resets only on entering focus, so refocusing while already in focus keeps
        /// the panel where it is.
        /// </summary>
        void Focus()
        {
            if (!_solo) _slot = -1;
            _solo = true;
            _showAll = false;
        }

        // Each Esc closes the topmost unfinished thing, so mashing it always leads back to the game.
        bool LeavePreview()
        {
            if (!_preview) return false;
            _preview = false;
            return true;
        }

        /// <summary>
        /// Same contract as LeavePreview: false means there was no focus mode to leave.
        /// </summary>
        bool LeaveSolo()
        {
            if (!_solo) return false;
            _solo = false;
            _showAll = false;
            CloseSoloSelect();
            return true;
        }

        // Snap spacing as a tiled sprite, not a giant mesh.
        void GridSprite()
        {
            float step = Mathf.Round(Plugin.HudGrid.Value);
            if (step == _gridStep && _gridImg.sprite) return;
            _gridStep = step;
            int sz = Mathf.Max(4, (int)step);
            var tex = new Texture2D(sz, sz, TextureFormat.RGBA32, false) { filterMode = FilterMode.Point, wrapMode = TextureWrapMode.Repeat };
            var px = new Color32[sz * sz];
            var dot = new Color32(255, 236, 190, 46);   // 18% alpha
            var none = new Color32(0, 0, 0, 0);
            for (int y = 0; y < sz; y++)
                for (int x = 0; x < sz; x++)
                    px[y * sz + x] = x == 0 || y == 0 ? dot : none;
            tex.SetPixels32(px);
            tex.Apply();
            float ppu = _gridImg.canvas ? _gridImg.canvas.referencePixelsPerUnit : 100f;
            _gridImg.sprite = Sprite.Create(tex, new Rect(0, 0, sz, sz), Vector2.zero, ppu, 0, SpriteMeshType.FullRect);
        }

        void TickChrome()
        {
            // No preview while typing or while a menu is open. The open editor mutes the game's
            // keys, so the key is read under the probe, as EscDown does.
            CraftView.Probe = true;
            // _peek is true only while the key is held and no text field or menu has input.
            _peek = !_insp.Typing && !_profiles.Open && !_objects.Open && Plugin.Held(Plugin.HudPreviewKey.Value);
            CraftView.Probe = false;
            // On entering a view the guides, marks and any drag are dropped and the dim is
            // cleared. On leaving, the dim returns at the current fade, e.g. _anim 0.5 gives 0.45
            // × 0.75 ≈ 0.34.
            bool v = Viewing;
            if (v != _viewShown)
            {
                _viewShown = v;
                if (v)
                {
                    _guideX.gameObject.SetActive(false);
                    _guideY.gameObject.SetActive(false);
                    HideMarks();
                    EndDrag();
                }
                HudRoot.SetDim(v ? 0f : DimMax * _anim * (2f - _anim));
            }

            // The red strips and border show only while limits are on and nothing is being viewed.
            int zone = v || Plugin.HudNoLimits.Value ? 0 : 1;
            if (zone != _zoneShown)
            {
                _zoneShown = zone;
                _zone.gameObject.SetActive(zone == 1);
                _top.gameObject.SetActive(zone == 1); _bottom.gameObject.SetActive(zone == 1);
                _left.gameObject.SetActive(zone == 1); _right.gameObject.SetActive(zone == 1);
            }

            int lim = Plugin.HudNoLimits.Value ? 1 : 0;
            if (lim != _limShown)
            {
                _limShown = lim;
                _limBtn.SetIcon(lim == 1 ? "alert" : "lock");
                _limBtn.SetLit(lim == 1);
            }

            bool grid = Plugin.HudGridOn.Value;
            if (grid) GridSprite();
            if (_gridRt.gameObject.activeSelf != grid) _gridRt.gameObject.SetActive(grid);
            _gridBtn.SetLit(grid);
            _viewBtn.SetLit(_preview);
            _othersBtn.SetLit(_showAll);
            // The "show others" button is only meaningful, and only shown, in focus mode outside a
            // view.
            bool others = _solo && !v;
            if (_othersBtn.Root.gameObject.activeSelf != others) _othersBtn.Root.gameObject.SetActive(others);

            if (v && _hintGroup.alpha > 0f) _hintGroup.alpha = 0f;

            // Half a second after a hover hint expires, the default instructions come back.
            if (_hinted && Time.unscaledTime > _hintUntil + 0.5f) { _hinted = false; SetHint(Loc.HudEditHint); }
        }

        /// <summary>
        /// Ignored during a drag. It shows the name, then the description if there is one, then the
        /// first overlapping element, and keeps the plate visible for 2.5 s.
        /// </summary>
        void HoverHint(int t)
        {
            if (_mode >= 0) return;
            string desc = Loc.Desc(_targets[t].E.Key);
            int o = _clash[t];
            string s = desc.Length > 0 ? _targets[t].Name + " — " + desc : _targets[t].Name;
            SetHint(o >= 0 ? s + "  ·  " + string.Format(Loc.HudOverlaps, _targets[o].Name) : s);
            _hintUntil = Time.unscaledTime + 2.5f;
            _hinted = true;
        }

        void SetHint(string text)
        {
            _hint.text = text;
            // Re-measure so the plate hugs the text instead of sitting behind it.
            float w = Mathf.Min(Mathf.Ceil(Ui.Measure(_hint, text).x) + 28f, Screen.width - 40f);
            _hintBox.sizeDelta = new Vector2(w, 30f);
            _hint.rectTransform.sizeDelta = new Vector2(w - 28f, _hint.rectTransform.sizeDelta.y);
        }

        /// <summary>
        /// Pinning stops DockBar from moving the bar to less covered slots afterwards.
        /// </summary>
        void BarDown(Vector2 p)
        {
            _barGrab = p - _barCur;
            _barDrag = true;
            _barPinned = true;
        }

        void BarMove(Vector2 p)
        {
            if (!_barDrag) return;
            // The bar is kept fully on screen while dragged.
            _barCur = new Vector2(Mathf.Clamp(p.x - _barGrab.x, 0f, Screen.width - W),
                Mathf.Clamp(p.y - _barGrab.y, 0f, Screen.height - H));
            _bar.anchoredPosition = _barCur;
        }

        void BarUp()
        {
            if (!_barDrag) return;
            _barDrag = false;
            // Dropping sets only top (0) or bottom (1). With a 1920 width the centred x is (1920 −
            // 844) / 2 = 538, so dropping at x 600 is 62 off, more than 40, and the x is kept.
            _barSlot = _barCur.y + H * 0.5f > Screen.height * 0.5f ? 0 : 1;
            float mid = (Screen.width - W) * 0.5f;
            _barManualX = Mathf.Abs(_barCur.x - mid) > 40f;
            _barX = _barCur.x;
        }

        // (slot & 1) == 0 top; slot >> 1 picks centre, left or right.
        Rect BarSlot(int slot)
        {
            float inset = _margin + Handle, mid = (Screen.width - W) * 0.5f;
            int xSide = slot >> 1;
            float xx = xSide == 2 ? 675.2f : xSide == 1 ? -675.2f : 0f;
            float x = mid + xx;
            return new Rect(_barManualX ? Mathf.Clamp(_barX, 0f, Screen.width - W) : Mathf.Clamp(x, 0f + 8f, Screen.width - W - 8f),
                (slot & 1) == 0 ? Screen.height - inset - H : inset, W, H);
        }

        void DockBar()
        {
            if (!_barDrag)
            {
                if (!_barPinned && _mode < 0)
                {
                    // Only while unpinned and idle; it moves just when the current slot covers
                    // something, to the slot with strictly less coverage.
                    float keep = Covered(BarSlot(_barSlot));
                    if (keep > 0f)
                    {
                        int pick = _barSlot;
                        float best = keep;
                        for (int i = 0; i < 6; i++)
                        {
                            float c = Covered(BarSlot(i));
                            if (c < best) { best = c; pick = i; }
                        }
                        _barSlot = pick;
                    }
                }
                var slot = BarSlot(_barSlot).position;
                // Eases toward the slot at rate 14 per second and snaps once within half a unit;
                // the first placement jumps straight there.
                _barCur = _barPlaced ? Vector2.Lerp(_barCur, slot, Mathf.Clamp01(Time.unscaledDeltaTime * 14f)) : slot;
                _barPlaced = true;
                if ((_barCur - slot).sqrMagnitude < 0.25f) _barCur = slot;
            }
            // Bottom slots give up = true, so menus and hints open above the bar there.
            bool up = (_barSlot & 1) == 1;

            // The bar slides off while an element is dragged or the preview key is held, and stays
            // away 0.3 s after. It leaves at 6 per second and returns at 4.
            bool want = _mode >= 0 && !_barDrag || _peek;
            if (want) _awayUntil = Time.unscaledTime + 0.3f;
            float target = want || Time.unscaledTime < _awayUntil ? 1f : 0f;
            if (_barAway != target) _barAway = Mathf.MoveTowards(_barAway, target, Time.unscaledDeltaTime * (target > 0f ? 6f : 4f));
            // Smoothstep of the slide progress: 0.5 gives 0.5, and 0.25 gives about 0.16. It
            // drives both the offset and the fade.
            float k = _barAway * _barAway * (3f - 2f * _barAway);
            // A top bar moves up and a bottom bar moves down, by its height plus the margin plus
            // 40.
            var off = new Vector2(0f, (up ? -1f : 1f) * k * (H + _margin + 40f));
            _bar.anchoredPosition = _barCur + off;
            _barGroup.alpha = 1f - k;
            // Input is cut once the bar is more than halfway gone.
            bool block = _barAway < 0.5f;
            if (_barGroup.blocksRaycasts != block) { _barGroup.blocksRaycasts = block; _barGroup.interactable = block; }

            // The hint is centred on the bar within 8 units of the screen edges, above a bottom
            // bar and below a top one.
            float hx = Mathf.Clamp(_barCur.x + (W - _hintBox.sizeDelta.x) * 0.5f, 8f, Screen.width - _hintBox.sizeDelta.x - 8f);
            float hy = up ? _barCur.y + H + 12f : _barCur.y - 12f - 30f;
            // Menu open: ride beside it so the two don't compete.
            if (_profiles.Open && _toastUntil > 0f && PopToast(out var above)) _hintBox.anchoredPosition = above;
            else _hintBox.anchoredPosition = new Vector2(hx, hy) + off;

            // The profiles menu is right-aligned to the bar's right edge, clamped to at least 410.
            // The objects menu follows its button's x, kept between 8 and Screen.width − 368.
            _profiles.Dock(new Vector2(Mathf.Clamp(_barCur.x + W, 410f, Screen.width), up ? _barCur.y + H + 8f : _barCur.y - 8f), up);
            _objects.Dock(new Vector2(Mathf.Clamp(_barCur.x + 478f, 8f, Screen.width - 368f), up ? _barCur.y + H + 8f : _barCur.y - 8f), up);

            // The hint plate fades in only while the bar is in place and something calls for it:
            // hover, drag, a toast, or the hint timer.
            float show = _barAway < 0.05f && (_barHover || _barDrag || _toastUntil > 0f || Time.unscaledTime < _hintUntil) ? 1f : 0f;
            if (_hintGroup.alpha != show) _hintGroup.alpha = Mathf.MoveTowards(_hintGroup.alpha, show, Time.unscaledDeltaTime * 6f);
        }

        /// <summary>
        /// Toasts last 3.5 s and are raised above an open profiles menu.
        /// </summary>
        void Toast(string text)
        {
            SetHint(text);
            _toastUntil = Time.unscaledTime + 3.5f;
            if (_profiles.Open) _hintBox.SetAsLastSibling();
        }

        // The menu's own open transition starts below its resting rect; follow the live one.
        bool PopToast(out Vector2 at)
        {
            at = default;
            var pop = _profiles.Pop;
            if (!pop || !pop.gameObject.activeInHierarchy) return false;
            pop.GetWorldCorners(Corners);
            var org = _host.rect.min;
            var lo = (Vector2)_host.InverseTransformPoint(Corners[0]) - org;
            var hi = (Vector2)_host.InverseTransformPoint(Corners[2]) - org;
            float hw = _hintBox.sizeDelta.x, hh = _hintBox.sizeDelta.y;
            float x = Mathf.Clamp((lo.x + hi.x - hw) * 0.5f, 8f, _host.rect.width - hw - 8f);
            bool up = (lo.y + hi.y) * 0.5f > _barCur.y + H * 0.5f;
            float y = up ? hi.y + 10f : lo.y - 10f - hh;
            if (y < 8f || y > _host.rect.height - hh - 8f) y = up ? lo.y - 10f - hh : hi.y + 10f;
            at = new Vector2(x, y);
            return true;
        }

        /// <summary>
        /// Invalidating _shown makes Update rebind the inspector to the new selection.
        /// </summary>
        void Select(int t)
        {
            if (t == _sel && _shown == t) return;
            _sel = t;
            _shown = -1;
        }

        /// <summary>
        /// Closing ends tab mode and hides only an inventory the editor opened. It ends any drag,
        /// which saves, and records the close frame. The host stays active so the fade-out can run;
        /// Update deactivates it at zero.
        /// </summary>
        void SetOpen(bool on)
        {
            if (on == _open) return;
            _toggleFrame = Time.frameCount;   // Escape in the same frame was coming back to us
            if (!on) { InventoryView.GhostWanted = false; if (_tabMode) { _tabMode = false; _modeSw.SetIdx(0); } if (_tabOpened) { _tabOpened = false; if (InventoryGui.instance && InventoryGui.IsVisible()) InventoryGui.instance.Hide(); } _open = false; _solo = _showAll = _preview = _peek = false; _closedFrame = Time.frameCount; _group.blocksRaycasts = false; _group.interactable = false; EndDrag(); return; }
            _open = true;
            _solo = _showAll = _preview = _peek = false;
            // True here while Viewing is false, so the first TickChrome sees a change and applies
            // the dim.
            _viewShown = true;
            if (!_tabMode && InventoryGui.instance && InventoryGui.IsVisible()) InventoryGui.instance.Hide();
            if (Menu.instance && Menu.IsVisible()) Menu.instance.Hide();
            _group.blocksRaycasts = true;
            _group.interactable = true;
            _host.gameObject.SetActive(true);
            _host.SetAsLastSibling();
            // A fresh session recomputes the zone, docks the bar unpinned at top centre and shows
            // the instructions for 6 s.
            _margin = -1f;
            _shown = -1; _slot = -1;
            _barPlaced = false;
            _barPinned = false;
            _barSlot = 0;
            _hintUntil = Time.unscaledTime + 6f;
            Zone();
            Relocalize();
        }

        /// <summary>
        /// Runs only when Loc.Stamp changes. Tag widths are measured from the new text plus 20, and
        /// an element with ModNow shows that suffix after its name.
        /// </summary>
        void Relocalize()
        {
            if (_lang == Loc.Stamp) return;
            _lang = Loc.Stamp;
            _title.text = Loc.HudEditTitle;
            SetHint(Loc.HudEditHint);
            _done.SetLabel(Loc.HudEditDone);
            _prof.SetLabel(Loc.HudProfiles);
            for (int t = 0; t < _targets.Length; t++)
            {
                string nm = _targets[t].E.ModNow != null ? _targets[t].Name + " · " + _targets[t].E.ModNow() : _targets[t].Name;
                _tagText[t].text = nm;
                _tags[t].sizeDelta = new Vector2(Mathf.Ceil(Ui.Measure(_tagText[t], nm).x) + 20f, 22f);
            }
            _shown = -1;
        }

        /// <summary>
        /// The margin is 32 scaled by the HUD root's x scale and rounded, so a scale of 1.5 gives
        /// 48, and the safe rect sits 48 + 5 = 53 in. Nothing recomputes while the margin is
        /// unchanged.
        /// </summary>
        void Zone()
        {
            float m = Mathf.Round(32f * (HudRoot.Root ? HudRoot.Root.lossyScale.x : 1f));
            if (m == _margin) return;
            _margin = m;
            _safe = Rect.MinMaxRect(m + Pad, m + Pad, Screen.width - m - Pad, Screen.height - m - Pad);
            _bounds = Rect.MinMaxRect(0, 0, Screen.width, Screen.height);
            Edge(_top, 0f, 1f, 1f, 1f, 0.5f, 1f, new Vector2(0f, m));
            Edge(_bottom, 0f, 0f, 1f, 0f, 0.5f, 0f, new Vector2(0f, m));
            // The side strips are stretched vertically minus twice the margin, so they stop where
            // the top and bottom strips start.
            Edge(_left, 0f, 0f, 0f, 1f, 0f, 0.5f, new Vector2(m, -2f * m));
            Edge(_right, 1f, 0f, 1f, 1f, 1f, 0.5f, new Vector2(m, -2f * m));
            _zone.offsetMin = new Vector2(m, m);
            _zone.offsetMax = new Vector2(-m, -m);
        }

        static void Edge(RectTransform rt, float minX, float minY, float maxX, float maxY, float pivX, float pivY, Vector2 size)
        {
            rt.anchorMin = new Vector2(minX, minY);
            rt.anchorMax = new Vector2(maxX, maxY);
            rt.pivot = new Vector2(pivX, pivY);
            rt.anchoredPosition = Vector2.zero;
            rt.sizeDelta = size;
        }

        static bool Shift => RawKeys.Held(KeyCode.LeftShift) || RawKeys.Held(KeyCode.RightShift);

        /// <summary>
        /// Corners 0..3 run counter-clockwise from bottom-left; (i + 2) % 4 is the diagonal
        /// opposite.
        /// </summary>
        static Vector2 CornerOf(Rect r, int i) =>
            i == 0 ? new Vector2(r.xMin, r.yMin) :
            i == 1 ? new Vector2(r.xMax, r.yMin) :
            i == 2 ? new Vector2(r.xMax, r.yMax) : new Vector2(r.xMin, r.yMax);

        /// <summary>
        /// The stored position refers to this point: the plain centre, or the grow point of the
        /// frame for growing elements. Moves and resizes therefore shift it rather than the frame's
        /// middle.
        /// </summary>
        static Vector2 CenterOf(EditTarget t)
        {
            return t.E.Grow.Value < 1 ? t.Center() : t.E.GrowPoint(t.Frame());
        }

        /// <summary>
        /// Captures everything a gesture needs at its start. Auto-save is turned off on the
        /// element's config file until EndDrag. The snap references are what HudRoot.Bounds
        /// supplies for this element plus the frames of every other editable target not under it.
        /// </summary>
        void Begin(int t)
        {
            _t = _targets[t];
            _before = Rec.Of(_t.E);
            _f0 = _t.Frame();
            _c0 = CenterOf(_t);
            _s0 = _t.E.Scale;
            // No saving while the drag runs; EndDrag writes the file once.
            _t.E.PosX.ConfigFile.SaveOnConfigSet = false;
            HudRoot.Bounds(_t.E, _others);
            for (int i = 0; i < _targets.Length; i++)
                if (i != t && _can[i] && !_targets[i].E.Under(_t.E)) _others.Add(_targets[i].Frame());
        }

        /// <summary>
        /// Uses the last placed rect grown by Pad on each side, so thin elements can still be
        /// grabbed.
        /// </summary>
        bool Hit(int i, Vector2 p)
        {
            var r = _last[i];
            r.xMin -= Pad; r.xMax += Pad; r.yMin -= Pad; r.yMax += Pad;
            return r.Contains(p);
        }

        /// <summary>
        /// Candidates are collected from the highest index down. If the current selection is under
        /// the cursor it stays selected, so clicks on overlaps don't steal it; otherwise the first
        /// candidate wins.
        /// </summary>
        void Down(Vector2 p)
        {
            _cands.Clear();
            for (int t = _targets.Length - 1; t >= 0; t--)
                if (_can[t] && Hit(t, p)) _cands.Add(t);
            if (_cands.Count == 0) return;
            int pick = _cands.Contains(_sel) ? _sel : _cands[0];
            _wasSel = pick == _sel;
            _moved = false;
            Select(pick);
            BeginMove(pick, p);
        }

        void Up()
        {
            // A plain click on the selected element cycles through the others under the cursor.
            bool plain = _mode == 0 && !_moved;
            EndDrag();
            // With candidates [12, 5, 3] and 5 selected, a click selects 3; with 3 selected it
            // wraps to 12.
            if (plain && _wasSel && _cands.Count > 1) Select(_cands[(_cands.IndexOf(_sel) + 1) % _cands.Count]);
            _wasSel = false;
        }

        /// <summary>
        /// Both starts refuse targets that aren't editable this frame.
        /// </summary>
        void BeginMove(int t, Vector2 p)
        {
            if (!_can[t]) return;
            Begin(t);
            _mode = 0;
            _p0 = p;
        }

        void BeginResize(int t, int corner, Vector2 p)
        {
            if (!_can[t]) return;
            Begin(t);
            _mode = 1;
            _corner = corner;
            _p0 = p;
        }

        /// <summary>
        /// Turns auto-save back on, writes the file once, then records undo; this is a no-op when
        /// nothing is being dragged.
        /// </summary>
        void EndDrag()
        {
            if (_mode < 0) return;
            _mode = -1;
            _guideX.gameObject.SetActive(false);
            _guideY.gameObject.SetActive(false);
            HideMarks();
            var cfg = _t.E.PosX.ConfigFile;
            cfg.SaveOnConfigSet = true;
            cfg.Save();
            PushUndo();
        }

        // One entry per finished gesture — the whole drag, or the keys held down.
        void PushUndo()
        {
            if (_t == null || _before.E == null || _before.Same(Rec.Of(_t.E))) return;
            _undo.Add(_before);
            if (_undo.Count > 40) _undo.RemoveAt(0);
            _redo.Clear();
            _before = default;
        }

        /// <summary>
        /// Serves both directions: the popped entry's element is snapshotted into the other list
        /// before the entry is applied, so the opposite step restores the state replaced here.
        /// </summary>
        void Step(System.Collections.Generic.List<Rec> from, System.Collections.Generic.List<Rec> to)
        {
            if (from.Count == 0) return;
            var r = from[from.Count - 1];
            from.RemoveAt(from.Count - 1);
            to.Add(Rec.Of(r.E));
            r.Apply();
            r.E.PosX.ConfigFile.Save();
        }

        static bool Ctrl => RawKeys.Held(KeyCode.LeftControl) || RawKeys.Held(KeyCode.RightControl);

        // Ctrl+Z / Ctrl+Y / Ctrl+Shift+Z, and the nudge keys — nothing while a field has focus or a drag is live.
        void Keys()
        {
            if (_mode >= 0 || _insp.SelectOpen || _insp.Typing || _profiles.Open || _objects.Open) return;
            if (Ctrl && RawKeys.Down(KeyCode.Z)) { Step(Shift ? _redo : _undo, Shift ? _undo : _redo); return; }
            if (Ctrl && RawKeys.Down(KeyCode.Y)) { Step(_redo, _undo); return; }
            int dx = (RawKeys.Held(KeyCode.RightArrow) ? 1 : 0) - (RawKeys.Held(KeyCode.LeftArrow) ? 1 : 0);
            int dy = (RawKeys.Held(KeyCode.UpArrow) ? 1 : 0) - (RawKeys.Held(KeyCode.DownArrow) ? 1 : 0);
            float now = Time.unscaledTime;
            if ((dx != 0 || dy != 0) && _can[_sel])
            {
                bool tap = RawKeys.Down(KeyCode.LeftArrow) || RawKeys.Down(KeyCode.RightArrow) || RawKeys.Down(KeyCode.UpArrow) || RawKeys.Down(KeyCode.DownArrow);
                // _nudgeAt starts at 0, so only a fresh press can start a gesture; held repeats
                // need a scheduled time.
                if (tap || now >= _nudgeAt && _nudgeAt > 0f)
                {
                    if (!_nudging)
                    {
                        _nudging = true;
                        _t = Cur;
                        _before = Rec.Of(_t.E);
                        _t.E.PosX.ConfigFile.SaveOnConfigSet = false;
                    }
                    Nudge(new Vector2(dx, dy) * (Shift ? 10f : 1f));
                    _nudgeAt = tap ? now + 0.35f : now + 0.03f;
                }
                _nudgeIdle = now + 0.25f;
            }
            else if (_nudging && now >= _nudgeIdle) { _nudging = false; _nudgeAt = 0f; var c = _t.E.PosX.ConfigFile; c.SaveOnConfigSet = true; c.Save(); PushUndo(); }
        }

        // One press, clamped the way a drag is, so holding an arrow can't push a handle off-screen.
        void Nudge(Vector2 d)
        {
            var f0 = _t.Frame();
            var moved = Inside(new Rect(f0.position + d, f0.size));
            Put(CenterOf(_t) + (moved.position - f0.position));
        }

        // A guide has to be the shortest of its own axis only — an x already in line says nothing about a better y.
        static void Near(float v, float t, ref float best, ref float off, ref float line)
        {
            float dx = t - v, d = Mathf.Abs(dx);
            if (d < best) { best = d; off = dx; line = t; }
        }

        // Snaps the element's edges and centre to the nearest line per axis within tolerance.
        void Align(ref Rect r, out bool snapX, out bool snapY)
        {
            float tol = 9f, bestX = tol, bestY = tol, offX = 0f, offY = 0f, lineX = float.NaN, lineY = float.NaN;
            for (int i = 0; i < 3; i++)
            {
                float mx = i == 0 ? r.xMin : i == 1 ? r.center.x : r.xMax;
                float my = i == 0 ? r.yMin : i == 1 ? r.center.y : r.yMax;
                Near(mx, Screen.width * 0.5f, ref bestX, ref offX, ref lineX);
                Near(my, Screen.height * 0.5f, ref bestY, ref offY, ref lineY);
                if (!Plugin.HudNoLimits.Value)
                {
                    Near(mx, _safe.xMin, ref bestX, ref offX, ref lineX); Near(mx, _safe.xMax, ref bestX, ref offX, ref lineX);
                    Near(my, _safe.yMin, ref bestY, ref offY, ref lineY); Near(my, _safe.yMax, ref bestY, ref offY, ref lineY);
                }
                Near(mx, _bounds.xMin, ref bestX, ref offX, ref lineX); Near(mx, _bounds.xMax, ref bestX, ref offX, ref lineX);
                Near(my, _bounds.yMin, ref bestY, ref offY, ref lineY); Near(my, _bounds.yMax, ref bestY, ref offY, ref lineY);
                if (Plugin.HudGridOn.Value && _gridStep >= 4f)
                {
                    Near(mx, Mathf.Round(mx / _gridStep) * _gridStep, ref bestX, ref offX, ref lineX);
                    Near(my, Mathf.Round(my / _gridStep) * _gridStep, ref bestY, ref offY, ref lineY);
                }
                for (int j = 0; j < _others.Count; j++)
                {
                    var o = _others[j];
                    Near(mx, o.xMin, ref bestX, ref offX, ref lineX); Near(mx, o.center.x, ref bestX, ref offX, ref lineX); Near(mx, o.xMax, ref bestX, ref offX, ref lineX);
                    Near(my, o.yMin, ref bestY, ref offY, ref lineY); Near(my, o.center.y, ref bestY, ref offY, ref lineY); Near(my, o.yMax, ref bestY, ref offY, ref lineY);
                }
            }
            // NaN means no line was within tolerance on that axis, so its guide hides.
            snapX = !float.IsNaN(lineX); snapY = !float.IsNaN(lineY);
            if (snapX) r.x += offX;
            if (snapY) r.y += offY;
            ShowGuide(_guideX, lineX, true);
            ShowGuide(_guideY, lineY, false);
        }

        /// <summary>
        /// The x guide is a 1-unit vertical line the height of the screen; the y guide is
        /// horizontal and screen-wide.
        /// </summary>
        static void ShowGuide(RectTransform g, float at, bool vertical)
        {
            bool show = !float.IsNaN(at);
            if (g.gameObject.activeSelf != show) g.gameObject.SetActive(show);
            if (!show) return;
            g.anchoredPosition = vertical ? new Vector2(Mathf.Round(at), 0f) : new Vector2(0f, Mathf.Round(at));
            g.sizeDelta = vertical ? new Vector2(1f, Screen.height) : new Vector2(Screen.width, 1f);
        }

        /// <summary>
        /// The safe rect, or the whole screen when limits are off, is widened to include the
        /// selected target's home rect so default spots outside the zone stay reachable. It is then
        /// cut to the screen. With a home xMin of 10, the left limit is 10 instead of the safe
        /// edge.
        /// </summary>
        Rect Limit()
        {
            var r = Plugin.HudNoLimits.Value ? _bounds : _safe;
            var home = _sel >= 0 && _sel < _home.Length ? _home[_sel] : default;
            if (home.width > 0)
                r = Rect.MinMaxRect(Mathf.Min(r.xMin, home.xMin), Mathf.Min(r.yMin, home.yMin),
                                    Mathf.Max(r.xMax, home.xMax), Mathf.Max(r.yMax, home.yMax));
            return Rect.MinMaxRect(Mathf.Max(r.xMin, _bounds.xMin), Mathf.Max(r.yMin, _bounds.yMin),
                                   Mathf.Min(r.xMax, _bounds.xMax), Mathf.Min(r.yMax, _bounds.yMax));
        }

        /// <summary>
        /// A rect bigger than the limit on an axis is centred on it; otherwise it is clamped fully
        /// inside. Width 2000 against a limit 1846 wide is centred.
        /// </summary>
        Rect Inside(Rect r)
        {
            var L = Limit();
            r.x = r.width >= L.width ? L.center.x - r.width * 0.5f : Mathf.Clamp(r.x, L.xMin, L.xMax - r.width);
            r.y = r.height >= L.height ? L.center.y - r.height * 0.5f : Mathf.Clamp(r.y, L.yMin, L.yMax - r.height);
            return r;
        }

        /// <summary>
        /// A glued element attached to a side is switched to Free so the offsets below apply. Helm
        /// offsets are measured in screen heights from the helm point and anchor offsets in
        /// GlueUnit; both are clamped to ±4. Without a resolvable anchor it falls back to screen
        /// fractions, so (960, 540) on 1920×1080 stores 0.5 and 0.5.
        /// </summary>
        void Put(Vector2 center)
        {
            var e = _t.E;
            if (e.Glued && e.GlueSide.Value != Prefs.Side.Free) e.GlueSide.Value = Prefs.Side.Free;
            if (e.OnHelm && ShipView.HelmAt(out var helm))
            {
                e.GlueTo.Value = "@helm";
                e.GlueX.Value = Mathf.Clamp((center.x - helm.x) / Screen.height, -4f, 4f);
                e.GlueY.Value = Mathf.Clamp((center.y - helm.y) / Screen.height, -4f, 4f);
                return;
            }
            if (e.Glued)
            {
                var a = Prefs.ByKey(e.GlueTo.Value);
                if (a != null && e.AnchorOf(a, out var ap))
                {
                    float u = e.GlueUnit(a);
                    e.GlueX.Value = Mathf.Clamp((center.x - ap.x) / u, -4f, 4f);
                    e.GlueY.Value = Mathf.Clamp((center.y - ap.y) / u, -4f, 4f);
                    return;
                }
            }
            e.PosX.Value = Mathf.Clamp01(center.x / Screen.width);
            e.PosY.Value = Mathf.Clamp01(center.y / Screen.height);
        }

        /// <summary>
        /// _moved turns on after more than 4 units of travel. Holding Ctrl skips all snapping.
        /// Spacing snapping only runs on axes Align left free, and NaN means no snap. The stored
        /// centre moves by the frame's final offset, so snap and clamp shifts carry over.
        /// </summary>
        void DoMove(Vector2 p)
        {
            if (_mode != 0) return;
            if ((p - _p0).sqrMagnitude > 16f) _moved = true;
            var raw = new Rect(_f0.position + (p - _p0), _f0.size);
            _guideX.gameObject.SetActive(false);
            _guideY.gameObject.SetActive(false);
            if (!Ctrl)
            {
                Align(ref raw, out bool ex, out bool ey);
                float dx = ex ? float.NaN : Spacing.Snap(raw, _others, Snap, true);
                float dy = ey ? float.NaN : Spacing.Snap(raw, _others, Snap, false);
                if (!float.IsNaN(dx)) raw.x += dx;
                if (!float.IsNaN(dy)) raw.y += dy;
            }
            var f = Inside(raw);
            Spacing.Marks(f, _others, _marks);
            ShowMarks();
            Put(_c0 + (f.position - _f0.position));
        }

        /// <summary>
        /// Scales about the opposite corner. For a 100×50 frame dragged by corner 2 from (0,0), dir
        /// is (100,50) with length about 111.8; the pointer at (150,75) projects to 1.5. The clamps
        /// keep the absolute size between 0.5 and 2.
        /// </summary>
        void DoResize(Vector2 p)
        {
            if (_mode != 1) return;
            var opposite = CornerOf(_f0, (_corner + 2) % 4);
            var drag0 = CornerOf(_f0, _corner);
            var dir = drag0 - opposite;
            float len = dir.magnitude;
            if (len < 1f) return;
            float ratio = Vector2.Dot(p - opposite, dir / len) / len;
            ratio = Mathf.Clamp(ratio, MinScale / _s0, MaxScale / _s0);

            // Cap at whatever the nearest edge allows, so the handle stops where the limit does.
            var L = Limit();
            if (drag0.x > opposite.x) ratio = Mathf.Min(ratio, Mathf.Max(1f, (L.xMax - opposite.x) / (drag0.x - opposite.x)));
            else if (drag0.x < opposite.x) ratio = Mathf.Min(ratio, Mathf.Max(1f, (opposite.x - L.xMin) / (opposite.x - drag0.x)));
            if (drag0.y > opposite.y) ratio = Mathf.Min(ratio, Mathf.Max(1f, (L.yMax - opposite.y) / (drag0.y - opposite.y)));
            else if (drag0.y < opposite.y) ratio = Mathf.Min(ratio, Mathf.Max(1f, (opposite.y - L.yMin) / (opposite.y - drag0.y)));
            ratio = Mathf.Max(ratio, MinScale / _s0);

            // Size is rounded to three decimals, and the centre scales about the fixed corner by
            // the same ratio.
            _t.E.Size.Value = Mathf.Round(_s0 * ratio * 1000f) / 1000f;
            Put(opposite - (opposite - _c0) * ratio);
        }

        /// <summary>
        /// Checks the game's input under the probe flag first, then falls back to the raw key
        /// state.
        /// </summary>
        static bool EscDown()
        {
            CraftView.Probe = true;
            bool wide = ZInput.GetKeyDown(KeyCode.Escape, true);
            CraftView.Probe = false;
            if (wide) return true;
            return RawKeys.Down(KeyCode.Escape);
        }

        /// <summary>
        /// Closes when the plugin turns off or the player is missing or dead. Each Escape closes
        /// the first open layer in the chain, and the editor closes only when none responds. The
        /// frame of the last toggle is skipped.
        /// </summary>
        void Update()
        {
            if (!_built) return;

            if (_open)
            {
                var me = Player.m_localPlayer;
                if (!Plugin.Active || !me || me.IsDead()) SetOpen(false);
                else if (Time.frameCount != _toggleFrame && EscDown()
                    && !_insp.Blur() && !_insp.CloseSelect() && !_objects.Close()
                    && !_profiles.Close() && !LeaveSolo() && !LeavePreview()) SetOpen(false);
            }

            // Once closed and fully faded, the dim is cleared and the host deactivated, and
            // nothing else runs.
            if (!_open && _anim <= 0f) { HudRoot.SetDim(0f); if (_host.gameObject.activeSelf) _host.gameObject.SetActive(false); return; }
            float goal = _open ? 1f : 0f;
            if (_anim != goal)
            {
                // A full fade takes 1/8 s; alpha and dim share the same ease-out curve.
                _anim = Mathf.MoveTowards(_anim, goal, Time.unscaledDeltaTime * 8f);
                _group.alpha = _anim * (2f - _anim);
                HudRoot.SetDim(DimMax * _anim * (2f - _anim));
            }
            if (!_open) return;
            Zone();
            Relocalize();
            Keys();
            _profiles.Tick(this);
            _objects.Tick(this);
            if (_toastUntil > 0f && Time.unscaledTime >= _toastUntil) { _toastUntil = 0f; SetHint(Loc.HudEditHint); }
            if (_shown != _sel) { _shown = _sel; _insp.Bind(Cur, _sel); }
            _insp.Tick();
            _modeSw.Tick();
        }

        /// <summary>
        /// Panel slots 0..5: even is left and odd is right; row 0 is centred vertically, 1 bottom
        /// and 2 top. On a screen 1080 tall with h 400 and inset 46, the y values are 340, 46 and
        /// 634; y is never below the inset.
        /// </summary>
        Rect Slot(int i, float w, float h)
        {
            float inset = _margin + Handle;
            float x = (i & 1) == 0 ? inset : Screen.width - inset - w;
            int row = i >> 1;
            float y = row == 1 ? inset : row == 0 ? (Screen.height - h) * 0.5f : Screen.height - inset - h;
            return new Rect(x, Mathf.Max(inset, y), w, h);
        }

        /// <summary>
        /// Overlap area of a with b grown by 8 on every side; an empty b counts as no overlap.
        /// </summary>
        static float Hit(Rect a, Rect b)
        {
            if (b.width <= 0f) return 0f;
            float w = Mathf.Min(a.xMax, b.xMax + 8f) - Mathf.Max(a.xMin, b.xMin - 8f);
            float h = Mathf.Min(a.yMax, b.yMax + 8f) - Mathf.Max(a.yMin, b.yMin - 8f);
            return w > 0f && h > 0f ? w * h : 0f;
        }

        // Ranks by how much of the panel sits on the elements, not by whether any of it does.
        float Covered(Rect panel)
        {
            float total = 0f;
            panel.xMin -= 8f; panel.xMax += 8f; panel.yMin -= 8f; panel.yMax += 8f;
            for (int t = 0; t < _targets.Length; t++)
            {
                if (!_can[t]) continue;
                var r = _last[t];
                float w = Mathf.Min(panel.xMax, r.xMax + 5f) - Mathf.Max(panel.xMin, r.xMin - 5f);
                float h = Mathf.Min(panel.yMax, r.yMax + 5f) - Mathf.Max(panel.yMin, r.yMin - 5f);
                // Covering the selected element weighs far more than covering the rest.
                if (w > 0f && h > 0f) total += t == _sel ? w * h * 40f : w * h;
            }
            return total;
        }

        /// <summary>
        /// The panel gets the screen height minus both insets, at least 240. A fresh slot goes on
        /// the side opposite the selected element, or waits up to four frames after a toggle for an
        /// editable selection. While pressed or hovered, the current slot counts as uncovered for
        /// 0.6 s. Overlap with the bar weighs 4 times, and a move needs strictly less coverage.
        /// </summary>
        void DockPanel()
        {
            _insp.MaxHeight = Mathf.Max(240f, Screen.height - (_margin + Handle) * 2f);
            float w = _insp.Width, h = _insp.Height;
            bool moved = _slot < 0;
            if (moved)
            {
                if (!_can[_sel] && Time.frameCount - _toggleFrame < 4) return;
                // Slot 0 is left and slot 1 right, so an element right of centre sends the panel
                // left.
                _slot = _can[_sel] && _last[_sel].center.x > Screen.width * 0.5f ? 0 : 1;
            }
            // A drag over the panel doesn't move it, whatever Covered says.
            if (!moved && (ZInput.GetMouseButton(0) || RectTransformUtility.RectangleContainsScreenPoint(_insp.Root, ZInput.pointerPosition)))
                _dockCalm = Time.unscaledTime + 0.6f;
            float cov = !moved && Time.unscaledTime < _dockCalm ? 0f : Covered(Slot(_slot, w, h)) + Hit(Slot(_slot, w, h), BarSlot(_barSlot)) * 4f;
            if (cov > 0f)
            {
                int pick = _slot;
                float best = cov;
                for (int i = 0; i < 6; i++)
                {
                    float c = Covered(Slot(i, w, h)) + Hit(Slot(i, w, h), BarSlot(_barSlot)) * 4f;
                    if (c < best) { best = c; pick = i; }
                }
                _slot = pick;
            }
            _insp.MoveTo(Slot(_slot, w, h).position, moved);
        }

        void LateUpdate()
        {
            if (!_built || !_open) return;
            TickTab();
            TickChrome();

            // While the messages demo is on, a sample message is shown every 4 s.
            if (_demo.Contains(Prefs.Messages) && Time.unscaledTime >= _demoMsgAt && MessageHud.instance)
            {
                _demoMsgAt = Time.unscaledTime + 4f;
                MessageHud.instance.ShowMessage(MessageHud.MessageType.TopLeft, Loc.HudEdDemoMsg, 0, null, false, true);
            }

            // The bar stays above the inspector.
            if (_insp.Root.GetSiblingIndex() > _bar.GetSiblingIndex()) _bar.SetAsLastSibling();

            // If the selected element vanished, the first present, available target of the current
            // layer takes over.
            if (!_targets[_sel].Present)
                for (int i = 0; i < _targets.Length; i++)
                    if (_targets[i].Present && _targets[i].Available && _targets[i].IsTab == _tabMode) { Select(i); break; }

            // On a new selection the stack is reordered bottom to top: the selected frame, its
            // handles, the inspector, the bar, the hint and the two menus.
            if (_raised != _sel)
            {
                _raised = _sel;
                _frames[_sel].SetAsLastSibling();
                for (int i = 0; i < 4; i++) _handles[_sel][i].SetAsLastSibling();
                _insp.Root.SetAsLastSibling();
                _bar.SetAsLastSibling();
                _hintBox.SetAsLastSibling();
                _profiles.Pop.SetAsLastSibling();
                _objects.Pop.SetAsLastSibling();
            }
            DockPanel();
            DockBar();
            _insp.Dim(_mode >= 0 && !_barDrag);
            // The inspector shows only in focus mode, docked, outside a view, and while its
            // element is present.
            bool pres = Cur.Present && _slot >= 0 && _solo && !Viewing;
            if (pres != _present) { _present = pres; _insp.Root.gameObject.SetActive(pres); }

            // Overlaps are recomputed every 8 frames.
            if (Time.frameCount >= _clashAt) { _clashAt = Time.frameCount + 8; Clashes(); }

            for (int t = 0; t < _targets.Length; t++)
            {
                // An element is editable when it matches the current layer, no view is on, and it
                // isn't hidden by focus mode, which keeps the selection and the elements under it.
                bool can = _targets[t].Editable && _targets[t].IsTab == _tabMode && !Viewing && (!HideOthers || t == _sel || _targets[t].E.Under(Cur.E));
                bool sel = t == _sel;
                if (can != _can[t])
                {
                    _can[t] = can;
                    // A drag on an element that just became uneditable ends here, which saves it.
                    if (!can && _mode >= 0 && _t == _targets[t]) EndDrag();
                    _frames[t].gameObject.SetActive(can);
                    _last[t] = Rect.zero;
                }
                for (int i = 0; i < 4; i++) { bool hs = can && sel && _targets[t].Sizable; if (_handles[t][i].gameObject.activeSelf != hs) _handles[t][i].gameObject.SetActive(hs); }
                if (!can) continue;
                // Overlapping frames tint red; unselected frames are dimmer.
                _frameImg[t].color = _clash[t] < 0 ? (sel ? Color.white : new Color(1f, 1f, 1f, 0.5f)) : (sel ? ClashOn : ClashOff);
                bool shown = sel || _hover == t;
                if (_tags[t].gameObject.activeSelf != shown) _tags[t].gameObject.SetActive(shown);

                var f = _targets[t].Frame();
                // Unchanged rects skip re-placing.
                if (f == _last[t]) continue;
                _last[t] = f;
                // Writing a position moves PosX off its negative value, so the home rect stops
                // updating once the element is edited.
                if (_targets[t].E.PosX.Value < 0f && !_targets[t].E.Glued) _home[t] = f;
                Ui.Place(_frames[t], 0f, 0f, f.xMin - Pad, f.yMin - Pad, f.width + Pad * 2f, f.height + Pad * 2f);
                var s = _host.rect;
                float tagW = _tags[t].sizeDelta.x;
                // The tag's on-screen x, the frame's x plus tagX, is clamped into [0, width −
                // tagW]; near the top edge the tag drops inside the frame.
                float tagX = Mathf.Clamp(0f, -(f.xMin - Pad), s.width - tagW - (f.xMin - Pad));
                float tagY = f.yMax + Pad + 4f + 22f > s.height ? -26f : 4f;
                _tags[t].anchoredPosition = new Vector2(tagX, tagY);
                for (int i = 0; i < 4; i++)
                {
                    var c = CornerOf(f, i);
                    _handles[t][i].anchorMin = _handles[t][i].anchorMax = Vector2.zero;
                    // Handles sit on the corners, nudged 2 units inward.
                    _handles[t][i].anchoredPosition = c + new Vector2(i == 0 || i == 3 ? 2f : -2f, i < 2 ? 2f : -2f);
                }
            }
        }

        // Two unrelated elements clash when their rects overlap by more than two units on both axes.
        void Clashes()
        {
            // Only the first partner of each element is recorded. Pairs where neither element is
            // placed are skipped. (0,0,100,50) against (99,10,50,50) overlaps by 1 on x and
            // doesn't clash.
            for (int i = 0; i < _clash.Length; i++) _clash[i] = -1;
            for (int i = 0; i < _targets.Length; i++)
            {
                if (!Clashable(i)) continue;
                var a = _last[i];
                for (int j = i + 1; j < _targets.Length; j++)
                {
                    if (!Clashable(j) || Related(i, j)) continue;
                    if (!_targets[i].E.Placed && !_targets[j].E.Placed) continue;
                    var b = _last[j];
                    float ox = Mathf.Min(a.xMax, b.xMax) - Mathf.Max(a.xMin, b.xMin);
                    float oy = Mathf.Min(a.yMax, b.yMax) - Mathf.Max(a.yMin, b.yMin);
                    if (ox <= 2f || oy <= 2f) continue;
                    if (_clash[i] < 0) _clash[i] = j;
                    if (_clash[j] < 0) _clash[j] = i;
                }
            }
        }

        /// <summary>
        /// Tab windows, the crosshair, absent elements and rects of 2 units or less are never
        /// flagged.
        /// </summary>
        bool Clashable(int t) => _can[t] && !_targets[t].IsTab && _targets[t].Present && _targets[t].E != Prefs.Crosshair && _last[t].width > 2f && _last[t].height > 2f;

        /// <summary>
        /// An element never clashes with itself or with elements nested under it.
        /// </summary>
        bool Related(int a, int b)
        {
            var ea = _targets[a].E;
            var eb = _targets[b].E;
            return ea == eb || ea.Under(eb) || eb.Under(ea);
        }

        /// <summary>
        /// Snapshot of every layout value one gesture can change, for undo and redo; Same compares
        /// all of them except the element.
        /// </summary>
        struct Rec
        {
            public Prefs.Elem E;
            public float X, Y, S, GX, GY, Gap, A;
            public bool V, R;
            public string To;
            public Prefs.Side Side;
            public Prefs.Pin Pin;

            public static Rec Of(Prefs.Elem e) => new Rec
            {
                E = e, X = e.PosX.Value, Y = e.PosY.Value, S = e.Size == null ? 1f : e.Size.Value,
                A = e.Rot, V = e.Vertical, R = e.Reverse,
                GX = e.GlueX.Value, GY = e.GlueY.Value, Gap = e.GlueGap.Value,
                To = e.GlueTo.Value, Side = e.GlueSide.Value, Pin = e.GlueAlign.Value
            };

            public bool Same(Rec o) =>
                X == o.X && Y == o.Y && S == o.S && A == o.A && V == o.V && R == o.R &&
                GX == o.GX && GY == o.GY && Gap == o.Gap && To == o.To && Side == o.Side && Pin == o.Pin;

            /// <summary>
            /// Size and the angle, vertical and reverse entries are written back only when the
            /// element has them.
            /// </summary>
            public void Apply()
            {
                E.PosX.Value = X;
                E.PosY.Value = Y;
                if (E.Size != null) E.Size.Value = S;
                if (E.Angle != null)
                {
                    E.Angle.Value = A;
                    E.VerticalE.Value = V;
                    E.ReverseE.Value = R;
                }
                E.GlueX.Value = GX;
                E.GlueY.Value = GY;
                E.GlueGap.Value = Gap;
                E.GlueTo.Value = To;
                E.GlueSide.Value = Side;
                E.GlueAlign.Value = Pin;
            }
        }

        /// <summary>
        /// Pooled parts of one gap marker, built once by BuildMark and positioned by ShowMarks.
        /// </summary>
        struct MarkUi
        {
            public RectTransform Root, T1, T2, Pill;
            public Image Line, Tick1, Tick2, Back;
            public TextMeshProUGUI Text;
        }
    }
}
