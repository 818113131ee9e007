/*
 * Shows the item just obtained in a card inside a given window, with a fade in and out. The
 * constructor builds the whole layout once and leaves the card inactive. Show stores the item,
 * raises the wanted flag and fills every text from a tooltip built for that item; Hide only lowers
 * the flag, while Cut also ends the fade at once. Tick must run every frame: it eases the fade
 * toward the flag, switches the card on or off, and drives the scroll box and the repeat button.
 * Row labels are pooled and reused across fills.
 */
using System.Collections.Generic;
using LanlaNia.Components;
using LanlaNia.Core;
using LanlaNia.Theme;
using TMPro;
using UnityEngine;
using TextStyle = LanlaNia.Theme.TextStyle;

namespace LanlaNia.Mods.EpicMerchant
{
    internal sealed class SuccessCard
    {
        #region const

        /// <summary>
        /// Pad is the margin used on all sides, Slot the square icon slot, and LineH the height
        /// given to each heading row.
        /// </summary>
        private const float Pad = 18f, Slot = 64f, LineH = 20f;

        #endregion

        #region field

        private readonly RectTransform _card;
        private readonly CanvasGroup _group;
        private readonly global::UnityEngine.UI.Image _rar, _ring, _icon;
        private readonly TextMeshProUGUI _eyebrow, _name, _sub, _body;
        private readonly ScrollBox _scroll;
        private readonly GoldButton _close, _again;
        /// <summary>
        /// Row indices into the tooltip's rows in display order; -1 marks the synthesized stats
        /// heading.
        /// </summary>
        private readonly List<int> _order = new List<int>(24);
        /// <summary>
        /// Labels serve both headings and row labels, so a reused one must have its style reset by
        /// the caller.
        /// </summary>
        private readonly List<TextMeshProUGUI> _labels = new List<TextMeshProUGUI>(16);
        private readonly List<TextMeshProUGUI> _values = new List<TextMeshProUGUI>(16);
        private readonly TextStyle _ls = global::LanlaNia.Theme.TextStyle.Body(13, Palette.Linen);
        private readonly TextStyle _vs = global::LanlaNia.Theme.TextStyle.SemiBold(13f, Palette.Gold);
        private readonly TextStyle _hs = global::LanlaNia.Theme.TextStyle.SemiBold(11f, Palette.Brass, 2f);
        private readonly System.Func<bool> _canAgain;
        /// <summary>
        /// Content width of the list: with w = 400 it is 400 - 36 - 10 = 354.
        /// </summary>
        private readonly float _w;

        private ItemDrop.ItemData _item;
        private bool _want;
        /// <summary>
        /// Fade progress from 0 (hidden) to 1 (fully shown), moved toward the flag by Tick.
        /// </summary>
        private float _k;

        #endregion

        #region properties

        /// <summary>
        /// True as soon as Show runs and false as soon as Hide runs, even while the fade is still
        /// in progress.
        /// </summary>
        public bool Shown => _want;

        #endregion

        #region ctor

