/*
 * Builds a circular minimap frame on a HUD root: a masked host, an outline ring, a north label, a
 * biome chip and a coordinates chip. Once `Adopt` receives the game's `Minimap`, `Apply(true)`
 * moves the game's small map under the masked host and hides its own frame, biome name and wind
 * marker. `Apply(false)` restores all of these from the layout saved at adoption. `Tick`, called
 * each frame with the player, drives idle fading, placement, opacity, the zoom cap, visibility,
 * accent, text scale, coordinates, shape and biome text. `Fade` feeds the open and close
 * animation, which `Vis` plays as a slide, a snapshot fade or an iris. The static helpers keep
 * ship markers upright and swap their sprite.
 */
using System;
using System.Collections;
using LanlaNia.Components;
using LanlaNia.Core;
using LanlaNia.Net;
using LanlaNia.Theme;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using Shadow = LanlaNia.Theme.Shadow;

namespace LanlaNia.Hud
{
    // Circular minimap of a fixed 200 display points that wraps the game's own
    // small map.
    public sealed class MinimapView
    {
        /// <summary>
        /// Side of the map cut in points; the ring is 4 larger so its 2-point outline sits outside
        /// the map.
        /// </summary>
        public const int Diameter = 200;

        // The small map's zoom is capped here each tick, so it never zooms out
        // past this.
        private const float MaxZoom = 0.2f;

        /// <summary>
        /// Offsets of the panel from the root's top-right corner, as passed to `Ui.TR` in the
        /// constructor; `Width` comes to 242.
        /// </summary>
        public const float Right = 42f;
        public const float Top = 48f;
        public const float Width = Diameter + Right;

        /// <summary>
        /// Horizontal centre of the map measured from the right edge: 42 + 100 = 142. The
        /// coordinates chip is centred on it.
        /// </summary>
        public const float ColumnCenter = Right + Diameter * 0.5f;
        private const float CoordsH = 24f;
        /// <summary>
        /// Height the coordinates chip adds to `Stack` while it shows: 24 + 8 = 32.
        /// </summary>
        public const float CoordsRoom = CoordsH + 8f;
        private const float ConeSize = 150f;

        /// <summary>
        /// A corner radius of (200 + 4) * 0.5 = 102 on a 204 box makes the ring a full circle. Its
        /// outline and shadows match `SquareRing`.
        /// </summary>
        private static readonly BoxStyle RingStyle = new BoxStyle((Diameter + 4f) * 0.5f, Palette.Clear, Palette.Brass55, 2f).With(
            Shadow.Ring(4f, Palette.Rgba(10, 8, 6, 0.70f)),
            Shadow.Ring(5f, Palette.Rgba(217, 183, 109, 0.22f)),
            Shadow.Drop(0, 10f, 30f, new Color(0, 0, 0, 0.5f)));

        // The shaped ring: a rounded square with the round ring's outline and
        // shadows.
        private static readonly BoxStyle SquareRing = new BoxStyle(18, Palette.Clear, Palette.Brass55, 2f).With(
            Shadow.Ring(4f, Palette.Rgba(10, 8, 6, 0.70f)),
            Shadow.Ring(5f, Palette.Rgba(217, 183, 109, 0.22f)),
            Shadow.Drop(0, 10f, 30f, new Color(0, 0, 0, 0.5f)));

        // What the map is cut to. White, because `Image.Type.Simple` tints its
        // sprite by the Image's colour and the cut has to keep the map's own.
        private static readonly BoxStyle SquareMask = new BoxStyle(16, Color.white, Palette.Clear, 0);

        /// <summary>
        /// Shader property IDs are looked up once and reused by `Stencil` on every `Apply`.
        /// </summary>
        private static readonly int StencilId = Shader.PropertyToID("_Stencil");
        private static readonly int StencilComp = Shader.PropertyToID("_StencilComp");
        private static readonly int StencilOp = Shader.PropertyToID("_StencilOp");
        private static readonly int StencilRead = Shader.PropertyToID("_StencilReadMask");
        private static readonly int StencilWrite = Shader.PropertyToID("_StencilWriteMask");

        /// <summary>
        /// Cached mask and ring sprites, indexed by shape. Index 0 stays empty because shape 0 uses
        /// the round sprites; `ApplyShape` treats any index outside 1..3 as round.
        /// </summary>
        private readonly Sprite[] _maskSp = new Sprite[4];
        private readonly Sprite[] _ringSp = new Sprite[4];
        private readonly RectTransform _map;
        private readonly RectTransform _mapHost;
        private readonly Image _maskImage;
        private readonly Image _ringImage;

