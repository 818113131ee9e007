/*
 * Draws one inventory cell in Unity UI: a skinned background well, an item icon, and optional
 * overlays such as stack count, durability bar, rarity halo or ring, quality, enchant level,
 * equip-queue disc, food, lock, cheat and no-port badges, hotkey and pair icon. The constructor
 * builds only the well, an optional number label and the icon; most other overlays are made the
 * first time they are shown and are then toggled. Callers bind content through Set for an item,
 * SetIcon for a bare sprite, or Clear, and all three go through SetState, which sets the group
 * alpha and calls Refresh to pick one of twelve well skins by state, hover and lock. Most setters
 * compare against remembered values and return early, so calling them every frame costs little.
 * Halo sprites, ring sprites and the equip-queue discs are static caches shared by every cell, and
 * Prewarm fills some of them before first draw.
 */
using System.Collections.Generic;
using LanlaNia.Core;
using LanlaNia.Inv;
using LanlaNia.Mods;
using LanlaNia.Theme;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace LanlaNia.Components
{
    /// <summary>
    /// One inventory cell: well + icon + count + durability. The well sits on one
    /// host, the icon, count, badges and key on an overlay host above it.
    /// </summary>
    public sealed class Slot
    {
        /// <summary>
        /// Tint of the no-port badge, here and in Prewarm, so both build the same badge.
        /// </summary>
        private static readonly Color NoPortTint = Palette.Hex(0xe2675c);
        /// <summary>
        /// Count color once the stack reaches the max stack size, unless NoMax is set.
        /// </summary>
        private static readonly Color Full = Palette.Hex(0xf0a04b);
        /// <summary>
        /// Grey, half-transparent icon tint that Set applies to items Pov.Thrown reports while
        /// Pov.On.
        /// </summary>
        private static readonly Color ThrownTint = new Color(0.42f, 0.42f, 0.42f, 0.4f);
        /// <summary>
        /// Used as anchor and pivot at once by Corner, which moves the food icon between these two
        /// corners.
        /// </summary>
        private static readonly Vector2 TopRight = new Vector2(1, 1);
        private static readonly Vector2 BottomLeft = Vector2.zero;
        /// <summary>
        /// Perf slot that times the mod lookups in Set.
        /// </summary>
        private static readonly int PerfMods = Perf.SubSlot("slot.mods");
        /// <summary>
        /// One ring sprite per shape 0 to 2, filled lazily by RingSprite.
        /// </summary>
        private static readonly Sprite[] RingSprites = new Sprite[3];

        /// <summary>
        /// Halo texture height as a fraction of the cell minus two pixels; ShowRarity later resizes
        /// the node by Plugin.RarityHeight instead.
        /// </summary>
        public const float RarReach = 1f;
        /// <summary>
        /// Fraction of the cell size used for both icons while a pair is shown; at size 64 that is
        /// round(28.16) = 28 pixels.
        /// </summary>
        public const float PairIcon = 0.44f;
        /// <summary>
        /// Fraction of the cell size each paired icon is shifted by on both axes; at size 64,
        /// round(10.88) = 11 pixels.
        /// </summary>
        public const float PairShift = 0.17f;
        /// <summary>
        /// Pixels the quality and enchant badges move left while the padlock takes the top-right
        /// corner.
        /// </summary>
        private const float LockShift = 17f;
        /// <summary>Alpha under every rarity halo, scaled by the user's rarity strength.</summary>
        public static float RarAlpha { get { return 0.2f * Plugin.RarityStrength.Value; } }

        /// <summary>
        /// Cache for MaxDurability: the item and quality it was read for, the frame it was read on,
        /// and the value.
        /// </summary>
        private ItemDrop.ItemData _durOf;
        private int _durQ, _durAt;
        private float _durMax;

        // Remembered per item and quality, and refreshed every 60 frames.
        private float MaxDurability(ItemDrop.ItemData item)
        {
            // A read at frame 100 is reused through frame 159 and recomputed at 160, or at once
            // when the item or its quality changes.
            int f = UnityEngine.Time.frameCount;
            // The f < _durAt test forces a refresh if the frame count is ever lower than the
            // stored one; the first call always refreshes because _durOf starts null.
            if (item != _durOf || item.m_quality != _durQ || f - _durAt >= 60 || f < _durAt)
            {
                _durOf = item;
                _durQ = item.m_quality;
                _durAt = f;
                _durMax = item.GetMaxDurability();
            }
            return _durMax;
        }

        /// <summary>
        /// Equip-queue disc sprites and digit style, built once by ShowMark and shared by every
        /// cell.
        /// </summary>
        private static Sprite _markFirst, _markNext;
        private static TextStyle _markStyle;

        // One halo sprite per size and shape, cached and shared by every cell.
        private static readonly Dictionary<int, Sprite> RarSprites = new Dictionary<int, Sprite>(4);

        // A fade from the bottom up with rounded corners: shape 1 rounds fully,
        // shape 2 only slightly, anything else uses a radius of 14.
        public static Sprite RarSprite(int size, int shape = 0)
        {
            // The key packs size and shape into one int. The texture is twice the halo's layout
            // size: at size 64 with RarReach 1, both sides are 62 * 2 = 124 pixels.
            int key = size * 4 + shape, pw = (size - 2) * 2, ph = Mathf.RoundToInt((size - 2) * RarReach) * 2;
            Sprite cached;
            if (RarSprites.TryGetValue(key, out cached)) return cached;
            // For a 124-square texture shape 1 gives a radius of 62, so the ends are fully round.
            float r = shape == 2 ? 3 : shape == 1 ? Mathf.Min(pw, ph) * 0.5f : 14;
            var tx = new Texture2D(pw, ph, TextureFormat.RGBA32, false) { wrapMode = TextureWrapMode.Clamp, filterMode = FilterMode.Bilinear };

            var px = new Color32[pw * ph];
            for (int y = 0; y < ph; y++) {
                // Row 0 is the texture's bottom, so alpha falls from about 0.99 there to 0 at the
                // top; the middle row of 124 gets 0.496^1.6, about 0.33. dy is how far the row
                // reaches into the top or bottom corner band of height r, else 0.
                float a = Mathf.Pow(1 - (y + 0.5f) / ph, 1.6f),
                      dy = y + .5f < r ? r - (y + .5f) : y + .5f > ph - r ? y + .5f - (ph - r) : 0;
                for (int x = 0; x < pw; x++) {
                    // Horizontal distance into the left or right corner band, measured the same
                    // way as dy.
                    float dx = x + .5f < r ? r - (x + .5f) : x + .5f > pw - r ? x + .5f - (pw - r) : 0;
                    // Only pixels inside both bands, the corner squares, get trimmed; r minus the
                    // distance plus 0.5 gives a one-pixel soft edge, so a pixel exactly r from the
                    // corner centre keeps half its alpha.
                    float m = dx > 0 && dy > 0 ? Mathf.Clamp01(r - Mathf.Sqrt(dx * dx + dy * dy) + .5f) : 1;
                    // White pixels, so the Image color alone sets the hue and ShowRarity can tint
                    // one shared sprite per cell.
                    px[y * pw + x] = new Color32(255, 255, 255, (byte)Mathf.RoundToInt(a * m * 255));
                }
            }
            tx.SetPixels32(px);
            // No mipmaps, and the CPU copy of the pixels is released once uploaded.
            tx.Apply(false, true);
            // Stored before returning so every later cell of the same size and shape reuses it;
            // the sprite is centred at 100 pixels per unit.
            return RarSprites[key] = Sprite.Create(tx,
                new Rect(0, 0, pw, ph), new Vector2(.5f, .5f), 100);
        }

        /// <param name="number">Key hint, drawn top-left. Pass null for none (the paper doll).</param>
        /// <param name="dimEmpty">Fade the whole cell when it holds nothing.</param>
        public Slot(Transform parent, string name, float left, float top,
                    int size, int iconSize, string number = null, bool dimEmpty = true)
            : this(Ui.TL(parent, name, left, top, size, size), size, iconSize, number, true, dimEmpty, true) { }

        /// <summary>
        /// Build inside a host the caller owns. With ownIcon the well and the icon sit on
        /// the host itself; otherwise the well and the overlay go into two stretched
        /// children of it and no icon is made.
        /// </summary>
        public Slot(RectTransform host, int size, int iconSize, string number = null,
                    bool ownIcon = true, bool dimEmpty = true, bool showMax = true)
        {
            Root = host;
            _size = size;
            _dimEmpty = dimEmpty;
            _showMax = showMax;
            // With dimEmpty the CanvasGroup exists from the start so SetState can halve the alpha
            // of empty cells; otherwise SetVisible makes one on demand.
            if (dimEmpty) _group = Ui.Group(Root);
            // Every well skin is built with this one padding, taken from the hover style.
            _pad = Styles.SlotHasHover.Pad;
            // With ownIcon both hosts are Root itself, which is why Destroy then removes nothing.
            if (ownIcon) _bgHost = _ovHost = Root;
            else {
                _bgHost = Ui.Stretch(Root, "slbg", 0);
                // The well host goes first so everything on the overlay host draws above it.
                _bgHost.SetAsFirstSibling();
                _ovHost = Ui.Stretch(Root, "slov", 0);
            }
            _bg = Ui.Skinned(_bgHost, Skin.Box(size, size, Styles.SlotEmpty, _pad), _pad);
            // The returned entry remembers the well's style; Refresh swaps it and calls Ui.Retint
            // when the skin changes.
            _bgEntry = Ui.Register(_bg, _bgHost, Styles.SlotEmpty);
            // On a shared host the well must be the first child so the icon and labels cover it.
            if (ownIcon) _bg.transform.SetAsFirstSibling();
            var overlay = _ovHost;
            // The label's original pivot, size and position are saved so PlaceNumber can restore
            // them after a round shape moved it onto a disc.
            if (number != null) { var n = Ui.Label(overlay, "n", TextStyles.SlotNum, 0f, 6, 3 + TextStyles.SlotNum.Baseline(1.3f), 20, TextAlignmentOptions.TopLeft); n.text = number; _num = n; _numPivot = n.rectTransform.pivot; _numSize = n.rectTransform.sizeDelta; _numPos = n.rectTransform.anchoredPosition; };
            if (ownIcon) {
                // The icon stays disabled until SetIcon or Set gives it a sprite; _iconSize is
                // kept so SetPair can restore its size.
                _icon = Ui.Icon(overlay, "icon", null, Color.white, 0.5f, .5f, 0, 0, iconSize);
                _icon.preserveAspect = true;
                _icon.enabled = false;
                _iconSize = iconSize;
            };
            // Eight-pixel margins on each side: a 64 cell gets a 48-pixel durability bar starting
            // at x 8.
            _durW = size - 2 * 8;
            // _state starts at -1, so this call always runs: it applies the empty dimming and
            // picks the empty skin.
            SetState(0);
        }

        // Count and durability are built on first use.
        private void MakeCount()
        {
            const int h = 3;
            // Built once; later calls only reach here through ShowCount(true).
            if (_count != null) return;
            float b = h + TextStyles.SlotCount.BaselineFromBottom(1);
            _count = Ui.LabelBottom(_ovHost, "c", TextStyles.SlotCount, 1, -6, b, 40, TextAlignmentOptions.BottomRight);
            // Set moves the count sideways to make room for the max, so the original height is
            // kept here.
            _countY = _count.rectTransform.anchoredPosition.y;
            // The max label exists only with showMax, so _max can stay null for the cell's
            // lifetime.
            if (_showMax) _max = Ui.LabelBottom(_ovHost, "cm", TextStyles.SlotMax, 1, -6, b, 40, TextAlignmentOptions.BottomRight);
        }
        private void MakeDur()
        {
            const float h = 3f;
            if (_durRoot != null) return;
            // A three-pixel track, eight pixels from the left and five from the bottom, with a
            // dark fill.
            _durRoot = Ui.BL(_ovHost, "d", 8, 5, _durW, h);
            Ui.Fill(_durRoot, 2, Palette.Black60, Palette.Black60);
            // Set resizes this child's width by the durability fraction and recolors its graphic.
            _durFill = Ui.BL(_durRoot, "df", 0, 0, _durW, h);
            _durGraphic = Ui.Fill(_durFill, 2, Color.white, Color.white);
        }

        /// <summary>Build, once, the pixel work a Slot would otherwise do at first draw.</summary>
        public static void Prewarm(int size)
        {
            // Only the shape-0 halo is built, and only for this size; cells of another size or
            // shape build theirs on first use.
            RarSprite(size);
            Skin.Badge(20, Styles.LockBadge, "lock", 13, Palette.Gold);
            Skin.Badge(18, Styles.NoPortBadge, "noport", 12, NoPortTint);
            // Same badge size formula as ShowCheat, 16 pixels at size 64.
            int np = Mathf.RoundToInt(16 * (size / 64f));
            Skin.Box(np, np, Styles.CheatMark, -1);
            Icons.Get("star"); Icons.Get("lock"); Icons.Get("bolt"); Icons.Get("fork");
        }

        public readonly RectTransform Root;
        private readonly RectTransform _bgHost, _ovHost;
        private CanvasGroup _group;
        /// <summary>
        /// Extra alpha factor from SetVisible, multiplied into the empty dimming.
        /// </summary>
        private float _visible = 1;

        private readonly Image _bg;
        private readonly Image _icon;
        private TextMeshProUGUI _count;
        private float _countY;
        private TextMeshProUGUI _max;
        private RectTransform _durRoot, _durFill;
        private RoundedFill _durGraphic;
        private readonly int _size, _pad;
        private readonly float _durW;
        private readonly bool _dimEmpty, _showMax;

        private Image _ghost, _food;
        private RectTransform _lock, _cheat;
        private Image _noPort;
        /// <summary>
        /// Last requested no-port state; ShowNoPort returns early when it has not changed.
        /// </summary>
        private bool _noPortOn;

        /// <summary>
        /// _cheatOn lets PlaceNoPort shift the no-port badge; _lastShowMax is part of the
        /// count-text change check in Set.
        /// </summary>
        private bool _cheatOn, _lastShowMax;
        private RectTransform _qual;
        private Image _rar;
        private Image _rarRing;
        private Image _povFrame;
        private RectTransform _markRoot;
        /// <summary>
        /// True while the well alpha was scaled down for pad highlight, so the next Refresh
        /// restores it.
        /// </summary>
        private bool _fainted;
        private Image _markImg;
        private TextMeshProUGUI _markText;
        /// <summary>
        /// Last equip-queue order shown, 0 meaning none.
        /// </summary>
        private int _markMode;
        private TextMeshProUGUI _qualText;
        private RectTransform _ench;
        private TextMeshProUGUI _enchText;
        /// <summary>
        /// Enchant badge position with no lock or quality offset, the origin PlaceEnchant adds to.
        /// </summary>
        private Vector2 _enchBase;

        private Keycap _key;
        private KeyUnit _keyUnit;
        private TextMeshProUGUI _num;
        private Image _numBg;
        private Vector2 _numPivot, _numSize, _numPos;
        /// <summary>
        /// 0 is the default shape, 1 round and 2 nearly square, as read by RarSprite, RingSprite,
        /// PlaceNumber and Refresh.
        /// </summary>
        private int _shape;
        private readonly Ui.Bg _bgEntry;
        /// <summary>
        /// The -1 values differ from any real state, skin index, stack, max or level, so the first
        /// comparison always updates.
        /// </summary>
        private int _state = -1, _skin = -1, _lastStack = -1, _lastMax = -1, _lastQual = -1, _lastEnch = -1;

        /// <summary>
        /// _dead is set by Destroy and checked only by SetHover.
        /// </summary>
        private bool _dead, _hover, _locked, _muted;

        /// <summary>
        /// Current food kind, 0 while the food icon is hidden.
        /// </summary>
        private int _foodOn;

        /// <summary>Hides the max stack and the full-stack color.</summary>
        public bool NoMax;
        /// <summary>Long hotkey moved under the icon.</summary>
        private bool _keyBelow;
        private RectTransform _pairLine;
        private float _iconSize;

        /// <summary>
        /// Hover changes only swap the well skin, and are ignored after Destroy.
        /// </summary>
        public void SetHover(bool on) { if (_hover == on || _dead) return; _hover = on; Refresh(); }
        /// <summary>Padlock toggle; the badge is created the first time this fires.</summary>
        public void SetLocked(bool on)
        {
            if (_locked == on) return;
            // The padlock is a 20-pixel badge six pixels in from the top-right corner, built on
            // the first lock.
            _locked = on; if (on && _lock == null) { _lock = Ui.TR(_ovHost, "lk", -6, -6, 20, 20); Ui.Skinned(_lock, Skin.Badge(20, Styles.LockBadge, "lock", 13, Palette.Gold), Styles.LockBadge.Pad); }
            if (_lock != null) _lock.gameObject.SetActive(on);
            // Corner moves food, quality and enchant out of the padlock's corner; Refresh then
            // adds 6 to the skin index for the locked skins.
            Corner(); Refresh();
        }

        /// <summary>
        /// True while the own icon is shrunk and shifted for a pair.
        /// </summary>
        private bool _pairOn;
        private Image _pairIcon;

        // Food sits top-right and moves to the bottom-left corner while locked.
        private Vector2 _foodBase;

        private Vector2 _qualBase;
        /// <summary>
        /// When the hosts are Root the caller owns everything, so nothing is destroyed; otherwise
        /// both child hosts go, taking every overlay built on them.
        /// </summary>
        public void Destroy() { _dead = true; if (_bgHost == Root) return; if (_bgHost) UnityEngine.Object.Destroy(_bgHost.gameObject); if (_ovHost) UnityEngine.Object.Destroy(_ovHost.gameObject); }

        public void SetIcon(Sprite sprite, bool selected = false)
        {
            // A selected icon uses the same state 2 skin as an equipped item.
            SetState(selected ? 2 : 1);
            // Item-only overlays are cleared; unlike Clear, the equip-queue mark is left as is,
            // and lock, key, ghost and pair are untouched by both.
            ShowQuality(false, 0); ShowRarity(false, Color.white); ShowPovFrame(null); ShowEnchant(0, Color.white);
            if (_icon != null) { if (_icon.sprite != sprite) _icon.sprite = sprite; if (!_icon.enabled) _icon.enabled = true; }
            ShowCount(false); ShowDurability(false); ShowFood(0); ShowCheat(false); ShowNoPort(false);
        }
        /// <summary>
        /// Set overwrites this tint each time it binds an item.
        /// </summary>
        public void SetTint(Color c) { if (_icon != null && _icon.color != c) _icon.color = c; }
        public void Clear()
        {
            // State 0 dims the cell when dimEmpty is on and re-enables the ghost.
            SetState(0); ShowMark(0); ShowQuality(false, 0); ShowRarity(false, Color.white); ShowPovFrame(null); ShowEnchant(0, Color.white);
            if (_icon != null && _icon.enabled) _icon.enabled = false;
            ShowCount(false); ShowDurability(false); ShowFood(0); ShowCheat(false); ShowNoPort(false);
        }

        // One lazy image over the well; a sprite with a border is drawn 9-sliced.
        private void ShowPovFrame(Sprite sp)
        {
            // Hiding only disables the image, so a later frame reuses it.
            if (sp == null) { if (_povFrame != null && _povFrame.enabled) _povFrame.enabled = false; return; }
            // Placed directly above the well; a sprite with a border is 9-sliced so its edges keep
            // their size on any cell.
            if (_povFrame == null) { _povFrame = Ui.Img(Ui.Stretch(_bgHost, "povframe", 0), sp, Color.white); _povFrame.raycastTarget = false; _povFrame.type = sp.border != Vector4.zero ? Image.Type.Sliced : Image.Type.Simple; _povFrame.rectTransform.SetSiblingIndex(_bg.transform.GetSiblingIndex() + 1); }
            if (_povFrame.sprite != sp) { _povFrame.sprite = sp; _povFrame.type = sp.border != Vector4.zero ? Image.Type.Sliced : Image.Type.Simple; }
            if (!_povFrame.enabled) _povFrame.enabled = true;
        }

        // Rarity outline ring, one per shape, shared by every cell.
        private static Sprite RingSprite(int shape)
        {
            // Shapes past 2 use the shape-2 ring and negative shapes the shape-0 ring.
            shape = Mathf.Clamp(shape, 0, RingSprites.Length - 1);
            // Built once per shape as a 24-pixel sliced sprite from Palette.Clear and white, so
            // ShowRarity can tint it.
            return RingSprites[shape] ?? (RingSprites[shape] = Skin.Sliced(24,
                new BoxStyle(shape == 2 ? 2 : shape == 1 ? 12 : 8, Palette.Clear, Color.white, 1.5f), 0));
        }
        public void SetShape(int shape)
        {
            // Nothing is rebuilt when the shape is unchanged.
            if (shape == _shape) return;
            _shape = shape;
            // Both caches are per-size products of _shape, so changing it invalidates them.
            if (_rar != null) _rar.sprite = RarSprite(_size, shape);
            if (_rarRing != null) _rarRing.sprite = RingSprite(shape);
            // Clearing the twelve cached skins and setting _skin to -1 makes Refresh rebuild the
            // current skin with the new rounding instead of returning early on the same index.
            System.Array.Clear(_skins, 0, _skins.Length); PlaceNumber(); _skin = -1; Refresh();
        }
        /// <summary>No-op without a number.</summary>
        public void ShowNumber(bool on) { if (_num && _num.gameObject.activeSelf != on) { _num.gameObject.SetActive(on); if (_numBg) _numBg.gameObject.SetActive(on && _shape == 1); } }
        // Round cells carry the number on a disc in the top-left corner.
        private void PlaceNumber()
        {
            // Cells made without a number have nothing to place.
            if (!_num) return;
            bool round = _shape == 1;
            // The disc is made on first round use, as the sibling just before the label so the
            // digit draws on top.
            if (round && !_numBg) {
                _numBg = Ui.Img(Ui.Node(_num.transform.parent, "nbg"), Skin.Circle(18, Styles.KeySmall), Color.white);
                _numBg.raycastTarget = false;
                _numBg.rectTransform.anchorMin = _numBg.rectTransform.anchorMax = new Vector2(0, 1);
                _numBg.rectTransform.pivot = new Vector2(.5f, .5f);
                _numBg.rectTransform.sizeDelta = new Vector2(18, 18);
                // The disc centre sits 15 percent of the size in from the top-left: 9.6 pixels
                // each way on a 64 cell.
                _numBg.rectTransform.anchoredPosition = new Vector2(_size * .15f, -_size * .15f);
                _numBg.transform.SetSiblingIndex(_num.transform.GetSiblingIndex());
            }
            // The disc shows only on round cells and only while the number itself is visible.
            if (_numBg && _numBg.gameObject.activeSelf != (round && _num.gameObject.activeSelf)) _numBg.gameObject.SetActive(round && _num.gameObject.activeSelf);
            var rt = _num.rectTransform;
            if (round) {
                // On round cells the digit is centred in the same 18-pixel box as the disc.
                _num.fontSize = 13f; _num.color = Palette.Parchment;
                _num.alignment = TextAlignmentOptions.Center;
                rt.anchorMin = rt.anchorMax = new Vector2(0, 1);
                rt.pivot = new Vector2(.5f, .5f);
                rt.sizeDelta = new Vector2(18, 18);
                rt.anchoredPosition = new Vector2(_size * .15f, -_size * .15f);
            }
            else {
                // Back to the label's style and the layout saved by the constructor.
                _num.fontSize = TextStyles.SlotNum.Size;
                _num.color = TextStyles.SlotNum.Color;
                _num.alignment = TextAlignmentOptions.TopLeft;
                rt.anchorMin = rt.anchorMax = new Vector2(0, 1);
                rt.pivot = _numPivot;
                rt.sizeDelta = _numSize;
                rt.anchoredPosition = _numPos;
            }
        }

        /// <summary>
        /// 12 skins = 3 states times hover on or off times lock on or off; _styles holds the style
        /// each was built from for Ui.Retint.
        /// </summary>
        private readonly Sprite[] _skins = new Sprite[12];
        private readonly BoxStyle[] _styles = new BoxStyle[12];

        /// <summary>
        /// Hotbar key as a keycap in the top-left corner, or under the icon when it is too wide.
        /// </summary>
        public void SetKey(string key)
        {
            // An empty key hides the keycap but keeps it for reuse.
            if (string.IsNullOrEmpty(key)) { if (_key != null && _key.Root.gameObject.activeSelf) _key.Root.gameObject.SetActive(false); return; }
            if (_key == null) {
                _key = new Keycap(_ovHost, "qk", 18, 20, 5, Styles.KeySmall, TextStyles.KeyTiny);
                _keyUnit = _key.Root.gameObject.AddComponent<KeyUnit>();
                // The keycap starts four pixels in from the top-left corner, 20 by 18.
                Ui.Place(_key.Root, 0, 1, 4, -4, 20, 18);
            }
            else if (!_key.Root.gameObject.activeSelf) _key.Root.gameObject.SetActive(true);
            // Set can change the keycap's width, which the next test reads.
            _key.Set(key);
            // On a 64 cell a keycap wider than 28.8 pixels moves below.
            bool below = _key.Root.sizeDelta.x > _size * 0.45f;
            // The layout is only redone when the side changes.
            if (below == _keyBelow) return;
            _keyBelow = below;
            _keyUnit.Below = below;
            var rt = _key.Root;
            // Anchored to the cell's bottom centre with its top as pivot, so the keycap hangs
            // three pixels below the cell.
            if (below) { rt.anchorMin = rt.anchorMax = new Vector2(0.5f, 0); rt.pivot = new Vector2(0.5f, 1); rt.anchoredPosition = new Vector2(0, -3); }
            else { rt.anchorMin = rt.anchorMax = rt.pivot = new Vector2(0, 1); rt.anchoredPosition = new Vector2(4, -4); }
        }
        /// <summary>
        /// True only while the keycap is shown and has moved below.
        /// </summary>
        public bool KeyBelow { get { return _keyBelow && _key != null && _key.Root.gameObject.activeSelf; } }

        private bool _foodWanted;
        /// <summary>
        /// Only cells that call this get food icons from Set.
        /// </summary>
        public void EnableFood() { _foodWanted = true; }

        private void ShowFood(int kind)
        {
            // Kind indexes Slots.FoodTint; 0 hides the icon.
            if (_foodOn == kind) return;
            _foodOn = kind;
            bool on = kind > 0;
            if (on && _food == null) {
                _food = Ui.Icon(_ovHost, "food", Icons.Get("fork"), Color.white, 1f, 1f, -5f, -4f, 14f);
                // Corner moves the icon back to this position on unlock.
                _foodBase = _food.rectTransform.anchoredPosition;
                // Applies the lock layout at once, so a food icon built on a locked cell starts
                // bottom-left.
                Corner();
            }
            if (_food == null) return;
            _food.enabled = on;
            if (on) _food.color = Slots.FoodTint[kind];
        }

        private void ShowRarity(bool on, Color c)
        {
            // The Outline setting picks the ring; otherwise the bottom halo is used.
            bool round = Plugin.RarityLook.Value == Plugin.RarityStyle.Outline;
            // Each look is built only when first needed; if the setting changes both can exist,
            // and the enabled flags below keep just the current one visible.
            if (on && !round && _rar == null)
            {
                var h = Ui.Node(_bgHost, "rar");
                // Anchored along the bottom edge, two pixels narrower than the cell and one pixel
                // up.
                h.anchorMin = Vector2.zero; h.anchorMax = new Vector2(1, 0); h.pivot = new Vector2(.5f, 0);
                h.anchoredPosition = new Vector2(0, 1); h.sizeDelta = new Vector2(-2, Mathf.RoundToInt((_size - 2) * RarReach));
                _rar = Ui.Img(h, RarSprite(_size, _shape), Color.white);
                _rar.raycastTarget = false;
                // Inserted just above the well, below the icon and overlays.
                _rar.rectTransform.SetSiblingIndex(_bg.transform.GetSiblingIndex() + 1);
            }
            if (on && round && _rarRing == null)
            {
                var full = Ui.Stretch(_bgHost, "rarring", 0);
                _rarRing = Ui.Img(full, RingSprite(_shape), Color.white);
                _rarRing.type = Image.Type.Sliced;
                _rarRing.raycastTarget = false;
                _rarRing.rectTransform.SetSiblingIndex(_bg.transform.GetSiblingIndex() + 1);
            }
            // The height follows Plugin.RarityHeight on every call: a 64 cell at 0.5 gets round(62
            // * 0.5) = 31 pixels.
            if (_rar != null) { int h = Mathf.RoundToInt((_size - 2) * Plugin.RarityHeight.Value); if (_rar.rectTransform.sizeDelta.y != h) _rar.rectTransform.sizeDelta = new Vector2(-2, h); }
            if (_rar != null && _rar.enabled != (on && !round)) _rar.enabled = on && !round;
            if (_rarRing != null && _rarRing.enabled != (on && round)) _rarRing.enabled = on && round;
            // While off, the colors are left unchanged.
            if (!on) return;
            // The halo alpha comes from RarAlpha: 0.2 at a strength of 1.
            var col = new Color(c.r, c.g, c.b, RarAlpha);
            if (!round && _rar != null && _rar.color != col) _rar.color = col;
            var ring = new Color(c.r, c.g, c.b, 0.85f);
            if (round && _rarRing != null && _rarRing.color != ring) _rarRing.color = ring;
        }

        public void SetVisible(float a)
        {
            // _visible starts at 1, so SetVisible(1) on a new cell does nothing.
            if (a == _visible) return;
            _visible = a;
            if (_group == null) _group = Ui.Group(Root);
            // An empty dimmed cell at a = 0.8 ends at 0.5 * 0.8 = 0.4.
            _group.alpha = (_dimEmpty && _state == 0 ? .5f : 1f) * a;
        }

        // Corner disc with the item's place in the equip queue; the first one has its own color.
        private void ShowMark(int order)
        {
            // Nothing is touched when the order is unchanged.
            if (order == _markMode) return;
            _markMode = order;
            if (order != 0 && _markRoot == null) {
                // The two disc sprites and the digit style are static, built once for all cells.
                if (_markFirst == null) { _markFirst = Skin.Circle(20, new BoxStyle(10, Palette.Hex(0xe8a236), Palette.Hex(0x1a1410), 1.5f)); _markNext = Skin.Circle(20, new BoxStyle(10, Palette.Hex(0x6fa8e8), Palette.Hex(0x1a1410), 1.5f)); _markStyle = TextStyle.SemiBold(12, Palette.Hex(0x1a1410)); }
                _markRoot = Ui.TL(_ovHost, "eqn", -5, -5, 20, 20); _markImg = Ui.Img(_markRoot, _markFirst, Color.white); _markImg.raycastTarget = false;
                // The digit's top offset, (20 - size * 1.3) / 2 plus its baseline, centres a line
                // of 1.3 line height in the 20-pixel disc.
                _markText = Ui.Label(_markRoot, "t", _markStyle, .5f, 0, (20 - _markStyle.Size * 1.3f) * 0.5f + _markStyle.Baseline(1.3f), 20, TextAlignmentOptions.Top);
            }
            if (_markRoot == null) return;
            if (_markRoot.gameObject.activeSelf != (order != 0)) _markRoot.gameObject.SetActive(order != 0);
            if (order == 0) return;
            // Order 1 gets the first-in-queue disc; any other non-zero order gets the other.
            _markImg.sprite = order == 1 ? _markFirst : _markNext;
            _markText.text = order.ToString();
        }

        // Enchant badge: "+N", top right, below the quality star when both show.
        private void ShowEnchant(int level, Color c)
        {
            // Set passes the Ves level, so only levels above 0 show a badge.
            bool on = level > 0;
            if (on && _ench == null) {
                _ench = Ui.TR(_ovHost, "en", 5, 5, 40, 12); _enchBase = _ench.anchoredPosition;
                var st = TextStyles.SlotQuality;
                _enchText = Ui.LabelBottom(_ench, "t", st, 1, 0, st.BaselineFromBottom(1), 40, TextAlignmentOptions.BottomRight);
            }
            if (_ench == null) return;
            if (_ench.gameObject.activeSelf != on) _ench.gameObject.SetActive(on);
            // Resetting _lastEnch makes the text be written again the next time it shows.
            if (!on) { _lastEnch = -1; return; }
            if (level != _lastEnch) { _lastEnch = level; _enchText.SetText("+{0}", level); }
            if (_enchText.color != c) _enchText.color = c;
            // Placed on every call because the quality badge may have appeared or gone; Set shows
            // quality before enchant so this reads the current state.
            PlaceEnchant();
        }
        // Shifts left past the padlock and down below the quality star.
        private void PlaceEnchant()
        {
            if (_ench == null) return;
            // Locked with quality shown, the badge moves 17 left and 13 down from its base.
            float lx = _locked ? -LockShift : 0, ey = _qual != null && _qual.gameObject.activeSelf ? 13f : 0;
            var p = new Vector2(_enchBase.x + lx, _enchBase.y - ey);
            if (_ench.anchoredPosition != p) _ench.anchoredPosition = p;
        }
        private void ShowQuality(bool on, int q)
        {
            if (on && _qual == null)
            {
                _qual = Ui.TR(_ovHost, "q", 5, 5, 30, 12); _qualBase = _qual.anchoredPosition;
                // Corner applies the lock offset right away if the cell is already locked.
                Corner();
                var st = TextStyles.SlotQuality;
                _qualText = Ui.LabelBottom(_qual, "t", st, 1, 0, st.BaselineFromBottom(1), 24, TextAlignmentOptions.BottomRight);
                // The star is the second child of _qual, after the label, which the GetChild(1)
                // below relies on.
                Ui.Icon(_qual, "i", Icons.Get("star"), Palette.Gold, 1, .5f, -20, -1.5f, 9).preserveAspect = true;
            }
            if (_qual == null) return;
            if (_qual.gameObject.activeSelf != on) _qual.gameObject.SetActive(on);
            // Resetting _lastQual forces the digits and star position to be redone on the next
            // show.
            if (!on) { _lastQual = -1; return; }
            if (q != _lastQual)
            {
                // Text and star position change only when the number does.
                _lastQual = q;
                _qualText.SetText("{0}", q);
                float w = Ui.Measure(_qualText, q.ToString()).x; // star sits left of the digits' real width
                ((RectTransform)_qual.GetChild(1)).anchoredPosition = new Vector2(-w - 3, -1.5f);
            }
        }

        private void ShowCheat(bool on)
        {
            if (on && _cheat == null)
            {
                // Scaled from a 64 reference: size 64 gives a 16-pixel badge at (5, 10), size 48
                // gives 12 pixels at (4, 8).
                float k = _size / 64f;
                int cs = Mathf.RoundToInt(16 * k);
                _cheat = Ui.BL(_ovHost, "ch", Mathf.Round(5 * k), Mathf.Round(10 * k), cs, cs);
                Ui.Skinned(_cheat, Skin.Box(cs, cs, Styles.CheatMark, -1), Styles.CheatMark.Pad);
                Ui.Icon(_cheat, "i", Icons.Get("bolt"), Palette.Hex(0x2a1f0a), .5f, .5f, 0, 0, Mathf.Round(11 * k));
            }
            if (_cheat != null && _cheat.gameObject.activeSelf != on) _cheat.gameObject.SetActive(on);
            // The no-port badge is moved only when the cheat state flips.
            if (_cheatOn != on) { _cheatOn = on; PlaceNoPort(); }
        }

        // No-port badge: bottom-left, moved past the cheat badge when both are on,
        // and built only once something reports it.
        public void ShowNoPort(bool on)
        {
            // Nothing is built until a caller first asks for the badge.
            if (_noPortOn == on) return;
            _noPortOn = on;
            if (on && _noPort == null) {
                _noPort = Ui.Skinned(Ui.BL(_ovHost, "np", 5, 10, 18, 18),
                    Skin.Badge(18, Styles.NoPortBadge, "noport", 12, NoPortTint), Styles.NoPortBadge.Pad);
                // Placed right after building so a cheat badge already shown pushes it aside.
                PlaceNoPort();
            }
            if (_noPort != null && _noPort.enabled != on) _noPort.enabled = on;
        }
        private void PlaceNoPort()
        {
            if (_noPort == null) return;
            var host = (RectTransform)_noPort.rectTransform.parent;
            // With the cheat badge on, a 64 cell puts the no-port badge at x 5 + 16 + 3 = 24.
            var p = new Vector2(_cheatOn ? 5 + Mathf.Round(16 * (_size / 64f)) + 3 : 5, 10);
            if (host.anchoredPosition != p) host.anchoredPosition = p;
        }
        // Pair line: a diagonal gold rule with the partner icon upper right, while the
        // cell's own icon shrinks toward the lower left.
        public void SetPair(Sprite sprite)
        {
            bool on = sprite != null;
            // A null sprite before any pair was shown builds nothing.
            if (!on && _pairLine == null) return;
            if (_pairLine == null)
            {
                // On a 64 cell h is 50, so the line is round(70.7) = 71 pixels long, the diagonal
                // of a 50-pixel square, and the icon shift rp is 11.
                float h = _size - 14, rp = Mathf.Round(_size * PairShift);
                _pairLine = Ui.Center(_bgHost, "pairline", 0, 0, Mathf.Round(h * 1.414f), 1.5f);
                // Turned 45 degrees about its centre to run corner to corner.
                _pairLine.localRotation = Quaternion.Euler(0, 0, 45);
                Ui.Img(_pairLine, null, Palette.Rgba(217, 183, 109, 0.55f));
                _pairIcon = Ui.Icon(_bgHost, "pairicon", null, Color.white, .5f, .5f, rp, -rp, Mathf.Round(_size * PairIcon));
                _pairIcon.preserveAspect = true;
            }
            // Line and partner icon are switched together.
            if (_pairLine.gameObject.activeSelf != on) { _pairLine.gameObject.SetActive(on); _pairIcon.gameObject.SetActive(on); }
            if (on && _pairIcon.sprite != sprite) _pairIcon.sprite = sprite;
            // Only cells that own an icon shrink it; turning the pair off restores its saved size
            // and centre.
            if (_icon != null && on != _pairOn)
            {
                _pairOn = on;
                float rp = Mathf.Round(_size * PairShift);
                _icon.rectTransform.anchoredPosition = on ? new Vector2(-rp, rp) : Vector2.zero;
                _icon.rectTransform.sizeDelta = on ? new Vector2(Mathf.Round(_size * PairIcon), Mathf.Round(_size * PairIcon)) : new Vector2(_iconSize, _iconSize);
            }
        }
        /// <summary>
        /// Bind an inventory item. Durability shows only while below its maximum and
        /// pulses red once the item is broken.
        /// </summary>
        public void Set(ItemDrop.ItemData item)
        {
            // Equipped items use state 2, the same skin as a selected icon.
            bool eq = item.m_equipped;
            SetState(eq ? 2 : 1);
            ShowCheat(Compat.Cheated(item));

            // The icon tint is set on every call, so a thrown item goes grey and goes back to
            // white when it is not.
            if (_icon != null) { var s = item.GetIcon(); if (_icon.sprite != s) _icon.sprite = s; var col = Pov.On && Pov.Thrown(item) ? ThrownTint : Color.white; if (_icon.color != col) _icon.color = col; if (!_icon.enabled) _icon.enabled = true; }

            var sh = item.m_shared;
            // MaxDurability reads through the per-item cache; items without durability skip it.
            float max = sh.m_useDurability ? MaxDurability(item) : 0;
            // The bar shows only while durability is below the maximum, so intact items have none.
            bool dur = sh.m_useDurability && item.m_durability < max;
            ShowDurability(dur);
            if (dur) {
            // A broken item gets the full-width bar, which pulses only if Set is called each
            // frame.
            if (item.m_durability <= 0) {
                // Broke: restore full width, pulse red.
                _durFill.sizeDelta = new Vector2(_durW, 3);
                // Red while the sine is positive, clear otherwise: one cycle takes 2π/10, about
                // 0.63 seconds.
                var c = Mathf.Sin(Time.time * 10) > 0 ? Color.red : Palette.Clear;
                if (_durGraphic.color != c) _durGraphic.color = c;
            } else {
                // Durability 30 of 120 gives 0.25, so a 48-pixel track fills 12 pixels, in the
                // Palette.Progress color for 0.25.
                float f = max > 0 ? Mathf.Clamp01(item.m_durability / max) : 0;
                var c = Palette.Progress(f);
                _durFill.sizeDelta = new Vector2(_durW * f, 3);
                if (_durGraphic.color != c) _durGraphic.color = c;
            }
            }

            long t = Perf.Begin();
            int vLevel = Ves.Cells ? Ves.Level(item) : 0;
            var vCol = vLevel > 0 ? Ves.Tint(item, vLevel) : Color.white;
            // The first source that reports a color wins, in this order; Jewels is asked only when
            // Jewels.On.
            bool withRarity = EpicLoot.Rarity(item, out var rc)
                || Pov.Rarity(item, out rc, out _, out _)
                || Runeforging.Frame(item, out rc)
                || (Jewels.On && Jewels.ItemColor(item, out rc));
            // With no rarity color, an enchanted item uses its Ves tint for the halo or ring.
            if (!withRarity && vLevel > 0) { withRarity = true; rc = vCol; }
            Perf.End(PerfMods, t);
            ShowRarity(withRarity, rc);
            // The POV frame only shows on items with no rarity color.
            ShowPovFrame(withRarity ? null : Pov.RarityFrame(item));
            // EquipQueue.Order returns 0 for items not queued, which hides the disc.
            ShowMark(EquipQueue.Order(item));
            // Quality shows only on upgradable items above quality 1.
            bool withQuality = sh.m_maxQuality > 1 && item.m_quality > 1;
            ShowQuality(withQuality, item.m_quality);
            ShowEnchant(vLevel, vCol);

            // Only stackable items show a count, even a stack of 1.
            if (sh.m_maxStackSize > 1) {
                ShowCount(true);
                // The max is hidden for overfilled stacks, where stack exceeds the max size, as
                // well as when turned off.
                bool atMax = _showMax && Plugin.StackMax.Value && !NoMax && !(item.m_stack > sh.m_maxStackSize);
                // Texts, color and layout are redone only when the stack, the max or the max
                // toggle change.
                if (_lastStack != item.m_stack || _lastMax != sh.m_maxStackSize || _lastShowMax != atMax)
                {
                    _lastStack = item.m_stack; _lastMax = sh.m_maxStackSize; _lastShowMax = atMax;
                    // Stacks above 9999 show whole thousands: 12345 reads 12k.
                    if (_lastStack > 9999) _count.SetText("{0}k", _lastStack / 1000); else _count.SetText("{0}", _lastStack);
                    // A full stack such as 50 of 50 takes the Full color.
                    _count.color = !NoMax && _lastStack >= _lastMax ? Full : TextStyles.SlotCount.Color;
                    if (_max != null && _max.gameObject.activeSelf != atMax) _max.gameObject.SetActive(atMax);
                    // The max's measured width pushes the count to its left.
                    float tailW = 0;
                    if (atMax) { _max.SetText("/{0}", _lastMax); tailW = Ui.Measure(_max, "/" + _lastMax).x; }
                    // The count moves left by the max label's width: a 20-pixel "/50" puts it at x
                    // -26.
                    _count.rectTransform.anchoredPosition = new Vector2(-6 - tailW, _countY);
                }
            } else ShowCount(false);
            // % 5 keeps a non-negative food value within the kinds 0 to 4.
            if (_foodWanted) ShowFood(Slots.Food(sh) % 5);
        }

        private void ShowCount(bool on)
        {
            if (!on) {
                // Hiding only matters when the count exists and is showing.
                if (_count == null || !_count.gameObject.activeSelf) return;
                _count.gameObject.SetActive(false);
                if (_max != null) _max.gameObject.SetActive(false);
                // Resetting _lastStack makes the next Set write the text again.
                _lastStack = -1;
                return;
            }
            MakeCount();
            // Already showing: nothing to redo.
            if (_count.gameObject.activeSelf) return;
            _count.gameObject.SetActive(true);
            // The max follows the settings for now; the next Set refines it by NoMax and stack
            // size.
            if (_max != null) _max.gameObject.SetActive(_showMax && Plugin.StackMax.Value);
            _lastStack = -1;
        }

        private void ShowDurability(bool on)
        {
            // The bar is only built or toggled when the wanted state changes.
            if (_durShown == on) return;
            _durShown = on;
            if (on) MakeDur();
            if (_durRoot != null) _durRoot.gameObject.SetActive(on);
        }
        private bool _durShown;

        // Food and quality step aside for the padlock's corner.
        private void Corner()
        {
            // Applied to the quality badge; PlaceEnchant applies its own copy.
            float lx = _locked ? -LockShift : 0;
            if (_food != null) {
                var rt = _food.rectTransform;
                var corner = _locked ? BottomLeft : TopRight;
                rt.anchorMin = rt.anchorMax = rt.pivot = corner;
                // When locked the food icon sits five pixels in from the bottom-left; unlocked it
                // returns to its saved top-right spot.
                rt.anchoredPosition = _locked ? new Vector2(5, 5) : _foodBase;
            }
            if (_qual != null) _qual.anchoredPosition = new Vector2(_qualBase.x + lx, _qualBase.y);
            PlaceEnchant();
        }

        private void SetState(int state)
        {
            // Skipping unchanged states lets Set and Clear run every frame without touching the
            // skin.
            if (_state == state) return;
            _state = state;
            if (_group != null) _group.alpha = (_dimEmpty && state == 0 ? .5f : 1f) * _visible;
            // The ghost image shows only while the cell is empty.
            if (_ghost != null) _ghost.enabled = state == 0;
            Refresh();
        }
        /// <summary>
        /// A muted cell that holds an item is drawn with the empty skin, though its contents still
        /// show.
        /// </summary>
        public void SetMuted(bool on) { if (_muted == on) return; _muted = on; Refresh(); }

        // Well skin by state, hover and lock; each of the twelve is built once per cell.
        private void Refresh()
        {
            // Only state 1 is muted; an equipped or selected cell keeps its skin.
            int state = _muted && _state == 1 ? 0 : _state;
            // Empty is 0, has-item 1, equipped or selected 2, plus 3 for hover and 6 for lock:
            // equipped, hovered and locked gives 2 + 3 + 6 = 11.
            int idx = (state == 1 ? 1 : state == 0 ? 0 : 2) + (_hover ? 3 : 0) + (_locked ? 6 : 0);
            if (_skin == idx) return;
            _skin = idx;
            var sp = _skins[idx];
            if (sp == null) {
                bool empty = state == 0;
                BoxStyle st;
                // Locked and hovered cells use one hover style for both has-item and equipped.
                if (_locked) st = _hover ? (empty ? Styles.SlotLockedEmptyHover : Styles.SlotLockedHasHover) : empty ? Styles.SlotLockedEmpty : state == 1 ? Styles.SlotLockedHas : Styles.SlotLockedEq;
                else if (_hover) st = empty ? Styles.SlotEmptyHover : Styles.SlotHasHover;
                else st = empty ? Styles.SlotEmpty : state == 1 ? Styles.SlotHas : Styles.SlotEq;
                // Round cells use half the size as radius, a full circle; shape 2 uses 2.
                if (_shape == 1) st = st.Rounded(_size * .5f);
                else if (_shape == 2) st = st.Rounded(2);
                // Each skin is built once per cell, until SetShape clears the array.
                sp = _skins[idx] = Skin.Box(_size, _size, st, _pad);
                _styles[idx] = st;
            }
            _bg.sprite = sp;
            // The well is retinted only when its style object changes.
            if (!ReferenceEquals(_bgEntry.Style, _styles[idx])) { _bgEntry.Style = _styles[idx]; Ui.Retint(_bgEntry); }
            // Hovered cells in pad mode are faded by Plugin.PadHighlight; for example 0.6 turns a
            // 0.9 well alpha into 0.54.
            float k = _hover && Pad.On ? Plugin.PadHighlight.Value : 1f;
            // After a faded frame, the next Refresh retints again with k = 1, which restores the
            // full alpha and clears _fainted.
            if (k < 1f || _fainted) {
                Ui.Retint(_bgEntry);
                var c = _bg.color; c.a *= k; _bg.color = c;
                _fainted = k < 1f;
            }
        }

        public void SetGhost(Sprite sprite, float size, Color color)
        {
            // On a shared host, sibling index 1 puts the ghost just above the well and under the
            // icon.
            if (_ghost == null) { _ghost = Ui.Icon(_bgHost, "ghost", sprite, color, .5f, .5f, 0, 0, size); _ghost.preserveAspect = true; if (_bgHost == Root) _ghost.transform.SetSiblingIndex(1); }
            else { _ghost.sprite = sprite; _ghost.color = color; _ghost.rectTransform.sizeDelta = new Vector2(size, size); if (!_ghost.gameObject.activeSelf) _ghost.gameObject.SetActive(true); }
            // Shown only while the cell is empty; SetState keeps this up to date.
            _ghost.enabled = _state == 0;
        }

        // Ghost art shown while the cell is empty; a null sprite hides it.
        public void Ghost(Sprite sprite, float size, Color color)
        {
            // A null sprite deactivates the ghost object, while SetState only toggles its enabled
            // flag.
            if (sprite == null) { if (_ghost != null && _ghost.gameObject.activeSelf) _ghost.gameObject.SetActive(false); return; }
            // The first ghost goes through SetGhost, which builds it.
            if (_ghost == null) { SetGhost(sprite, size, color); return; }
            if (!_ghost.gameObject.activeSelf) _ghost.gameObject.SetActive(true);
            _ghost.sprite = sprite; _ghost.color = color; _ghost.rectTransform.sizeDelta = new Vector2(size, size); _ghost.enabled = _state == 0;
        }
        public void ClearKey()
        {
            // _keyBelow keeps its value, so KeyBelow reads false only through the active check
            // until SetKey runs again.
            if (_key != null && _key.Root.gameObject.activeSelf) _key.Root.gameObject.SetActive(false);
        }
    }
}
