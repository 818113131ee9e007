/*
 * Mirrors a cost list from the game's own UI as a grid of square tiles. CostView.Tick walks the
 * source container's children each frame and keeps one TileView per child index. It binds each
 * tile to that child's element, and each shown tile copies its icon, quantity and rarity colour
 * from the element in Sync. Tiles are only ever added, so tiles beyond the child count are unbound
 * and hidden. When a bind result or the child count changes, Tick lays the shown tiles out again
 * in centred rows, resizes the scroll box and updates Height. Place must run after Bind, because
 * the fade-in stagger it sets only applies while a newly shown tile is still appearing.
 */
using System.Collections.Generic;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using LanlaNia.Components;
using LanlaNia.Core;
using LanlaNia.Theme;

namespace LanlaNia.Mods.EnchantTable
{
    // One cost entry as a tile: icon, quantity, a rarity ring or gradient and
    // the entry's own tooltip, all read from EpicLoot's element, never
    // recomputed.
    internal sealed class TileView
    {
        /// <summary>
        /// The tile's own rect, which CostView positions through Place inside the scroll content.
        /// </summary>
        public readonly RectTransform Root;
        readonly Image _frame, _icon, _ring, _grad;
        readonly TextMeshProUGUI _qty;
        readonly CanvasGroup _group;
        readonly Tip _tip = new Tip();

        /// <summary>
        /// Bind sets this, and CostView's layout skips tiles that are not shown.
        /// </summary>
        public bool Shown { get; private set; }

        /// <summary>
        /// The bound element and the parts read from it are re-resolved together in Bind whenever
        /// the element changes. Any of them may be missing, so Sync tests the icon, quantity and
        /// magic-background references before reading them.
        /// </summary>
        Component _el;
        Lbl _eQty;
        Image _eIcon, _eMagic;
        Lbl _eName;
        Component _tooltip, _itemTooltip;

        /// <summary>
        /// _lastQty caches the last quantity text so the label is rewritten only on change. _appear
        /// runs from 0 to 1 during the fade-in, and _delay holds the stagger time left before the
        /// fade starts.
        /// </summary>
        string _lastQty;
        float _appear = 1, _delay;

        public TileView(Transform parent, bool click)
        {
            // The tile is CostView.Tile (52) on each side, which matches the 52-pixel frame,
            // gradient and ring sprites.
            Root = Ui.TL(parent, "tile", 0, 0, CostView.Tile, CostView.Tile);
            // Carries the fade-in alpha that Sync drives.
            _group = Root.gameObject.AddComponent<CanvasGroup>();
            _frame = Ui.Img(Root, Skin.Box(52, 52, Styles.SlotHas));
            _frame.raycastTarget = true;
            _grad = Ui.Img(Ui.Stretch(Root, "grad", 1f), Slot.RarSprite(52), Color.white);
            _grad.raycastTarget = false;
            // Stays off until Sync finds a rarity colour while the gradient look is selected.
            _grad.enabled = false;
            _ring = Ui.Img(Ui.Stretch(Root, "ring", 0), Skin.Sliced(24, new BoxStyle(9, Palette.Clear, Color.white, 1.5f), 0), Palette.Brass);
            _ring.type = Image.Type.Sliced;
            _ring.raycastTarget = false;
            _icon = Ui.Img(Ui.TL(Root, "i", 8, 8, 36, 36));
            _icon.preserveAspect = true;
            _icon.raycastTarget = false;

            // Quantity along the bottom: starting at y 32 with height 18, it ends at 50 inside the
            // 52 tile. Right-aligned in a width of 48, it stays 4 clear of the right edge.
            _qty = Kit.Label(Root, "q", TextStyle.SemiBold(13, Palette.Parchment), 0, 32, 48, 18, TextAlignmentOptions.MidlineRight);
            _qty.richText = true;
            _qty.overflowMode = TextOverflowModes.Overflow;

            var h = Root.gameObject.AddComponent<UIInputHandler>();
            // TipFor is passed as a callback, so it reads whichever element is bound at the time
            // it is called.
            Tooltip.Bind(h, Root, TipFor);
            if (click)
                // A click presses the element's own button.
                h.m_onLeftClick = _ => Click();
        }