        // The round sprites, kept so the round shape can be put back after
        // another was picked.
        private Sprite _roundMask;
        private Sprite _roundRing;
        /// <summary>
        /// Starts as a key the accent setting is unlikely to hold, so the first `Tick` sets the
        /// ring colour.
        /// </summary>
        private string _accKey = "\0";

        // The shape last applied; rebuilt only when the setting changes.
        private int _shape = -1;

        // Adoption waits for the game's minimap; `Apply` does nothing before it
        // and nothing when asked for the state it is already in.
        private bool _adopted;
        private bool _applied;

        // What `Apply` did to the children, kept so `Apply(false)` puts them
        // back as they were rather than as a guess.
        private RectTransform _small;

        /// <summary>
        /// Static, so one captured copy of the game's ship sprite, size and colour serves both the
        /// small and the large ship marker.
        /// </summary>
        private static Sprite _shipSprite;
        private static Vector2 _shipSize;
        private static Color _shipColor;
        private static RectTransform _upSmall;
        private static RectTransform _upLarge;

        /// <summary>
        /// Set by the constructor to the most recently built view.
        /// </summary>
        public static MinimapView Instance;
        private Transform _smallParent;
        private int _smallIndex;
        private Vector2 _smallMin;
        private Vector2 _smallMax;
        private Vector2 _smallPivot;
        private Vector2 _smallPos;
        private Vector2 _smallSize;
        private Vector2 _mapSize;
        private Behaviour _frame;
        private Image _marker;
        private Sprite _markerSprite;
        private Vector2 _markerSize;
        private readonly Pill _biome;
        private BiomeSector _sector;
        private RectTransform _cone;
        private Minimap _mm;
        private readonly Pill _coords;
        private float _coordsW;
        private float _coordsAt;
        /// <summary>
        /// -1 matches neither 0 nor 1, so the first `Coords` call always sets the chip's active
        /// state. `int.MinValue` makes the first position always write the text.
        /// </summary>
        private int _coordsOn = -1;
        private int _coordsLast = int.MinValue;
        /// <summary>
        /// Mirrors whether `m_mapImageSmall` is enabled, so it is only toggled on a real change.
        /// </summary>
        private bool _mapVis = true;
        private CanvasGroup _hideGroup;
        private bool _hidden;
        private bool _placed;
        /// <summary>
        /// `1 - a` while the slide animation runs, passed to `HudPlace.Place`; 0 otherwise.
        /// </summary>
        private float _slide;
        /// <summary>
        /// The open amount last given to `Fade`; `Vis` uses the smaller of it and the idle fade.
        /// </summary>
        private float _invA = 1f;
        private readonly ElemFx _fx;
        private readonly TextMeshProUGUI _north;
        private ElemCaption _cap;
        /// <summary>
        /// The last applied text scale and opacity, compared in `Tick` so rescaling and alpha
        /// updates happen only on change.
        /// </summary>
        private float _textK = 1f;
        private float _op = 1f;
        private readonly CanvasGroup _idleGroup;

        // The iris close: the host is scaled down and the small map scaled up
        // by the inverse, so the cut shrinks while the map stays in place.
        private float _iris = 1f;

        // The fade close: a snapshot of the map shown in its place.
        private bool _fadeMode;
        private RawImage _snap;
        private Texture2D _snapTex;
        private bool _snapOn;
        private bool _capturing;
        /// <summary>
        /// The open amount `Vis` last used. `Capture` reads it after the frame ends to drop a
        /// snapshot no longer needed.
        /// </summary>
        private float _lastA = 1f;
        private bool _shown = true;

        private readonly BackdropSync _back = new BackdropSync();
        private bool _hid;
        private Canvas _canvas;
        private float _cover = 1f;

        /// <summary>
        /// True only while the map is adopted, applied, shown by the game and not hidden.
        /// </summary>
        public bool Editable => _adopted && _applied && _shown && !_hidden;

        /// <summary>
        /// Null while the game's small map root is inactive.
        /// </summary>
        public RectTransform Map => _shown ? _map : null;

        public static bool CoordsOn => Plugin.MinimapCoords.Value && Policy.CanCoordinates;

        /// <summary>
        /// Extra opacity factor from outside. The group's alpha multiplies the idle fade, the
        /// opacity setting and this value, and is 0 whenever the HUD editor hides the panel.
        /// </summary>
        public void Cover(float a)
        {
            if (a == _cover) return;
            _cover = a;
            _idleGroup.alpha = _hid
                ? 0f
                : _fx.K * Prefs.Minimap.Alpha * a;
        }