        /// <summary>
        /// Reward view. <paramref name="again"/> both hides the card and fires.
        /// </summary>
        public SuccessCard(RectTransform window, float x, float y, float w, float h,
            System.Action again, System.Func<bool> canAgain)
        {
            _canAgain = canAgain;
            _w = w - Pad * 2f - 10f;
            _card = Ui.TL(window, "result", x, y, w, h);
            _group = _card.gameObject.AddComponent<CanvasGroup>();
            Ui.Skinned(_card, Skin.Sliced(40, new BoxStyle(10f, Palette.Rgba(17, 14, 11, 1f), Palette.Rgba(214, 178, 110, 0.28f))));
            // A transparent image that is a raycast target, so pointer events over the card are
            // caught by it.
            Ui.Img(_card, null, Palette.Clear).raycastTarget = true;
            var eb = global::LanlaNia.Theme.TextStyle.SemiBold(11f, Palette.Brass, 3f);
            _eyebrow = Ui.Label(_card, "e", eb, 0f, Pad, Pad + eb.Baseline(), w - Pad * 2f, TextAlignmentOptions.TopLeft);
            _eyebrow.fontStyle = FontStyles.UpperCase;

            float top = Pad + 22f;
            var slot = Ui.TL(_card, "slot", Pad, top, Slot, Slot);
            Ui.Skinned(slot, Skin.Box(64, 64, Styles.SlotHas), Styles.SlotHas.Pad);
            _rar = Ui.Img(Ui.TL(slot, "rar", 1f, 1f, 62f, 62f), Components.Slot.RarSprite(62), Color.white);
            _rar.raycastTarget = false;

            _ring = Ui.Img(Ui.TL(slot, "ring", 0f, 0f, Slot, Slot), MerchantView.RingSprite(), Color.white);
            _ring.type = global::UnityEngine.UI.Image.Type.Sliced;
            _ring.raycastTarget = false;
            _icon = Ui.Icon(slot, "i", null, Color.white, 0.5f, 0.5f, 0f, 0f, 48f);
            _icon.preserveAspect = true;

            float tx = Slot + 32f, tw = w - tx - Pad;
            var ns = global::LanlaNia.Theme.TextStyle.Display(19f, Palette.Gold);
            _name = Ui.Label(_card, "n", ns, 0f, tx, 0f, tw, TextAlignmentOptions.BottomLeft);
            _name.richText = true;
            _name.textWrappingMode = TextWrappingModes.Normal;
            _name.overflowMode = TextOverflowModes.Ellipsis;
            var np = new Vector2(tx, -top);
            _name.rectTransform.anchoredPosition = np;
            // The name box has a fixed height and is bottom aligned; the subtitle is placed 4
            // units below that height.
            _name.rectTransform.sizeDelta = new Vector2(tw, 39.68f);
            var ss = global::LanlaNia.Theme.TextStyle.Body(12f, Palette.Ash);
            _sub = Ui.Label(_card, "s", ss, 0f,
                tx, top + 39.68f + 4f + ss.Baseline(), tw, TextAlignmentOptions.TopLeft);
            _sub.overflowMode = TextOverflowModes.Ellipsis;

            float rule = top + Slot + 14f;
            Ui.Img(Ui.TL(_card, "rule", Pad, rule, w - Pad * 2f, 1f),
                Skin.HGradient(128, Palette.Brass55, Palette.Clear), Color.white);

            float by = rule + 12f;
            // The list takes what is left below the rule after the bottom padding, the 46-unit
            // button row and a 12-unit gap.
            float listH = h - by - Pad - 46f - 12f;
            _scroll = new ScrollBox(_card, "rows", _w, listH, 40f);
            _scroll.Place(Pad, by, _w, listH, 6f);
            var bs = global::LanlaNia.Theme.TextStyle.Body(13, Palette.Linen);
            _body = Ui.Label(_scroll.Content, "b", bs, 0f, 0f, 0f, _w, TextAlignmentOptions.TopLeft);
            _body.textWrappingMode = TextWrappingModes.Normal;
            _body.richText = true;

            float rw = w - Pad * 2f;
            // The repeat button gets 60% of the row minus 4, floored, and the close button the
            // rest minus an 8-unit gap; with rw = 364 that gives 214 and 142.
            float ag = Mathf.Floor(rw * 0.6f - 4f);
            // Hide runs before the callback, so the callback can call Show again without that
            // being undone.
            _again = new GoldButton(_card, "again", ag, () => { Hide(); again(); });
            _again.Root.anchoredPosition = new Vector2(Pad, -(h - Pad - 46f));
            _close = new GoldButton(_card, "close", rw - ag - 8f, Hide, dark: true, textStyle: global::LanlaNia.Theme.TextStyles.BtnDarkText);
            _close.Root.anchoredPosition = new Vector2(Pad + ag + 8f, -(h - Pad - 46f));
            _card.gameObject.SetActive(false);
        }

        #endregion

        #region Show

        public void Show(ItemDrop.ItemData item)
        {
            // A null item is ignored and the current state is kept.
            if (item == null)
                return;
            _item = item;
            _want = true;
            Fill();
        }