        void Click()
        {
            // Nothing happens when there is no bound element, no Button on it, or a button that is
            // not interactable, so a tile cannot press a disabled cost.
            var b = _el ? _el.GetComponent<Button>() : null;
            if (b && b.interactable) El.Clicked(() => b.onClick.Invoke());
        }

        // The element's own tooltip text when it has one, otherwise the item's
        // tooltip.
        Tip TipFor()
        {
            // The general tooltip component wins whenever it exists, even if the cast then fails.
            // In that case the item fallback is used, and the item tooltip component is not tried.
            var t = (_tooltip ? _tooltip : _itemTooltip) as UITooltip;
            if (t && !string.IsNullOrEmpty(t.m_text))
                return Inv.Tips.FromText(_tip, t.m_topic, t.m_text);
            var item = El.ItemOf(_el);
            // With no item behind the element, the result is null.
            return item == null ? null : Inv.Tips.ForItem(item, 0, false);
        }

        public bool Bind(Component el, bool on)
        {
            // Returns true when the grid layout must be redone: either the element changed or the
            // tile was shown or hidden.
            bool dirty = false;
            if (_el != el)
            {
                _el = el;
                _eQty = Lbl.Field(el, "ItemTotalQuantity");
                _eIcon = El.Get<Image>(el, "ItemIcon");
                _eMagic = El.Get<Image>(el, "MagicBG");
                _eName = Lbl.Field(el, "ItemName");
                _tooltip = El.Get<Component>(el, "Tooltip");
                _itemTooltip = El.Get<Component>(el, "ItemTooltip");
                // Clearing the cache makes the next Sync write the new element's quantity.
                _lastQty = null;
                dirty = true;
            }

            // The tile follows the element's active state.
            bool want = on && el;
            // A null or destroyed element keeps the tile hidden whatever on says. CostView passes
            // null and false to release tiles beyond the child count.
            if (want != Shown)
            {
                Shown = want;
                Root.gameObject.SetActive(want);
                // Resetting _appear restarts the fade, and because it is now below 1, Place will
                // set a stagger delay.
                if (want) { _appear = 0; _group.alpha = 0; }   // fades in
                dirty = true;
            }
            return dirty;
        }

        public void Place(float x, float y, int index)
        {
            // Grid y grows downward, so it is negated for the anchored position.
            Root.anchoredPosition = new Vector2(x, -y);
            // Stagger example: the tile at index 5 waits 5 × 0.04 = 0.2 s before fading in. A
            // fully shown tile that is placed again gets no new delay.
            if (_appear < 1) _delay = index * 0.04f;
        }