        // What the minimap takes from the foot of the screen, for the
        // panels that anchor next to it. Nothing once it's pulled off the
        // column: a chip stranded up at the map's foot read as something
        // the minimap put there rather than the player.
        public static float Stack()
        {
            // The second branch replaces the first rather than adding to it. With the minimap
            // alone, coordinates on and scale 1, the result is (48 + 200 + 32) * 1 = 280; with the
            // info panel showing, the sum becomes 260, plus 32 if the minimap isn't placed, then
            // scales and adds the info height.
            var m = Prefs.Minimap;
            var i = Prefs.Info;
            bool a = m.On.Value && !Plugin.HideMinimap.Value && !m.Placed;
            bool b = i.On.Value && !i.Hidden && !i.Placed;
            float h = 0f;
            if (a) h = (Top + Diameter + (CoordsOn ? CoordsRoom : 0f)) * m.Scale;
            if (b) h = (Top + Diameter + 12f + (CoordsOn && !m.Placed ? CoordsRoom : 0f)) * m.Scale + InfoView.HeightNow * i.Scale;
            return h;
        }

        public static float Bottom
        {
            get
            {
                float s = Stack();
                // Converts `Stack` by `Prefs.Minimap.Eff(1f)` and falls back to 16 when nothing
                // stacks.
                return s > 0f ? s / Prefs.Minimap.Eff(1f) : 16f;
            }
        }

        public MinimapView(Transform root)
        {
            Instance = this;
            // The idle group sits on the root, so fading it dims everything built below, including
            // the coordinates chip.
            _idleGroup = Ui.Group(root as RectTransform);
            _map = Ui.TR(root, "minimap", Right, Top, Diameter, Diameter);

            // The `Mask` with `showMaskGraphic` off clips children to the sprite's shape without
            // drawing the sprite. Swapping `_maskImage.sprite` in `ApplyShape` changes the cut.
            _mapHost = Ui.Center(_map, "map", 0, 0, Diameter, Diameter);
            _roundMask = Skin.Circle(Diameter, new BoxStyle(0, Color.white, Palette.Clear, 0f));
            _maskImage = Ui.Img(_mapHost, _roundMask, Color.white);
            _mapHost.gameObject.AddComponent<Mask>().showMaskGraphic = false;

            var ringRT = Ui.Center(_map, "ring", 0, 0, Diameter + 4, Diameter + 4);
            _roundRing = Skin.Box(Diameter + 4, Diameter + 4, RingStyle);
            _ringImage = Ui.Skinned(ringRT, _roundRing, RingStyle.Pad, false);
            _north = Ui.Label(_map, "n", TextStyles.Compass, .5f, 0, 10f + TextStyles.Compass.Baseline(1.3f), 40f, TextAlignmentOptions.Top);
            _north.text = "N";
            _biome = new Pill(_map, "biome", 25, 14f, 14f, 0, 0, TextStyles.Biome, 1.3f);
            Ui.Place(_biome.Root, .5f, 1, 0, 14f, 60f, 25f);
            _fx = new ElemFx(Prefs.Minimap);
            _cap = new ElemCaption(Prefs.Minimap, root as RectTransform);
            // Hands the panel's bounds and centre to the prefs as callbacks, read live by whatever
            // uses them.
            Prefs.Minimap.LiveFrame = Frame;
            Prefs.Minimap.LiveRef = Center;
            _coords = new Pill(root, "coords", 24, 0f, 0f, 0, 0, TextStyles.Wind, 1.3f);
            // Anchored top-right and pivoted at its top, the chip is centred under the map column,
            // 10 points below the map's foot: y = -(48 + 200 + 10) = -258.
            Ui.Place(_coords.Root, 1f, 1f, -ColumnCenter, -(Top + Diameter + 10f), 60f, CoordsH);
            _coords.Root.pivot = new Vector2(0.5f, 1f);
            _coords.Root.gameObject.SetActive(false);
            _coordsW = 0f;
            // Measures "-dddd, -dddd" for every digit and keeps the widest, plus 28 of padding.
            // The chip width then stays fixed as the numbers change.
            for (int d = 0; d < 10; d++)
            { char c = (char)('0' + d); _coordsW = Mathf.Max(_coordsW, Ui.Measure(_coords.Text, "-" + new string(c, 4) + ", -" + new string(c, 4)).x); }
            _coordsW += 28f;
        }