        public void Hide()
        {
            _want = false;
            // Nothing is deactivated here; Tick fades the card out and then switches it off.
            _item = null;
        }

        public void Cut()
        {
            Hide();
            // Resetting the fade to 0 makes the card vanish on this call instead of fading out.
            _k = 0f;
            _card.gameObject.SetActive(false);
        }

        #endregion

        #region rows

        /// <summary>
        /// Returns the pooled label at index i, or creates and appends one; callers ask for indices
        /// in order from 0, so i never skips past the pool's end. The style and anchor apply only
        /// to newly created labels.
        /// </summary>
        private TextMeshProUGUI Pool(List<TextMeshProUGUI> pool, int i, TextStyle st, float ax, TextAlignmentOptions al)
        {
            if (i < pool.Count)
            {
                pool[i].gameObject.SetActive(true);
                return pool[i];
            }
            var t = Ui.Label(_scroll.Content, "r", st, ax, 0f, 0f, _w, al);
            t.richText = true;
            t.textWrappingMode = TextWrappingModes.Normal;
            pool.Add(t);
            return t;
        }

        /// <summary>
        /// Anchors and pivots the rect at the top edge at horizontal position ax, so ax = 1
        /// measures x from the right; y grows downward.
        /// </summary>
        private static void Put(TextMeshProUGUI t, float ax, float x, float y, float w, float h)
        {
            var r = t.rectTransform;
            r.pivot = new Vector2(ax, 1f);
            r.anchorMin = r.anchorMax = new Vector2(ax, 1f);
            r.anchoredPosition = new Vector2(x, -y);
            r.sizeDelta = new Vector2(w, h);
        }

