/*
 * Mirrors each game enchant-table list element into a custom row view, and each game tab button
 * into a rail tab. Bind looks up the element's named labels, input, images and buttons. Sync
 * copies their text, icon, rarity colour, selection and quantity into the row's own widgets,
 * writing only values that changed. Tick runs Sync whenever the row is Dirty or the rarity
 * settings change, then plays the entrance fade and eases hover and selection. Clicks are passed
 * back to the element's buttons through El.Clicked, and the static ByElement map links element
 * instance IDs to rows.
 */
using LanlaNia.Components;
using LanlaNia.Core;
using LanlaNia.Theme;
using System;
using System.Collections.Generic;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace LanlaNia.Mods.EnchantTable
{
    /// <summary>
    /// One row, built once and then re-pointed at elements through Bind and Release, so a list can
    /// recycle its rows.
    /// </summary>
    internal sealed class RowView
    {
        /// <summary>
        /// Row height; slots are centred on it, so a 40px slot sits at y = (54 - 40) / 2 = 7 and a
        /// 44px slot at y = 5.
        /// </summary>
        public const float H = 54f;
        /// <summary>
        /// Pill button sprites, static so every row shares them; the first EnsureQty call in any
        /// row builds both.
        /// </summary>
        private static Sprite _qOff;
        private static Sprite _qOn;
        /// <summary>
        /// One pill button: K is its eased hover amount from 0 to 1, and Can gates both its click
        /// and its dimming.
        /// </summary>
        private sealed class QBtn
        {
            public RectTransform Root; public Image Bg; public Image Icon;
            public CanvasGroup Group; public bool Hover; public float K; public bool Can = true;
        }

        public readonly RectTransform Root;
        public Component Element;
        /// <summary>
        /// True makes the next Tick call Sync; Bind sets it, and so does Tick when the rarity look
        /// key changes.
        /// </summary>
        public bool Dirty = true;
        public bool Shown;            // active in the list
        public float Appear;          // entrance progress, 0..1
        public float Delay;           // seconds to wait before starting

        private readonly float _w;
        private readonly Image _bg, _frame, _icon, _ring, _grad;
        private Image _badge, _tick;
        private readonly TextMeshProUGUI _name, _total;
        private TextMeshProUGUI _count;            // the number IN the pill
        private RectTransform _qty;                // quantity controls
        private QBtn _qMinus, _qPlus, _qMax, _qReset;
        private float _qtyW;
        private readonly float _fs;                // slot size
        private readonly CanvasGroup _group;
        private readonly Sprite _idle, _hover, _on;
        /// <summary>
        /// LookKey as of the last Sync; Tick compares it with the current settings to know when to
        /// restyle.
        /// </summary>
        private int _look = -1;

        // the original's elements, by reflection
        private Lbl _eName, _eTotal;
        private Inp _eSel;
        private Image _eIcon, _eMagic;
        private GameObject _eSelBg;
        private Button _eMain, _eUp, _eDown;
        private Component _tooltip, _itemTooltip;
        private bool _readOnly;

        private bool _hovered;
        private float _onEased, _hoverEased;       // 0..1
        /// <summary>
        /// Values last written to the labels, so Sync skips unchanged writes; Bind resets them to
        /// null to force a full rewrite.
        /// </summary>
        private string _lastName, _lastTotal, _lastCount;
        /// <summary>
        /// A red of -1 never comes from a real colour, so the first Sync always writes the name
        /// colour.
        /// </summary>
        private Color _lastNameColor = new Color(-1, 0, 0, 0);
        private bool _sel, _locked, _showQty;

        // Reused for text tooltips.
        private readonly Tip _tip = new Tip();
        /// <summary>
        /// Chooses the 44px slot over the 40px one, which shifts the text column and the pill.
        /// </summary>
        private readonly bool _feature;   // feature-card layout

        public Color Rarity { get; private set; } = Palette.Brass;
        public bool Selected { get { return _sel; } }
        /// <summary>What's drawn in the icon box.</summary>
        public Sprite IconSprite { get { return _icon.enabled ? _icon.sprite : null; } }
        /// <summary>The row's name (rarity colour tag removed).</summary>
        public string NameText { get { return _name.text; } }

        /// <summary>
        /// Keyed by the bound element's GetInstanceID; Bind and Release keep it in step, so each
        /// element maps to the row currently showing it.
        /// </summary>
        public static readonly Dictionary<int, RowView> ByElement = new Dictionary<int, RowView>(128);

        public RowView(Transform parent, float w, bool feature)
        {
            _w = w;
            _feature = feature;
            Root = Ui.TL(parent, "row", 0, 0, w, H);
            // Its own alpha, so the whole row (with its name and count) can fade.
            _group = Root.gameObject.AddComponent<CanvasGroup>();

            _idle = Skin.Sliced(48, Kit.RowIdle);
            _hover = Skin.Sliced(48, Kit.RowHover);
            _on = Skin.Sliced(48, Kit.RowOn);

            _bg = Ui.Skinned(Root, _idle);
            _bg.raycastTarget = true;

            // A base slot: 40px (44 for the feature card).
            float s = feature ? 44f : 40f;
            // Vertical offset that centres the slot, e.g. 7 for a 40px slot.
            float iy = (H - s) * 0.5f;
            _frame = Ui.Img(Ui.TL(Root, "frame", 12, iy, s, s), Skin.Box(40, 40, Styles.SlotHas), Color.white);
            _frame.raycastTarget = false;

            // The gradient goes under the frame, so only its border shows around it.
            _grad = Ui.Img(Ui.TL(Root, "grad", 12 + 1, iy + 1, s - 2, s - 2), Slot.RarSprite((int)s), Color.white);
            _grad.raycastTarget = false;
            _grad.enabled = false;

            // The colour ring comes AFTER the frame, so it's drawn over the frame's
            // border and around the icon: that line is the rarity, and the icon shows.
            _ring = Ui.Img(Ui.TL(Root, "ring", 12, iy, s, s),
                           Skin.Sliced(24, new BoxStyle(9f, Palette.Clear, Color.white, 1.5f)), Palette.Brass);
            _ring.type = Image.Type.Sliced;
            _ring.raycastTarget = false;

            // The 30px icon is centred in the slot: for s = 40 it sits at 12 + 5 = 17 across and 7
            // + 5 = 12 down.
            _icon = Ui.Img(Ui.TL(Root, "icon", 12 + (s - 30) * 0.5f, iy + (s - 30) * 0.5f, 30, 30),
                           null, Color.white);
            _icon.preserveAspect = true;
            _icon.raycastTarget = false;
            _fs = s;

            // Text column start: 12 + 40 + 12 = 64 for a normal row; Sync later recomputes the
            // name width from the total's presence.
            float tx = 12 + s + 12f;
            _name = Kit.Label(Root, "name", Kit.Name, tx, 0, w - tx - 110f, H, TextAlignmentOptions.MidlineLeft);
            _name.richText = true;
            // The total is a 56px column ending 12px from the right edge.
            _total = Kit.Label(Root, "total", Kit.Small, w - 12 - 56, 0, 56, H, TextAlignmentOptions.MidlineRight);
            _total.richText = true;

            // Enter and exit only set _hovered, which Tick reads; a left click goes through Press
            // and its guards.
            var h = Root.gameObject.AddComponent<UIInputHandler>();
            h.m_onPointerEnter = delegate (UIInputHandler x) { _hovered = true; };
            h.m_onPointerExit = delegate (UIInputHandler x) { _hovered = false; };
            h.m_onLeftClick = delegate (UIInputHandler x) { Press(); };
            // TipFor is called when the tooltip is needed, so it reflects the element as it is at
            // that moment.
            Tooltip.Bind(h, Root, TipFor);
        }

        /// <summary>
        /// Built lazily the first time Sync sees the row selected; for s = 40 the badge sits at x
        /// 41, y 3, overlapping the slot's top-right corner.
        /// </summary>
        private void EnsureBadge()
        {
            if (_badge) return;
            float s = _fs;
            float y = (H - s) * 0.5f;
            // Half on, half off the slot's corner.
            _badge = Ui.Img(Ui.TL(Root, "badge", 12 + s - 11, y - 4, 16, 16),
                            Skin.Circle(16, new BoxStyle(8f, Palette.Gold, Palette.Hex(0x3A2B0E, 1f), 1f)), Color.white);
            _badge.raycastTarget = false;
            _tick = Ui.Img(Ui.TL(_badge.rectTransform, "t", 3, 3, 10, 10), Icons.Get("check"), Palette.Hex(0x2A1F0A, 1f));
            _tick.preserveAspect = true;
            _tick.raycastTarget = false;
        }

        #region Quantity pill

        /// <summary>
        /// Builds the quantity pill once, and only when Sync finds the element's quantity input
        /// active.
        /// </summary>
        private void EnsureQty()
        {
            if (_qty) return;
            if (!_qOff)
            {
                _qOff = Skin.Sliced(24, new BoxStyle(12, new Color(0, 0, 0, 0.40f),
                    Palette.Rgba(214, 178, 110, 0.40f), 1f));
                _qOn = Skin.Sliced(24, new BoxStyle(12, new Color(217 / 255f, 183 / 255f, 109 / 255f, 0.26f),
                    Palette.Rgba(230, 199, 124, 0.95f), 1.5f));
            }

            const float padR = 16f, gap = 4f;
            string mx = Loc.QtyMax;
            // MAX width grows with the localized label: a 3-character label gives ceil(22.5) + 16
            // = 39, and the whole pill is 90 + 39 + 4 + 24 = 157.
            float maxW = Mathf.Max(34f, Mathf.Ceil(mx.Length * 7.5f) + padR);
            const float bw = 24f;
            _qtyW = 90f + maxW + gap + bw;

            // Next to the icon, where the name sits.
            float px = 12f + _fs + 14f;
            _qty = Ui.TL(Root, "qty", px, 15f, _qtyW, 24f);

            // − / the count / + / MAX, ✕ last.
            _qMinus = Step(_qty, "minus", "minus", 0f, 24f, delegate { Nudge(false); });

            _count = Kit.Label(_qty, "n", Kit.Chip, 24, 0, 36, 24f, TextAlignmentOptions.Midline);
            // Seeds the count from the last mirrored value; right after Bind that is null, so it
            // starts empty.
            _count.text = _lastCount ?? "";

            _qPlus = Step(_qty, "plus", "plus", 60f, 24f, delegate { Nudge(true); });
            _qMax = Step(_qty, "max", null, 90f, maxW, MaxQty);

            var mt = Kit.Label(_qMax.Root, "t", Kit.Cap, 0, 0, maxW, 24, TextAlignmentOptions.Midline);
            mt.text = mx;
            mt.characterSpacing = 0f;
            mt.color = Palette.Gold;

            _qReset = Step(_qty, "reset", "reset", 90f + maxW + gap, 24f, ResetQty);
        }

        /// <summary>
        /// Builds one pill button; its click runs act only while Can is true, which Sync updates
        /// each pass.
        /// </summary>
        private QBtn Step(RectTransform parent, string name, string icon, float x, float w,
                          Action act)
        {
            var b = new QBtn();
            b.Root = Ui.TL(parent, name, x, 0, w, 24f);
            b.Group = b.Root.gameObject.AddComponent<CanvasGroup>();
            b.Bg = Ui.Skinned(b.Root, _qOff, 0, true);
            b.Bg.raycastTarget = true;
            if (icon != null)
            {
                b.Icon = Ui.Img(Ui.TL(b.Root, "i", (w - 12) * 0.5f, 6f, 12f, 12f),
                                Icons.Get(icon), Palette.Gold);
                b.Icon.preserveAspect = true;
                b.Icon.raycastTarget = false;
            }
            var li = b.Root.gameObject.AddComponent<UIInputHandler>();
            li.m_onPointerEnter = delegate (UIInputHandler h) { b.Hover = true; };
            li.m_onPointerExit = delegate (UIInputHandler h) { b.Hover = false; };
            li.m_onLeftClick = delegate (UIInputHandler h) { if (b.Can) act(); };
            return b;
        }

        private void TickQty(float dt)
        {
            QVis(_qMinus, dt);
            QVis(_qPlus, dt);
            QVis(_qMax, dt);
            QVis(_qReset, dt);
        }

        /// <summary>
        /// Eases K toward 1 while hovered and enabled, swapping to the lit sprite past 0.5 and
        /// growing up to 1.06× scale; a disabled button sits at 0.35 alpha.
        /// </summary>
        private static void QVis(QBtn b, float dt)
        {
            float target = (b.Hover && b.Can) ? 1f : 0f;
            // Once K has reached its target, scale and sprite are left alone.
            if (b.K != target)
            {
                b.K = Kit.Ease(b.K, target, 18f, dt);
                Sprite want = b.K > 0.5f ? _qOn : _qOff;
                if (b.Bg.sprite != want) b.Bg.sprite = want;
                b.Root.localScale = Vector3.one * (1f + 0.06f * b.K);
            }
            // Disabled: the whole thing dims.
            float wash = b.Can ? 1f : 0.35f;
            if (b.Group.alpha != wash) b.Group.alpha = wash;
        }

        /// <summary>MAX asks the table for the whole stack.</summary>
        private void MaxQty()
        {
            // Needs a writable row, a quantity input and a shown total.
            if (_readOnly || !_eSel || string.IsNullOrEmpty(_lastTotal)) return;
            string digits = "";
            // Keeps only the digits of the shown total, so "x 1,250" becomes "1250"; with no
            // digits nothing is sent.
            for (int i = 0; i < _lastTotal.Length; i++)
                if (_lastTotal[i] >= '0' && _lastTotal[i] <= '9') digits += _lastTotal[i];
            if (digits.Length == 0) return;
            El.Clicked(delegate
            {
                // The text is set and then OnEndEdit is raised with it, so the element handles it
                // as if the user had typed it.
                _eSel.Text = digits;
                _eSel.OnEndEdit?.Invoke(digits);
            });
        }

        /// <summary>✕: back to nothing.</summary>
        private void ResetQty()
        {
            // Clears the input and raises OnEndEdit with an empty string inside El.Clicked.
            if (_readOnly || !_eSel) return;
            El.Clicked(delegate
            {
                _eSel.Text = "";
                _eSel.OnEndEdit?.Invoke("");
            });
        }

        private void Nudge(bool up)
        {
            if (_readOnly || _eMain == null) return;
            // Up always uses the element's up button; down is only possible on a selected row.
            Button b = up ? _eUp : (_sel ? _eDown : null);
            if (b == null || (!up && !b.interactable)) return;
            // StepKeys.Mult clicks at once; going down stops once the vanilla button greys out.
            int times = StepKeys.Mult;
            El.Clicked(delegate
            {
                for (int i = 0; i < times; i++)
                {
                    if (!up && !b.interactable) break;
                    b.onClick.Invoke();
                }
            });
        }

        #endregion

        #region Bind

        public void Bind(Component el)
        {
            // Drops the old element's map entry before replacing it, so a recycled row leaves no
            // stale key behind.
            if (Element) ByElement.Remove(Element.GetInstanceID());
            Element = el;
            Dirty = true;
            // A null element leaves the row unbound and unmapped; Sync then returns at once.
            if (!el) return;
            ByElement[el.GetInstanceID()] = this;
            _eName = Lbl.Field(el, "ItemName");
            _eTotal = Lbl.Field(el, "ItemTotalQuantity");
            _eSel = Inp.Field(el, "ItemSelectedQuantity");
            _eIcon = El.Get<Image>(el, "ItemIcon");
            _eMagic = El.Get<Image>(el, "MagicBG");
            _eSelBg = El.Get<GameObject>(el, "SelectedBackground");
            _eMain = El.Get<Button>(el, "MainButton");
            _eUp = El.Get<Button>(el, "QuantityUpButton");
            _eDown = El.Get<Button>(el, "QuantityDownButton");
            _tooltip = El.Get<Component>(el, "Tooltip");
            _itemTooltip = El.Get<Component>(el, "ItemTooltip");
            // A read-only element disables Press, the pill and every quantity action.
            _readOnly = El.Flag(el, "ReadOnly");
            _lastName = _lastTotal = _lastCount = null;
        }

        public void Release()
        {
            if (Element) ByElement.Remove(Element.GetInstanceID());
            Element = null;
        }

        /// <summary>
        /// Prefers the element's text tooltip, reusing _tip; otherwise falls back to the item's own
        /// tip, or null when there is no item.
        /// </summary>
        private Tip TipFor()
        {
            var tt = (_tooltip ? _tooltip : _itemTooltip) as UITooltip;
            if (tt && !string.IsNullOrEmpty(tt.m_text)) return Inv.Tips.FromText(_tip, tt.m_topic, tt.m_text);
            ItemDrop.ItemData item = El.ItemOf(Element);
            return item == null ? null : Inv.Tips.ForItem(item);
        }

        /// <summary>
        /// A row that is read-only, locked, showing its pill, or whose main button is disabled
        /// ignores clicks.
        /// </summary>
        private void Press()
        {
            if (_readOnly || _locked || _showQty || _eMain == null || !_eMain.interactable)
                return;
            El.Clicked(delegate { _eMain.onClick.Invoke(); });
        }

        #endregion

        /// <summary>Mirrors the element. Text and colour only write when they CHANGED.</summary>
        public void Sync()
        {
            // Cleared before the null check, so an unbound row is not re-synced every frame.
            Dirty = false;
            if (Element == null) return;  // an empty slot: nothing behind it
            // The element's name with markup and the rarity tag removed.
            string n = _eName ? EpicLoot.StripRarity(Kit.Plain(_eName.Text)) : "";
            if (n != _lastName) { _lastName = n; _name.text = n; }
            Color nc = _eName ? Kit.NameColor(_eName.Color) : Palette.Parchment;
            if (nc != _lastNameColor) { _lastNameColor = nc; _name.color = nc; }
            Sprite spr = (_eIcon && _eIcon.enabled) ? _eIcon.sprite : null;
            if (_icon.sprite != spr) _icon.sprite = spr;
            if (_icon.enabled != (spr != null)) _icon.enabled = (spr != null);

            // The magic sprite when it's showing, the NAME colour otherwise, so an
            // item EpicLoot doesn't render rarity on still gets one.
            bool magic = _eMagic && _eMagic.enabled;
            Color c = magic ? _eMagic.color : Kit.TagColor(_eName);
            // Any channel under 0.98 counts as tinted, so a name coloured (0.6, 0.8, 1) gets a
            // rarity while a white name keeps Brass.
            if (!magic && (c.r < 0.98f || c.g < 0.98f || c.b < 0.98f)) magic = true;
            Rarity = magic ? new Color(c.r, c.g, c.b, 1f) : Palette.Brass;

            // Outline style tints the ring at 0.85 alpha; otherwise the ring stays a faint brass
            // and the gradient carries the colour.
            bool outline = Plugin.RarityLook.Value == Plugin.RarityStyle.Outline;
            // Stored so that Tick restyles the row when either rarity setting changes.
            _look = LookKey();
            _ring.color = (magic && outline)
                ? new Color(Rarity.r, Rarity.g, Rarity.b, 0.85f)
                : Palette.Rgba(214, 178, 110, 0.25f);
            if (_grad.enabled != (magic && !outline)) _grad.enabled = magic && !outline;
            if (magic && !outline)
                _grad.color = new Vector4(Rarity.r, Rarity.g, Rarity.b, Slot.RarAlpha);

            // The total, beside the name; empty while the element hides it.
            string t = (_eTotal && _eTotal.gameObject.activeSelf) ? Kit.Plain(_eTotal.Text) : "";
            if (t != _lastTotal) { _lastTotal = t; _total.text = t; }

            // The pill is shown only while the element's quantity input is active and the row is
            // writable.
            _showQty = _eSel && _eSel.gameObject.activeSelf && !_readOnly;
            if (_showQty) EnsureQty();
            if (_qty && _qty.gameObject.activeSelf != _showQty) _qty.gameObject.SetActive(_showQty);
            if (_showQty)
            {
                if (_eSel.Text != _lastCount) { _lastCount = _eSel.Text; _count.text = _lastCount; }
            }

            // Selection is read from whether the element's selected background is active.
            _sel = _eSelBg && _eSelBg.activeSelf;
            // The vanilla main button is off: the row is locked, so our controls
            // step out of the way.
            _locked = _eMain && !_eMain.interactable;

            // Enables each pill button: minus needs selection and an interactable down button,
            // plus and MAX need an interactable up button, and reset needs selection, all only
            // while unlocked.
            if (_qty)
            {
                bool hasUp = !_locked && _eUp && _eUp.interactable;
                _qMinus.Can = !_locked && _sel && _eDown && _eDown.interactable;
                _qPlus.Can = hasUp;
                _qMax.Can = hasUp;
                _qReset.Can = !_locked && _sel;
            }

            if (_sel) EnsureBadge();
            if (_badge && _badge.gameObject.activeSelf != _sel) _badge.gameObject.SetActive(_sel);
            // The name and the pill share the same place, so exactly one of them is active.
            if (_name.gameObject.activeSelf == _showQty) _name.gameObject.SetActive(!_showQty);
            // Name width, e.g. a 400px normal row with a total: 400 - 12 - 40 - 12 - 12 - 70 =
            // 254; without a total it is 318.
            float nw = _w - 12f - (_feature ? 44f : 40f) - 12f - 12f
                       - (_lastTotal.Length > 0 ? 70f : 6f);
            if (_name.rectTransform.sizeDelta.x != nw)
                _name.rectTransform.sizeDelta = new Vector2(nw, H);
        }

        private static int LookKey()
        {
            // Packs style and the hide flag into one number: style 1 with names hidden gives 3,
            // with them shown gives 2.
            return ((int)Plugin.RarityLook.Value) * 2 + (Plugin.HideRarityNames.Value ? 1 : 0);
        }

        /// <summary>
        /// Sync runs first so the entrance and the hover effects use current state.
        /// </summary>
        public void Tick(float dt)
        {
            if (_look != LookKey()) Dirty = true;
            if (Dirty) Sync();

            // The entrance: a fade-in after the delay. The scale stays exactly 1.
            if (Appear < 1f)
            {
                // While delayed, the row stays invisible and returns early, so neither pill nor
                // hover animate.
                if (Delay > 0f)
                {
                    Delay -= dt;
                    _group.alpha = 0f;
                    return;
                }
                // Reaches 1 in 0.2 s at 5 per second; the ease-out k gives alpha 0.75 at Appear
                // 0.5.
                Appear = Mathf.MoveTowards(Appear, 1f, dt * 5f);
                float k = 1f - (1f - Appear) * (1f - Appear);
                _group.alpha = k;
                Root.localScale = new Vector3(1f, 1f, 1f);
            }
            else if (_group.alpha != 1f)
            {
                _group.alpha = 1f;
            }

            if (_showQty && _qty) TickQty(dt);

            // Hover lights the row unless it's locked or showing its quantity;
            // a selected row stays lit.
            float hv = _hovered && !_locked && !_showQty ? 1f : 0f;
            float on = _sel ? 1f : 0f;
            bool changed = false;
            if (_hoverEased != hv) { _hoverEased = Kit.Ease(_hoverEased, hv, 16f, dt); changed = true; }
            if (_onEased != on) { _onEased = Kit.Ease(_onEased, on, 14f, dt); changed = true; }
            // Once both eased values have settled, nothing below is rewritten.
            if (!changed) return;

            // Selection wins over hover, and hover wins over idle, each switching past the halfway
            // point.
            Sprite want = _onEased > 0.5f ? _on : (_hoverEased > 0.5f ? _hover : _idle);
            if (_bg.sprite != want) _bg.sprite = want;
            // The frame is lit, the icon scaled.
            _frame.color = Color.Lerp(Color.white, new Color(1.10f, 1.05f, 0.90f, 1), _hoverEased);
            // The icon scales from 1 up to 1.13 when it is both fully hovered and selected.
            _icon.rectTransform.localScale = Vector3.one * (1f + 0.08f * _hoverEased + 0.05f * _onEased);
        }

        /// <summary>Places the row at offset y from the top.</summary>
        public void Place(float y)
        {
            // The anchored y is negated, so a larger offset moves the row further down.
            Root.anchoredPosition = new Vector2(0, -y);
        }

        /// <summary>Off-screen rows are deactivated; showing one restarts its entrance.</summary>
        public void SetShown(bool on)
        {
            // Repeat calls do nothing, so an already shown row does not replay its entrance.
            if (Shown == on) return;
            Shown = on;
            Root.gameObject.SetActive(on);
            // Reset to 0 so Tick fades the row in again, starting after whatever Delay is set.
            if (on) { Appear = 0f; _group.alpha = 0f; }
        }
    }

    // ===================================================================
    //  Rail: tabs mirroring the vanilla ones
    // ===================================================================

    internal sealed class RailTab
    {
        public const float W = 196, H = 62;
        public readonly RectTransform Root;
        public readonly Button Source;
        public readonly Image Icon;
        public readonly TextMeshProUGUI Label;
        public readonly Image Lock;             // shown while the tab is locked
        public readonly Image Disc;             // the icon's round backdrop
        private readonly GameObject _locked;    // the vanilla status's locked container
        public float On, Hover;
        public bool WasLocked;
        public bool Hovered;
        public bool Shown = true;
        private readonly Tip _tip = new Tip();
        /// <summary>
        /// -99 means the status gave no feature level; -1 means locked.
        /// </summary>
        public int FeatureLevel = -99;
        private readonly Text _srcText;
        private readonly TextMeshProUGUI _srcTmp;
        private readonly Image _srcIcon;
        private string _lastLabel;
        private Component _status;

        public RailTab(Transform parent, Button src, Action click)
        {
            Source = src;
            Root = Ui.TL(parent, "tab", 0, 0, W, H);
            // A transparent hit area: without a graphic the tab catches no pointer.
            Ui.Img(Root, null, Palette.Clear).raycastTarget = true;
            Disc = Ui.Img(Ui.TL(Root, "disc", 12, 11, 40, 40),
                          Skin.Circle(40, new BoxStyle(20f,
                              Palette.Rgba(52, 42, 33, 0.80f),
                              Palette.Rgba(24, 19, 15, 0.90f),
                              Palette.Rgba(214, 178, 110, 0.40f), 1.5f)), Color.white);
            Disc.raycastTarget = false;
            Icon = Ui.Img(Ui.TL(Root, "icon", 20, 19, 24, 24), null, Palette.Brass);
            Icon.preserveAspect = true;
            Icon.raycastTarget = false;
            Lock = Ui.Img(Ui.TL(Root, "lock", 166, 23, 16, 16), Icons.Get("lock"), Palette.Hex(0xD06A5A, 1f));
            Lock.preserveAspect = true;
            Lock.raycastTarget = false;
            Lock.enabled = false;
            Label = Kit.Label(Root, "l", TextStyle.SemiBold(14f, Palette.Linen, 0.6f), 64, 0, 98, H,
                              TextAlignmentOptions.MidlineLeft);
            Label.textWrappingMode = TextWrappingModes.Normal;
            Label.overflowMode = TextOverflowModes.Ellipsis;

            var h = Root.gameObject.AddComponent<UIInputHandler>();
            h.m_onPointerEnter = delegate (UIInputHandler x) { Hovered = true; };
            h.m_onPointerExit = delegate (UIInputHandler x) { Hovered = false; };
            h.m_onLeftClick = delegate (UIInputHandler x) { click(); };
            // The tooltip returns null for unlocked tabs, so only locked tabs show the locked
            // hint.
            Tooltip.Bind(h, Root, delegate
            {
                // Only a locked tab has a hint.
                return Locked ? Inv.Tips.Text(_tip, Label.text, Loc.TableLockedHint) : null;
            });

            // The TMP text is preferred over legacy Text; the icon comes from the child named
            // "Image", and the lock state from the status component's LockedContainer.
            if (src)
            {
                _srcTmp = src.GetComponentInChildren<TextMeshProUGUI>(true);
                _srcText = src.GetComponentInChildren<Text>(true);
                Transform im = src.transform.Find("Image");
                _srcIcon = im ? im.GetComponent<Image>() : null;
                var st = src.GetComponent(El.Status);
                _locked = st ? El.Get<GameObject>(st, "LockedContainer") : null;
                _status = st;
            }
        }

        /// <summary>
        /// Without a source button the tab keeps its current look.
        /// </summary>
        public void Sync()
        {
            if (!Source) return;
            string s = _srcTmp ? _srcTmp.text : (_srcText ? _srcText.text : "");
            s = Kit.Plain(s);
            // The label is written only when its plain text changes.
            if (s != _lastLabel) { _lastLabel = s; Label.text = s; }
            if (_srcIcon && Icon.sprite != _srcIcon.sprite) Icon.sprite = _srcIcon.sprite;
            // The vanilla status's feature level decides when it's known;
            // otherwise its locked container does.
            FeatureLevel = _status ? El.FeatureLevel(_status) : -99;
            // A feature level of 3 means unlocked and -1 means locked; at -99 the locked container
            // being active decides.
            bool lck = FeatureLevel != -99
                ? FeatureLevel == -1
                : (_locked && _locked.activeSelf);
            if (Lock.enabled != lck) Lock.enabled = lck;
        }

        /// <summary>Whether the lock icon is shown.</summary>
        public bool Locked { get { return Lock.enabled; } }
    }
}