        // The pooled sprites are shared, so these are assigned, never mutated.
        private void ApplyShape(int shape)
        {
            _shape = shape;

            // Shape 0 or any value out of range restores the round sprites kept from the
            // constructor.
            if (shape <= 0 || shape >= _maskSp.Length)
            {
                _maskImage.sprite = _roundMask;
                _ringImage.sprite = _roundRing;
                return;
            }

            // The cut is the shape's body, flat; the ring's softer outer radius
            // is what makes the chamfer read bevelled rather than slashed.
            if (_maskSp[shape] == null)
            {
                // Corner radius of the cut per shape: 2 gives 52, 1 gives 16, 3 gives 3. The ring
                // is 2 points larger on each side, so its radius is body + 2 to stay concentric;
                // shape 1 gets a 200 mask at 16 and a 204 ring at 18.
                float body = shape == 2 ? 52f : shape == 1 ? 16f : 3f;
                _maskSp[shape] = Skin.Box(Diameter, Diameter, SquareMask.Rounded(body));
                _ringSp[shape] = Skin.Box(Diameter + 4, Diameter + 4, SquareRing.Rounded(body + 2f));
            }
            _maskImage.sprite = _maskSp[shape];
            _ringImage.sprite = _ringSp[shape];
        }


        // Off with the toggle or the server's say. An empty label is never
        // seen (the panel hides with it), so one sentinel and a visibility
        // switch cover the whole gate.
        private void Coords(Player player, bool shown)
        {
            // The chip shows only while the map shows and both the player's toggle and the server
            // policy allow coordinates.
            int on = shown && Plugin.MinimapCoords.Value && Policy.CanCoordinates ? 1 : 0;
            if (on != _coordsOn)
            {
                _coordsOn = on;
                // Clearing the last key makes a re-shown chip rewrite its text on the next allowed
                // update instead of keeping stale numbers.
                _coordsLast = int.MinValue;
                _coords.Root.gameObject.SetActive(on == 1);
            }
            // Throttled to one update every 0.2 s of unscaled time, so it keeps running while the
            // game is paused.
            if (on == 0 || Time.unscaledTime < _coordsAt) return;
            _coordsAt = Time.unscaledTime + .2f;
            Vector3 q = player.transform.position;
            int x = Mathf.RoundToInt(q.x), z = Mathf.RoundToInt(q.z);
            // Folds the rounded x and z into one int; an unchanged key skips the text and layout
            // work.
            int k = x * 40009 + z;
            if (k == _coordsLast) return;
            _coordsLast = k;
            _coords.SetText(x + ", " + z);
            _coords.Root.sizeDelta = new Vector2(_coordsW, CoordsH);
            var r = _coords.Text.rectTransform;
            // Shifts the text by half the width left over in the fixed-size chip. A 150-wide chip
            // with 90-wide text moves it by 30.
            r.anchoredPosition = new Vector2((_coordsW - Ui.Measure(_coords.Text, _coords.Text.text).x) * .5f, r.anchoredPosition.y);
        }

        // Keeps our ship markers upright and on the player marker, drawn
        // under it.
        public static void Upright(Minimap mm)
        {
            // Pins a marker only while the one recorded by `ShipMarker` is still the minimap's
            // current marker.
            if (_upSmall && _upSmall == mm.m_smallShipMarker) Pin(_upSmall, mm.m_smallMarker);
            if (_upLarge && _upLarge == mm.m_largeShipMarker) Pin(_upLarge, mm.m_largeMarker);
        }

        private static void Pin(RectTransform ship, RectTransform player)
        {
            // Rotation is cleared even when the player marker is missing. Position is copied only
            // under a shared parent, where anchored positions are comparable. Moving the ship to
            // the player's sibling index or earlier draws it beneath the player marker.
            if (ship.rotation != Quaternion.identity) ship.rotation = Quaternion.identity;
            if (!player || ship.parent != player.parent) return;
            Vector2 p = player.anchoredPosition;
            if (ship.anchoredPosition != p) ship.anchoredPosition = p;
            int i = player.GetSiblingIndex();
            if (ship.GetSiblingIndex() > i) ship.SetSiblingIndex(i);
        }