        public void Sync()
        {
            // The staggered appearance.
            if (_appear < 1)
            {
                // Unscaled time keeps the fade running while game time is paused or slowed.
                if (_delay > 0) { _delay -= Time.unscaledDeltaTime; return; }
                // At 5 per second the fade lasts 0.2 s. Alpha eases out quadratically; for
                // example, _appear 0.5 gives 1 − 0.25 = 0.75.
                _appear = Mathf.MoveTowards(_appear, 1, Time.unscaledDeltaTime * 5);
                _group.alpha = 1 - (1 - _appear) * (1 - _appear);
            }

            // Read straight off EpicLoot's own element, never recomputed.
            var sprite = _eIcon ? _eIcon.sprite : null;
            // Each property is assigned only when it differs, so unchanged frames write nothing to
            // the UI.
            if (_icon.sprite != sprite) _icon.sprite = sprite;
            if (_icon.enabled != (sprite != null)) _icon.enabled = sprite != null;
            // Only the source icon's alpha is copied, and the tint stays white. With no source
            // icon the alpha is 1.
            float a = _eIcon ? _eIcon.color.a : 1;
            if (_icon.color.a != a) _icon.color = new Color(1, 1, 1, a);

            string q = _eQty ? Kit.Plain(_eQty.Text) : "";
            if (q != _lastQty) { _lastQty = q; _qty.text = q; }

            // The rarity colour: the element's magic background when it shows,
            // otherwise the item name's colour when that is not white.
            bool has = _eMagic && _eMagic.enabled;
            var col = has ? _eMagic.color : Kit.TagColor(_eName);
            if (!has)
            {
                // Any channel under 0.98 counts as coloured, so a white or near-white name gives
                // no rarity, while for example (1, 0.5, 0) does.
                if (col.r < 0.98f || col.g < 0.98f || col.b < 0.98f) has = true;
            }
            // The Outline look draws the rarity in the ring at 0.85 alpha. Any other look keeps a
            // faint brass ring at 0.25 and shows the tinted gradient instead. Without a rarity,
            // the tile gets the brass ring and no gradient.
            var look = Plugin.RarityLook.Value;
            var ring = has && look == Plugin.RarityStyle.Outline
                ? new Color(col.r, col.g, col.b, 0.85f)
                : Palette.Rgba(214, 178, 110, 0.25f);
            if (_ring.color != ring) _ring.color = ring;
            bool grad = has && look != Plugin.RarityStyle.Outline;
            if (_grad.enabled != grad) _grad.enabled = grad;
            if (grad)
            {
                var gc = new Color(col.r, col.g, col.b, Slot.RarAlpha);
                if (_grad.color != gc) _grad.color = gc;
            }
        }
    }

    // A cost list as a grid of tiles, centred row by row, under the list's
    // own label, scrolling when it has more rows than it shows.
    internal sealed class CostView
    {
        /// <summary>
        /// One grid step is Tile + Gap = 60.
        /// </summary>
        public const float Tile = 52, Gap = 8f;
        public readonly RectTransform Root;
        readonly ScrollBox _scroll;
        /// <summary>
        /// Row count from the last layout. Tick reads it before laying out again to decide whether
        /// to scroll.
        /// </summary>
        int _rows;

        readonly Transform _cont;
        readonly TextMeshProUGUI _label;
        /// <summary>
        /// The source label, whose plain text _label mirrors. When it exists, _top reserves 32
        /// above the grid for it.
        /// </summary>
        readonly Lbl _srcLabel;
        readonly float _w;
        readonly int _maxRows;
        readonly bool _left, _click;
        readonly float _top;
        string _lastLabel;
        /// <summary>
        /// Indexed like the container's children. The list only grows, so tiles past the current
        /// child count stay allocated but unbound.
        /// </summary>
        readonly List<TileView> _tiles = new List<TileView>(12);
        /// <summary>
        /// Starts at -1 so the first Tick always sees a changed child count and lays out.
        /// </summary>
        int _children = -1;

        /// <summary>
        /// The caller's height: _top plus the visible rows. It is 30 until the first layout.
        /// </summary>
        public float Height { get; private set; } = 30;

        // The cost list and label of an original panel.
        public CostView(Transform parent, Component panel, float x, float y, float w)
            : this(parent, El.Get<Component>(panel, "CostList"),
                Lbl.Field(panel, "CostLabel"), x, y, w, 3, false, false)
        { }

        // Any cost list with a list container, and its label if it has one.
        public CostView(Transform parent, Component list, Lbl label,
            float x, float y, float w, int maxRows, bool left, bool click)
        {
            _w = w;
            _maxRows = maxRows;
            _left = left;
            _click = click;
            _top = label != null ? 32 : 0;
            Root = Ui.TL(parent, "cost", x, y, w, 120f);
            _cont = El.Get<Transform>(list, "ListContainer");
            _srcLabel = label;
            _label = Kit.Label(Root, "t", TextStyle.SemiBold(15, Palette.Brass, 2.6f), 0, 0, w, 24, TextAlignmentOptions.Midline);
            _label.fontStyle = FontStyles.UpperCase;
            _label.gameObject.SetActive(label != null);
            // Starts one grid step (60) tall under the label; each layout resizes it.
            _scroll = new ScrollBox(Root, "sc", w, 60f, 60f);
            _scroll.Place(0, _top, w, 60, 6);
        }