        private void Fill()
        {
            var tip = global::LanlaNia.Inv.Tips.ForItem(_item, 4, false);
            bool rar = EpicLoot.Rarity(_item, out Color ghc);
            _eyebrow.text = Loc.MerchGot;
            _name.text = tip.Title ?? "";
            _name.color = tip.TitleColor ?? (rar ? ghc : Palette.Gold);
            string rname = EpicLoot.RarityName(_item);
            string rest = tip.Sub ?? "";
            // When there is a rarity name it is coloured with the rarity colour and joined to the
            // rest, e.g. "Epic  ·  Sword"; with an empty rest only the coloured name is shown.
            _sub.text = string.IsNullOrEmpty(rname) ? rest
                : "<color=#" + ColorUtility.ToHtmlStringRGB(ghc) + ">" + rname + "</color>"
                  + (rest.Length > 0 ? "  ·  " + rest : "");
            _sub.richText = true;
            _icon.sprite = _item.GetIcon();
            MerchantView.Rarity(_rar, _ring, rar, ghc);
            _close.SetLabel(Loc.CloseBtn);
            _again.SetLabel(Loc.MerchAgain);

            _order.Clear();
            // Index of the first heading row, or -1 when the tooltip has none.
            int head = -1;
            for (int i = 0; i < tip.Rows.Count; i++)
                if (tip.Rows[i].Head)
                { head = i; break; }

            // Headed sections first; the rows before any heading go last, under a "Stats" heading.
            if (head >= 0)
            {
                // Rows A, B, H, C with the heading at index 2 give the order 2, 3, -1, 0, 1; with
                // no heading the rows keep their order and no stats heading is added.
                for (int i = head; i < tip.Rows.Count; i++)
                    _order.Add(i);
                _order.Add(-1);
            }
            for (int i = 0; i < (head >= 0 ? head : tip.Rows.Count); i++)
                _order.Add(i);

            float y = 0f;
            int li = 0, vi = 0;
            for (int t = 0; t < _order.Count; t++)
            {
                int ri = _order[t];
                // Index -1 becomes a heading row labelled with the stats text.
                var r = ri >= 0 ? tip.Rows[ri] : new Components.Tip.Row { Head = true, Label = Loc.MerchStats };
                if (r.Head)
                {
                    var h = Pool(_labels, li++, _hs, 0f, TextAlignmentOptions.TopLeft);
                    h.fontStyle = FontStyles.UpperCase;
                    h.fontSize = _hs.Size;
                    h.color = r.LabelColor ?? Palette.Brass;
                    h.text = r.Label ?? "";
                    // Every heading but the first gets 10 units of space above it.
                    y += t > 0 ? 10f : 0f;
                    Put(h, 0f, 0f, y, _w, LineH);
                    y += LineH;
                    continue;
                }
                float ind = r.Indent ? 12f : 0f;
                bool flat = string.IsNullOrEmpty(r.Value) && string.IsNullOrEmpty(r.Small);
                // Rows with neither value nor small text span the full width; otherwise the label
                // takes 62% and the right-aligned value 38% of the width left after the indent.
                float lw = flat ? _w - ind : (_w - ind) * 0.62f;
                var lt = Pool(_labels, li++, _ls, 0f, TextAlignmentOptions.TopLeft);
                lt.fontStyle = FontStyles.Normal;
                lt.fontSize = _ls.Size;
                lt.color = r.Card ?? (r.LabelColor ?? (r.Muted ? Palette.Ash : Palette.Linen));
                lt.text = r.Label ?? "";
                // Each row is at least 16 units tall, and taller when the label wraps.
                float lh = Mathf.Max(16f, Ui.Measure(lt, lt.text, lw, 0f).y);
                Put(lt, 0f, ind, y, lw, lh + 4f);
                if (!flat)
                {
                    var vt = Pool(_values, vi++, _vs, 1f, TextAlignmentOptions.TopRight);
                    vt.color = r.ValueColor ?? Palette.Gold;
                    vt.text = string.IsNullOrEmpty(r.Small)
                        ? r.Value ?? ""
                        : r.Value + " <size=85%><color=#8C8070>" + r.Small + "</color></size>";
                    Put(vt, 1f, 0f, y, (_w - ind) * 0.38f, lh + 4f);
                }
                // Muted rows sit closer to the next row (2 units) than normal rows (5 units).
                y += lh + (r.Muted ? 2f : 5f);
            }

            // Body after the rows.
            if (!string.IsNullOrEmpty(tip.Body))
            {
                _body.gameObject.SetActive(true);
                _body.richText = tip.RichText;
                _body.text = tip.Body;
                _body.color = Palette.Ash;
                _body.fontStyle = FontStyles.Italic;
                y += 10f;
                // The body is measured at the full list width so the content height includes all
                // its wrapped lines.
                float bh = Ui.Measure(_body, tip.Body, _w, 0f).y;
                Put(_body, 0f, 0f, y, _w, bh + 4f);
                y += bh + 4f;
            }
            else
                _body.gameObject.SetActive(false);

            // Pooled labels left over from a longer earlier fill are hidden rather than destroyed.
            for (int i = li; i < _labels.Count; i++) _labels[i].gameObject.SetActive(false);
            for (int i = vi; i < _values.Count; i++) _values[i].gameObject.SetActive(false);
            // The list scrolls over the summed row heights plus a 6-unit margin and starts at the
            // top for each new item.
            _scroll.SetContentHeight(y + 6f);
            _scroll.ScrollTop();
        }

        #endregion

        #region Tick

        public void Tick(float dt, Component owner)
        {
            float target = _want ? 1f : 0f;
            // The step is dt / 0.18, so a full fade takes 0.18 time units of dt; with dt = 0.06 it
            // takes three calls.
            if (_k != target) _k = Mathf.MoveTowards(_k, target, dt / 0.18f);
            bool on = _k > 0f;
            if (_card.gameObject.activeSelf != on) _card.gameObject.SetActive(on);
            if (!on)
                return;
            // Quadratic ease-out of the fade: _k = 0.5 gives an alpha of 0.75.
            float t = 1f - (1f - _k) * (1f - _k);
            if (_group.alpha != t) _group.alpha = t;
            // A card that is fading out no longer blocks raycasts.
            _group.blocksRaycasts = _want;
            if (_want)
                _again.SetEnabled(_canAgain());
            if (_want) _scroll.Tick(owner);
        }

        #endregion
    }
}