        // Swaps a ship marker's sprite for ours and back; the game's own is
        // taken once and restored when switched off.
        public static void ShipMarker(RectTransform rt, bool on)
        {
            if (!rt) return;
            var im = rt.GetComponent<Image>();
            if (!im) return;
            var mm = Minimap.instance;
            // Records the swapped marker for `Upright`, or forgets it when switched off.
            if (mm && rt == mm.m_smallShipMarker) _upSmall = on ? rt : null;
            else if (mm && rt == mm.m_largeShipMarker) _upLarge = on ? rt : null;
            if (on)
            {
                // The game's sprite is captured only once, so a later call never captures our own
                // icon as the original.
                if (_shipSprite == null)
                {
                    _shipSprite = im.sprite;
                    _shipSize = rt.sizeDelta;
                    _shipColor = im.color;
                }
                im.sprite = Icons.Get("ship");
                im.color = Palette.Gold;
                rt.sizeDelta = new Vector2(30, 30);
                return;
            }
            // Nothing is restored if no original was ever captured.
            if (_shipSprite != null)
            {
                im.sprite = _shipSprite;
                im.color = _shipColor;
                rt.sizeDelta = _shipSize;
            }
        }

        public void Hide(bool hidden)
        {
            // The flag is stored before adoption too; `Adopt` replays a pending hide.
            _hidden = hidden;
            if (!_adopted) return;
            // The canvas group is only added once there is something to hide.
            if (_hideGroup == null)
            {
                // Unhiding before any group exists needs no work, so the group is only created by
                // the first hide.
                if (!hidden) return;
                _hideGroup = _mm.m_smallRoot.GetComponent<CanvasGroup>()
                          ?? _mm.m_smallRoot.AddComponent<CanvasGroup>();
            }
            _hideGroup.alpha = hidden ? 0f : 1f;
            _hideGroup.blocksRaycasts = !hidden;
        }

        public void Adopt(Minimap mm)
        {
            // Adoption happens once. The layout saved here is what `Apply(false)` restores, so it
            // must be taken before `Apply(true)` moves anything.
            if (_adopted) return;
            _adopted = true;
            _mm = mm;
            if (_hidden) Hide(true);
            _small = mm.m_smallRoot.transform as RectTransform;
            _smallParent = _small.parent;
            _smallIndex = _small.GetSiblingIndex();
            _smallMin = _small.anchorMin;
            _smallMax = _small.anchorMax;
            _smallPivot = _small.pivot;
            _smallPos = _small.anchoredPosition;
            _smallSize = _small.sizeDelta;
            _frame = mm.m_smallRoot.GetComponent<Graphic>();
            _mapSize = mm.m_mapImageSmall.rectTransform.sizeDelta;
            _marker = mm.m_smallMarker.GetComponent<Image>();
            if (_marker) _markerSprite = _marker.sprite;
            _markerSize = mm.m_smallMarker.sizeDelta;
            if (!_cone)
            {
                // The cone is a child of the small marker so it follows the marker's position and
                // rotation. As first sibling it draws beneath the marker's icon, and it stays
                // hidden until `Heading` turns it on.
                _cone = Ui.Center(mm.m_smallMarker, "cone", 0f, 0f, ConeSize, ConeSize);
                Ui.Img(_cone, Skin.Cone(150, 30f, new Color(1f, 1f, 1f, 0.16f)), Color.white);
                _cone.SetAsFirstSibling();
                _cone.gameObject.SetActive(false);
            }
        }

        public void Fade(float a)
        {
            _invA = a;
            Vis();
        }

        private void Vis()
        {
            if (!_adopted || !_applied) return;
            // The smaller of the external open amount and the idle fade drives the animation.
            float a = Mathf.Min(_invA, _fx.K);
            var kind = Plugin.MinimapAnim.Value;
            _lastA = a;
            if (kind == Plugin.MinimapMotion.Slide)
            {
                // The slide leaves the map whole and moves the panel instead, through `_slide` in
                // `Place`.
                Reset();
                _slide = 1f - a;
                return;
            }
            _slide = 0f;
            if (kind == Plugin.MinimapMotion.Fade) { FadeSnap(a); return; }

            SnapOff();

            // Hidden rather than scaled to nothing at the tail end of a close
            bool vis = a > 0.02f;
            if (_mapVis != vis) { _mapVis = vis; _mm.m_mapImageSmall.enabled = vis; }

            // Clamped so `1 / k` below never divides by zero, then eased as 1 - (1 - k)². For a =
            // 0.5, k = 0.75: the host scales to 0.75 and the small map to about 1.333, so the map
            // keeps its size while the cut shrinks. For a = 0, k = 1 - 0.98² = 0.0396.
            float k = Mathf.Clamp(a, 0.02f, 1f);
            k = 1f - (1f - k) * (1f - k);
            // Skips the work when the iris is unchanged, unless leaving fade mode, which still
            // needs its scales rewritten.
            if (k == _iris && !_fadeMode) return;
            _iris = k;
            _fadeMode = false;

            _mm.m_mapImageSmall.color = new Color(1, 1, 1, Prefs.Minimap.Alpha);
            _mapHost.localScale = new Vector3(k, k, 1f);
            float inv = 1f / k;
            _small.localScale = new Vector3(inv, inv, 1f);
        }