        public void Tick(float dt, Component owner)
        {
            // Without a list container, the view stays as built and Tick does nothing.
            if (!_cont) return;

            // Uses the row count from the previous layout.
            if (_rows > _maxRows) _scroll.Tick(owner);   // scrolls only when rows are hidden

            string l = _srcLabel ? Kit.Plain(_srcLabel.Text) : "";
            if (l != _lastLabel) { _lastLabel = l; _label.text = l; }

            int n = _cont.childCount;
            bool dirty = n != _children;
            if (dirty)
            {
                _children = n;
                while (_tiles.Count < n) _tiles.Add(new TileView(_scroll.Content, _click));
            }

            // Each tile follows the child at its index; the active ones are counted.
            int shownCount = 0;
            // Walks every tile, not just the first n, so surplus tiles are unbound and hidden.
            for (int i = 0; i < _tiles.Count; i++)
            {
                if (i < n)
                {
                    var child = _cont.GetChild(i);
                    // Uses the child's own active flag, so a child hidden only by an inactive
                    // parent still counts as on.
                    bool on = child.gameObject.activeSelf;
                    if (_tiles[i].Bind(child.GetComponent(El.Element), on)) dirty = true;
                    if (on)
                    {
                        _tiles[i].Sync();
                        shownCount++;
                    }
                }
                else if (_tiles[i].Bind(null, false)) dirty = true;
            }

            // Layout is redone only when a tile rebound, showed or hid, or when the child count
            // changed.
            if (!dirty) return;

            // Columns that fit with gaps between them. For example, w 400 gives 408 / 60 = 6.8, so
            // 6 columns; at least 1 column is kept.
            int cols = Mathf.Max(1, Mathf.FloorToInt((_w + Gap) / (Tile + Gap)));
            int shown = 0;
            for (int i = 0; i < _tiles.Count; i++)
            {
                if (!_tiles[i].Shown) continue;
                // The last row is centred like the rest instead of hugging the left.
                int inRow = Mathf.Min(cols, shownCount - shown / cols * cols);
                // Centring offset: with w 400 and 2 tiles in the row, the tiles span 2 × 60 − 8 =
                // 112, so x = round(288 / 2) = 144.
                float x = _left ? 0 : Mathf.Round((_w - (inRow * (Tile + Gap) - Gap)) * 0.5f);
                _tiles[i].Place(x + shown % cols * (Tile + Gap), shown / cols * (Tile + Gap), shown);
                shown++;
            }
            // Ceiling division: (8 + 5) / 6 = 2 rows.
            int rows = (shownCount + cols - 1) / cols;
            _rows = rows;
            int visible = Mathf.Min(rows, _maxRows);
            // The viewport keeps at least one row of height even for an empty list, and it shows
            // at most _maxRows rows. The content holds every row, so the extra rows scroll.
            _scroll.Place(0, _top, _w, Mathf.Max(1, visible) * (Tile + Gap), 6);
            _scroll.SetContentHeight(Mathf.Max(0, rows) * (Tile + Gap));
            // With a label, maxRows 3 and 2 rows, Height = 32 + 2 × 60 = 152. An empty list leaves
            // just _top.
            Height = _top + visible * (Tile + Gap);
            Root.sizeDelta = new Vector2(_w, Height);
        }

        public void Show(bool on)
        {
            // Writes the active state only when it changes.
            if (Root.gameObject.activeSelf != on) Root.gameObject.SetActive(on);
        }
    }
}
