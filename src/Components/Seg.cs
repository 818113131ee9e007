/*
 * Draws a row of icon buttons inside a skinned frame, with thin separators between them; clicking
 * an enabled item calls Click.Play and passes its index to onClick. Each item keeps On, Hovered
 * and Off flags, and Paint turns them into the background sprite and the icon and text colours.
 * The constructor gives every item a placeholder width, so SetLabels must run to size and place
 * the items, set the overall Width and mark icon snapping dirty. Snap and FitSeps then round icon
 * sizes and positions to whole screen pixels and keep separators at least one unit wide after the
 * root's scale.
 */
using System;
using LanlaNia.Core;
using LanlaNia.Theme;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace LanlaNia.Components
{
    /// <summary>
    /// Segmented control component with tabs, icons, and optional tooltips.
    /// </summary>
    public sealed class Seg
    {
        public const int Height = 32;
        private const float IconW = 34f, IconSize = 15f, Dim = 0.35f;

        public readonly RectTransform Root;
        public float Width { get; private set; }
        public int Count { get { return _items.Length; } }
        public RectTransform ItemRoot(int i) { return _items[i].Root; }
        public bool ItemOff(int i) { return _items[i].Off; }

        private readonly Item[] _items;
        private readonly RectTransform[] _seps;

        private bool _iconOnly;
        private float _sepW = 1;
        /// <summary>
        /// Forces the next Snap to re-align icons even when position and scale are unchanged.
        /// </summary>
        private bool _snapDirty = true;
        private Vector3 _snapPos;
        private float _snapScale;
        /// <summary>
        /// Sprite caches indexed by item position kind and shared by every Seg instance.
        /// </summary>
        private static readonly Sprite[] HoverSprites = new Sprite[4];
        private static readonly Sprite[] OnSprites = new Sprite[4];
        /// <summary>
        /// Scratch buffer for GetWorldCorners, shared across instances.
        /// </summary>
        private static readonly Vector3[] Corners = new Vector3[4];

        private sealed class Item
        {
            public RectTransform Root;
            public Image Hover;
            public Sprite HoverSp, OnSp;
            public TextMeshProUGUI Text;
            public Image Icon;
            public float Width;
            public bool On, Hovered, Off;
        }


        /// <summary>
        /// Implements a segmented control component. The segmented control has
        /// two looks, icon and text, and is often used as a tab control or
        /// toggle.
        /// </summary>
        public Seg(Transform parent, string name, string[] icons, Action<int> onClick, Func<int, Tip> tips = null)
        {
            Root = Ui.TR(parent, name, 0, 0, 100, Height);
            Ui.Skinned(Root, Skin.Sliced(Height, Styles.Seg, -1), Styles.Seg.Pad, true);

            _items = new Item[icons.Length];
            _seps = new RectTransform[icons.Length - 1];

            TextStyle style = TextStyles.SegBtn;
            for (int n = 0; n < icons.Length; n++) {
                // A per-iteration copy, so each handler closure sees its own index.
                int i = n;
                Item it = new Item();

                it.Root = Ui.TL(Root, "b" + n, 1, 1, 80, Height - 2);
                Ui.Img(it.Root, null, Palette.Clear).raycastTarget = true;

                // Position kind: 0 for a single item, 1 first, 2 middle, 3 last; it chooses the
                // sprite variant and the hover overhang.
                int pos = icons.Length == 1 ? 0 : n == 0 ? 1 : n == icons.Length - 1 ? 3 : 2;

                it.HoverSp = Sprites(HoverSprites, Styles.SegHover, pos);
                it.OnSp = Sprites(OnSprites, Styles.SegOn, pos);
                it.Hover = Ui.Skinned(it.Root, it.HoverSp, 0, true);
                it.Hover.enabled = false;
                // The hover image overhangs by one unit vertically, and also on the outer side of
                // the first, last or single item.
                it.Hover.rectTransform.offsetMin = new Vector2(pos == 1 || pos == 0 ? -1 : 0, -1);
                it.Hover.rectTransform.offsetMax = new Vector2(pos == 3 || pos == 0 ? 1 : 0, 1);

                UIInputHandler h = it.Root.gameObject.AddComponent<UIInputHandler>();
                // Disabled items ignore hover and clicks.
                h.m_onPointerEnter = delegate { it.Hovered = !it.Off; Paint(it); };
                h.m_onPointerExit = delegate { it.Hovered = false; Paint(it); };
                h.m_onLeftClick = delegate { if (!it.Off) { Click.Play(); onClick(i); } };

                if (tips != null) Tooltip.Bind(h, it.Root, delegate { return tips(i); }, false);

                it.Icon = Ui.Icon(it.Root, "i", Icons.Get(icons[n]), Palette.Brass, 0, 0.5f, 11, 0, IconSize);
                it.Icon.preserveAspect = true;
                it.Text = Ui.Label(it.Root, "t", style, 0, Height, (Height - 2 - style.Size * 1.3f) * 0.5f + style.Baseline(1.3f), 200f, TextAlignmentOptions.TopLeft);


                _items[n] = it;
                if (n < _seps.Length) {
                    _seps[n] = Ui.TL(Root, "sep" + n, 0, 1, 1, Height - 2);
                    Ui.Img(_seps[n], null, Palette.Rgba(214, 178, 110, 0.20f));
                }
            }
        }

        private static void Paint(Item b)
        {
            // The same image serves as both the hover highlight and the selected background; a
            // disabled item shows neither.
            b.Hover.enabled = !b.Off && (b.On || b.Hovered);
            Sprite want = b.On ? b.OnSp : b.HoverSp;
            if (b.Hover.sprite != want) b.Hover.sprite = want;
            Color tn = b.On || b.Hovered ? TextStyles.SegBtnHover.Color : TextStyles.SegBtn.Color;
            // Disabled items keep their colour at 35% of its alpha, so an alpha of 1 becomes 0.35.
            if (b.Off) tn.a *= Dim;
            b.Text.color = tn;
            Color g = b.On || b.Hovered ? Palette.Gold : Palette.Brass;
            if (b.Off) g.a *= Dim;
            b.Icon.color = g;
        }

        private static Sprite Sprites(Sprite[] cache, BoxStyle style, int pos)
        {
            Sprite s = cache[pos];
            if (s != null) return s;
            // A single item uses the style as it is; both flags passed to Square are true for a
            // middle item, and one of them is true for an end item.
            return cache[pos] = Skin.Sliced(Height, pos == 0 ? style : style.Square(pos >= 2, pos <= 2), 0);
        }

        public void SetEnabled(int index, bool on)
        {
            Item item = _items[index];
            if (item.Off == !on) return;
            item.Off = !on;
            // Dropping Hovered keeps a hover from before the item was disabled from showing again
            // once it is re-enabled.
            if (item.Off) item.Hovered = false;
            Paint(item);
        }

        public void SetOn(int index)
        {
            // Exactly one item ends up On; an index outside the range leaves none On.
            for (int i = 0; i < _items.Length; i++) {
                Item item = _items[i];
                item.On = i == index;
                Paint(item);
            }
        }

        public void SetLabels(string[] labels, bool iconOnly = false)
        {
            _iconOnly = iconOnly;
            for (int n = 0; n < _items.Length; n++) {
                Item item = _items[n];
                // In icon-only mode labels is never read, so it may be null.
                if (iconOnly) {
                    item.Text.gameObject.SetActive(false);
                    item.Icon.rectTransform.anchorMin = item.Icon.rectTransform.anchorMax = item.Icon.rectTransform.pivot = new Vector2(.5f, .5f);
                    item.Icon.rectTransform.anchoredPosition = Vector2.zero;
                    item.Width = IconW;
                } else {
                    item.Text.gameObject.SetActive(true);
                    item.Text.text = labels[n];
                    item.Icon.rectTransform.anchorMin = item.Icon.rectTransform.anchorMax = item.Icon.rectTransform.pivot = new Vector2(0, .5f);
                    item.Icon.rectTransform.anchoredPosition = new Vector2(11, 0);
                    // Label width plus fixed padding of 32 and 11 (the icon sits at x 11), rounded
                    // up; e.g. a 40.3-wide label gives ceil(83.3) = 84.
                    item.Width = Mathf.Ceil(32f + Ui.Measure(item.Text, labels[n]).x + 11);
                }
            }

            // Items start after a one-unit border, with a one-unit separator before each item but
            // the first; two icon-only items give 1 + 34 + 1 + 34 + 1 = 71 total width.
            float x = 1;
            for (int n = 0; n < _items.Length; n++) {
                Item item = _items[n];
                if (n > 0) { _seps[n - 1].anchoredPosition = new Vector2(x, -1); x += 1; }
                item.Root.anchoredPosition = new Vector2(x, -1);
                item.Root.sizeDelta = new Vector2(item.Width, Height - 2);
                x += item.Width;
            }
            Width = x + 1;
            Root.sizeDelta = new Vector2(Width, Height);
            _snapDirty = true;
            FitSeps();
        }

        public void Snap()
        {
            Vector3 p = Root.position;
            float s = Root.lossyScale.x;
            // Cheap enough to call every frame: the work is redone only after a layout change or
            // when the root moves or rescales.
            if (!_snapDirty && p == _snapPos && s == _snapScale) return;
            _snapDirty = false;
            _snapPos = p;
            _snapScale = s;
            SnapIcons();
        }

        /// <summary>
        /// sizeDelta is unaffected by ancestor scale, so the on-screen scale is
        /// measured from the icon's corners and the size converted back.
        /// </summary>
        private void SnapIcons()
        {
            for (int n = 0; n < _items.Length; n++) {
                RectTransform r = _items[n].Icon.rectTransform;
                Canvas c0 = _items[n].Icon.canvas;
                if (!c0 || !r.gameObject.activeInHierarchy) continue;
                Canvas c = c0.rootCanvas;
                Camera cam = c.renderMode == RenderMode.ScreenSpaceOverlay ? null : c.worldCamera;

                // Resets to the nominal layout first, so repeated snaps do not compound earlier
                // corrections.
                r.anchoredPosition = _iconOnly ? Vector2.zero : new Vector2(11, 0);
                r.sizeDelta = new Vector2(IconSize, IconSize);
                r.GetWorldCorners(Corners);
                Vector2 p = RectTransformUtility.WorldToScreenPoint(cam, Corners[0]);
                Vector2 q = RectTransformUtility.WorldToScreenPoint(cam, Corners[2]);
                // Screen pixels per layout unit, measured between the bottom-left and top-right
                // corners.
                float sx = (q.x - p.x) / IconSize, sy = (q.y - p.y) / IconSize;
                // A collapsed or mirrored icon is left as it is.
                if (sx <= 0 || sy <= 0) continue;

                // Rounds the on-screen size to whole pixels, at least 2, and converts back; e.g.
                // sx 1.25 gives 18.75, rounded to 19 px, so sizeDelta becomes 15.2.
                float w = Mathf.Max(2, Mathf.Round(IconSize * sx));
                float h = Mathf.Max(2, Mathf.Round(IconSize * sy));
                r.sizeDelta = new Vector2(w / sx, h / sy);
                r.GetWorldCorners(Corners);
                p = RectTransformUtility.WorldToScreenPoint(cam, Corners[0]);
                // Shifts the icon so its bottom-left corner lands on a whole pixel.
                float dx = Mathf.Round(p.x) - p.x, dy = Mathf.Round(p.y) - p.y;
                r.anchoredPosition += new Vector2(dx / sx, dy / sy);
            }
        }

        public void FitSeps()
        {
            // Icons are re-snapped on every call here, regardless of Snap's change check.
            SnapIcons();
            float scale = Root.lossyScale.x;
            if (scale <= 0) return;
            // Separators are 1/scale wide but never under 1, so a scale of 0.5 gives 2; changes
            // under 0.05 are ignored.
            float w = Mathf.Max(1, 1 / scale);
            if (Mathf.Abs(w - _sepW) < .05f) return;
            _sepW = w;
            for (int n = 0; n < _seps.Length; n++) _seps[n].sizeDelta = new Vector2(w, Height - 2);
        }

    }
}