        // Back to the map drawn whole and unscaled, for the slide.
        private void Reset()
        {
            // Clears any snapshot, re-enables the map, and undoes iris or fade scaling only when
            // one of them is in effect.
            SnapOff();
            if (!_mapVis)
            {
                _mapVis = true;
                _mm.m_mapImageSmall.enabled = true;
            }
            if (_fadeMode || _iris != 1f)
            {
                _fadeMode = false;
                _iris = 1f;
                _mapHost.localScale = Vector3.one;
                _small.localScale = Vector3.one;
                _mm.m_mapImageSmall.color = new Color(1, 1, 1, Prefs.Minimap.Alpha);
            }
        }

        // The fade: once the map starts to go, a snapshot of it is taken at
        // the end of the frame and shown in its place.
        private void FadeSnap(float a)
        {
            // Entering fade mode undoes any iris scaling, so the snapshot captures the map at its
            // normal size.
            if (!_fadeMode)
            {
                _fadeMode = true;
                _iris = 1f;
                _mapHost.localScale = Vector3.one;
                _small.localScale = Vector3.one;
            }
            // Fully open: the snapshot is dropped and the live map drawn again.
            if (a >= 0.999f) { SnapOff(); if (!_mapVis) { _mapVis = true; _mm.m_mapImageSmall.enabled = true; } return; }
            // Once a snapshot is showing, it stays for the rest of the close; only the group's
            // alpha changes.
            if (_snapOn) return;
            bool vis = a > 0.02f;
            if (_mapVis != vis) { _mapVis = vis; _mm.m_mapImageSmall.enabled = vis; }
            // A capture starts only while the live map is drawn and no capture is pending, so at
            // most one coroutine runs at a time.
            if (!_capturing && _mapVis)
            {
                _capturing = true;
                _mm.StartCoroutine(Capture());
            }
        }

        private void SnapOff()
        {
            if (_snap && _snap.gameObject.activeSelf) _snap.gameObject.SetActive(false);
            if (_snapOn)
            {
                _snapOn = false;
                _mapVis = true;
                _mm.m_mapImageSmall.enabled = true;
            }
        }

        private IEnumerator Capture()
        {
            // Waiting for the end of the frame lets the screen hold the drawn map when the pixels
            // are read.
            yield return new WaitForEndOfFrame();
            _capturing = false;
            // Drops the capture if, by now, the map was unapplied, fully reopened or switched to
            // another animation.
            if (!_applied || _lastA >= 0.999f || Plugin.MinimapAnim.Value != Plugin.MinimapMotion.Fade || !_mapHost) yield break;

            var canvas = _mapHost.GetComponentInParent<Canvas>();
            // Screen-space overlay canvases convert with no camera; the other modes use the root
            // canvas's camera.
            Camera cam = canvas && canvas.rootCanvas.renderMode != RenderMode.ScreenSpaceOverlay ? canvas.rootCanvas.worldCamera : null;
            var corners = new Vector3[4];
            _mapHost.GetWorldCorners(corners);
            // Corners 0 and 2 are the host's bottom-left and top-right. The pixel rect is floored
            // and ceiled outward, then clamped to the screen.
            Vector2 lo = RectTransformUtility.WorldToScreenPoint(cam, corners[0]);
            Vector2 hi = RectTransformUtility.WorldToScreenPoint(cam, corners[2]);
            int x = Mathf.Max(0, Mathf.FloorToInt(lo.x));
            int y = Mathf.Max(0, Mathf.FloorToInt(lo.y));
            int w = Mathf.Min(Screen.width, Mathf.CeilToInt(hi.x)) - x;
            int h = Mathf.Min(Screen.height, Mathf.CeilToInt(hi.y)) - y;
            // Too small an area on screen is not worth a snapshot.
            if (w < 8 || h < 8) yield break;

            // The texture is reused while the size matches and replaced otherwise, so only one
            // exists at a time.
            if (_snapTex == null || _snapTex.width != w || _snapTex.height != h)
            {
                if (_snapTex != null) UnityEngine.Object.Destroy(_snapTex);
                _snapTex = new Texture2D(w, h, TextureFormat.RGB24, false);
            }
            _snapTex.ReadPixels(new Rect(x, y, w, h), 0, 0, false);
            _snapTex.Apply(false);
            if (_snap == null)
            {
                _snap = Ui.Stretch(_mapHost, "snap", 0f).gameObject.AddComponent<RawImage>();
                _snap.raycastTarget = false;
            }
            _snap.texture = _snapTex;
            // As the host's last child it draws over the map and is clipped by the same mask.
            _snap.transform.SetAsLastSibling();
            _snap.gameObject.SetActive(true);
            _snapOn = true;
            // The live map is turned off only once the snapshot covers it.
            _mapVis = false;
            _mm.m_mapImageSmall.enabled = false;
        }

        // Moves the game's small map under our cut and hides its own dressing,
        // or puts all of it back as it was taken at adoption.
        public void Apply(bool on)
        {
            // Does nothing before adoption or when already in the asked state.
            if (!_adopted || _applied == on) return;
            _applied = on;
            // Animation state is reset in both directions, so the map is moved or restored whole
            // and unscaled.
            SnapOff();
            if (!_mapVis)
            {
                _mapVis = true;
                _mm.m_mapImageSmall.enabled = true;
            }
            _iris = 1f;
            _mm.m_mapImageSmall.color = new Color(1, 1, 1, Prefs.Minimap.Alpha);
            _mapHost.localScale = Vector3.one;
            _small.localScale = Vector3.one;
            if (on)
            {
                // `false` keeps local values instead of world position; `Ui.Place` then centres it
                // at 200 × 200. First sibling keeps it beneath the snapshot.
                _small.SetParent(_mapHost, false);
                Ui.Place(_small, .5f, .5f, 0f, 0f, Diameter, Diameter);
                _small.SetAsFirstSibling();
                _mm.m_mapImageSmall.rectTransform.sizeDelta = Vector2.zero;
                // The map image is taken out of automatic masking and its material's stencil
                // values set directly. `Apply(false)` writes the other set and turns `maskable`
                // back on.
                _mm.m_mapImageSmall.maskable = false;
                Stencil(_mm.m_mapImageSmall.material, 1f, 3f, 1f, 0f);
                if (_frame) _frame.enabled = false;
                _mm.m_biomeNameSmall.gameObject.SetActive(false);
                _mm.m_windMarker.gameObject.SetActive(false);
                if (_marker) _marker.sprite = Icons.Get("marker");
                ShipMarker(_mm.m_smallShipMarker, true);
                _mm.m_smallMarker.sizeDelta = new Vector2(29.3f, 29.3f);
                return;
            }
            // Restores parent, sibling order and every saved layout value from `Adopt`.
            _small.SetParent(_smallParent, false);
            _small.SetSiblingIndex(_smallIndex);
            _small.anchorMin = _smallMin;
            _small.anchorMax = _smallMax;
            _small.pivot = _smallPivot;
            _small.anchoredPosition = _smallPos;
            _small.sizeDelta = _smallSize;
            _mm.m_mapImageSmall.rectTransform.sizeDelta = _mapSize;
            _mm.m_mapImageSmall.maskable = true;
            Stencil(_mm.m_mapImageSmall.material, 0f, 8f, 255f, 255f);
            if (_frame) _frame.enabled = true;
            _mm.m_biomeNameSmall.gameObject.SetActive(true);
            _mm.m_windMarker.gameObject.SetActive(true);
            if (_marker) _marker.sprite = _markerSprite;
            ShipMarker(_mm.m_smallShipMarker, false);
            _mm.m_smallMarker.sizeDelta = _markerSize;
        }

        private static void Stencil(Material m, float id, float comp, float read, float write)
        {
            if (!m) return;
            m.SetFloat(StencilId, id);
            m.SetFloat(StencilComp, comp);
            m.SetFloat(StencilOp, 0f);
            m.SetFloat(StencilRead, read);
            m.SetFloat(StencilWrite, write);
        }

        /// <summary>
        /// Resolves the camera for the panel's canvas; `_canvas` is cached by reference.
        /// </summary>
        private Camera Cam() => HudPlace.Cam(ref _canvas, _map);

        // The panel's on-screen bounds: the ring, the biome chip and the
        // coordinates while they show.
        public Rect Frame()
        {
            Camera cam = Cam();
            Vector2 min = new Vector2(float.MaxValue, float.MaxValue);
            Vector2 max = new Vector2(float.MinValue, float.MinValue);
            RectTransform grew = (RectTransform)_ringImage.rectTransform.parent;
            HudPlace.Grow(grew, cam, ref min, ref max);

            // The ring's shadows reach past its rect: a 5-point margin, scaled
            // from points to the measured width.
            float w = grew.rect.width;
            // Converts the 5-point margin into measured units: a 204-wide ring spanning 408 gives
            // g = 408 / 204 * 5 = 10.
            float g = w > 0f ? (max.x - min.x) / w * 5f : 5f;
            min -= new Vector2(g, g);
            max += new Vector2(g, g);
            HudPlace.Grow(_biome.Root, cam, ref min, ref max);
            // The coordinates chip counts only while it is active.
            if (_coords.Root.gameObject.activeInHierarchy) HudPlace.Grow(_coords.Root, cam, ref min, ref max);
            return Rect.MinMaxRect(min.x, min.y, max.x, max.y);
        }

        public Vector2 Center() => HudPlace.Center(_map, Cam());

        public void Place()
        {
            // `_slide` offsets the panel during the slide animation.
            HudPlace.Place(Prefs.Minimap, _map.parent as RectTransform, _map, Cam(), _slide, ref _placed, -1f, default);
        }

        private void Idle(Player player)
        {
            Vector3 vel = player.GetVelocity();
            // Moving means a squared speed above 0.09, i.e. faster than 0.3. When `_fx.Tick`
            // reports true, alpha and the animation are refreshed.
            if (_fx.Tick(vel.sqrMagnitude > 0.09f))
            {
                _idleGroup.alpha = _hid
                    ? 0f
                    : _fx.K * Prefs.Minimap.Alpha * _cover;
                Vis();
            }
        }

        /// <summary>The yaw the player marker shows: the camera's when set to
        /// follow the view, else the player's.</summary>
        public static float MarkerYaw(Player player, Quaternion cam)
            => Plugin.MarkerByView.Value ? cam.eulerAngles.y : player.transform.eulerAngles.y;

        // Turns the marker to the view when asked, and the cone with it.
        public void Heading(Player player, Quaternion cam)
        {
            // The marker is turned only in view mode and is otherwise left to the game. The cone
            // is a child of the marker, so its local angle is yaw minus camera yaw. In view mode
            // that is 0 and it turns with the marker; with player 90 and camera 60 it sits at 30.
            if (!_adopted || !_applied || !_cone) return;
            float yaw = MarkerYaw(player, cam);
            if (Plugin.MarkerByView.Value)
                _mm.m_smallMarker.rotation = Quaternion.Euler(0, 0, -yaw);
            bool on = Plugin.MinimapCone.Value && _shown;
            if (_cone.gameObject.activeSelf != on) _cone.gameObject.SetActive(on);
            if (on) _cone.localRotation = Quaternion.Euler(0, 0, yaw - cam.eulerAngles.y);
        }

        public void Tick(Player player)
        {
            // Runs every frame in this order: fade, placement, backdrop, caption, opacity, zoom,
            // visibility, accent, text scale, coordinates, then shape and biome while shown.
            Idle(player);
            Place();
            _back.Tick(Prefs.Minimap, _map.parent);
            if (_cap.Wanted) _cap.Tick(Frame(), Cam());
            float op = Prefs.Minimap.Alpha;
            bool hid = HudEditor.Hides(Prefs.Minimap);
            if (op != _op || hid != _hid) { _hid = hid; _op = op; _idleGroup.alpha = _hid ? 0f : _fx.K * op * _cover; Vis(); }
            // Clamping each tick undoes any zoom past the limit the game applies in between.
            if (_adopted && _mm.SmallZoom > MaxZoom) _mm.SmallZoom = MaxZoom;
            bool shown = _adopted && _mm.m_smallRoot.activeSelf;
            // The panel follows the game's small map root, so it hides whenever the game hides it.
            if (shown != _shown) { _shown = shown; _map.gameObject.SetActive(shown); }
            if (Prefs.Minimap.AccentS.Value != _accKey)
            { _accKey = Prefs.Minimap.AccentS.Value; _ringImage.color = Prefs.Minimap.TryAccent(out Color a) ? a : Color.white; }
            float t = Prefs.Minimap.Text;
            if (t != _textK)
            {
                _textK = t;
                _north.fontSize = TextStyles.Compass.Size * t;
                _biome.Root.localScale = new Vector3(t, t, 1f);
                _coords.Root.localScale = new Vector3(t, t, 1f);
            }
            Coords(player, shown);
            // Shape and biome are left alone while hidden and catch up when the map shows again.
            if (!shown) return;
            int shape = (int)Plugin.MinimapShape.Value;
            if (shape != _shape) ApplyShape(shape);
            var bm = player.GetCurrentBiomeData();
            // The chip's text is reset only when the biome data changes by reference.
            if (bm != _sector)
            {
                _sector = bm;
                _biome.SetText(bm.GetName(false));
            }
        }
    }
}
