/*
 * Shows the local player's carry weight against the maximum in one of four looks chosen by the
 * preference variant: a pill panel, a card with a fill bar, a radial ring, or text with no panel.
 * The constructor builds every image and the label once under a single root. Tick runs each frame,
 * reads the inventory and preferences, and folds everything that affects appearance into one
 * integer signature. Layout toggles and positions the pieces, and it runs only when that signature
 * differs from the last one. Tick's return value tells the caller whether the weight needs
 * attention right now.
 */
using LanlaNia.Components;
using LanlaNia.Core;
using LanlaNia.Theme;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace LanlaNia.Hud
{
    // Carry weight as pill, ring, card or bare text. Every shape is built once and switched on or off;
    // layout reruns only when the signature changes.
    public sealed class WeightView
    {
        private static readonly Color Amber = Palette.Hex(0xE0B53F);
        private readonly RectTransform _root;
        private readonly Image _panel, _disc, _arc, _icon, _track, _fill;
        private readonly TextMeshProUGUI _text;
        private readonly Sprite _pill, _card;
        private bool _shown;
        /// <summary>
        /// Last weight, maximum and signature seen by Tick; starting at -1 makes the first reading
        /// normally count as a change, which runs Layout and opens the three-second window.
        /// </summary>
        private int _w = -1, _max = -1, _sig = -1;
        /// <summary>
        /// Unscaled time of the last weight or maximum change; -10 keeps the three-second window
        /// closed until a change is recorded.
        /// </summary>
        private float _changedAt = -10f;

        public RectTransform Root => _root;
        public bool Shown => _shown;

        public const float PillH = 32f;

        public WeightView(RectTransform layer)
        {
            _root = Ui.Place(Ui.Node(layer, "weight"), 0f, 0.5f, 24f, 0f, 120f, PillH);
            _pill = Skin.Sliced(32, Styles.Pill);
            _card = Skin.Sliced(44, Styles.Card);
            _panel = Ui.Panel(_root, _pill, Styles.Pill, false);
            _disc = Ui.Icon(_root, "disc", Skin.Circle(144, Disc.Scaled(2f)), Color.white, 0f, 1f, 0f, 0f, RingD);
            // The ring is a filled disc plus a 6-unit outlined circle used as a Radial360 fill;
            // fillOrigin 2 is Top, so the arc grows from the top and starts empty.
            _arc = Ui.Icon(_root, "arc", Skin.Circle(144, new BoxStyle(0f, Palette.Clear, Color.white, 6f)), Color.white, 0f, 1f, 0f, 0f, RingD);
            _arc.type = Image.Type.Filled; _arc.fillMethod = Image.FillMethod.Radial360; _arc.fillOrigin = 2; _arc.fillAmount = 0f;
            _track = Ui.Icon(_root, "track", Skin.Sliced(6, Track), Color.white, 0f, 1f, 0f, 0f, 6f);
            _fill = Ui.Icon(_root, "fill", Skin.Sliced(6, Fill), Color.white, 0f, 1f, 0f, 0f, 6f);
            _icon = Ui.Icon(_root, "icon", Icons.Get("weight"), Palette.Parchment, 0f, 1f, 0f, 0f, IconSize);
            _icon.preserveAspect = true;
            TextStyle lbl = TextStyles.ChipValue;
            _text = Ui.Label(_root, "t", lbl, 0f, 0f, lbl.Baseline(1.3f), 120f, TextAlignmentOptions.TopLeft);
            // The whole layer starts hidden; Tick toggles only this view's own root, not the
            // layer.
            layer.gameObject.SetActive(false);
        }

        // Warning colours over the limit and close to it, otherwise the accent.
        private static Color State(Prefs.Elem e, float ratio, bool warn, bool flash)
        {
            // Over the limit with warnings on, the colour alternates between full Blood and Blood
            // mixed 35% toward white as flash flips. From 0.85 up to exactly 1.0 it is Amber, so
            // 255/300 already warns.
            if (warn && ratio > 1f) return flash ? Palette.Blood : Color.Lerp(Palette.Blood, Color.white, 0.35f);
            if (warn && ratio >= 0.85f) return Amber;
            // With warnings off or below 85%, the element's own accent wins if it has one, else
            // Gold.
            return e.TryAccent(out Color g) ? g : Palette.Gold;
        }

        // True while the load is heavy or changed in the last three seconds.
        public bool Tick(Player player)
        {
            Prefs.Elem e = Prefs.Weight;
            Inventory inv = player ? player.GetInventory() : null;
            if (inv == null)
            {
                if (_shown) { _shown = false; _root.gameObject.SetActive(false); }
                return false;
            }
            // Reappearing resets the signature so Layout reruns even if nothing changed while
            // hidden.
            if (!_shown) { _shown = true; _sig = -1; _root.gameObject.SetActive(true); }

            // Both values are rounded up, so 12.1 reads as 13; text, ratio and signature all use
            // these integers.
            int w = Mathf.CeilToInt(inv.GetTotalWeight());
            int max = Mathf.CeilToInt(player.GetMaxCarryWeight());
            int look = e.Variant.Value;
            int read = e.Readout.Value;
            bool icon = e.KeyShow.Value;
            bool warn = e.Ticks.Value;
            int thick = Mathf.RoundToInt(e.Thick.Value);
            int fixedLen = Mathf.RoundToInt(e.Fixed.Value);
            // sin(10t) has a period of about 0.63 s, so while overweight flash flips about every
            // 0.31 s, and because it feeds the signature, Layout reruns at each flip.
            bool flash = warn && w > max && Mathf.Sin(Time.time * 10f) > 0f;
            // Packs variant, readout, flags, thickness, fixed length and flash by successive
            // multiply-and-add, then mixes in hashes of the accent and language stamp plus both
            // weights; int arithmetic is unchecked by default, so large values wrap instead of
            // throwing, and only equality with _sig matters.
            int sig = look * 4 + read;
            sig = (sig * 2 + (icon ? 1 : 0)) * 2 + (warn ? 1 : 0);
            sig = sig * 64 + thick;
            sig = sig * 1024 + fixedLen;
            sig = sig * 2 + (flash ? 1 : 0);
            sig = sig * 31 + (e.AccentS.Value.GetHashCode() & 0xFFFF);
            sig = sig * 31 + (Loc.Stamp != null ? Loc.Stamp.GetHashCode() : 0);
            sig = sig * 31 + w;
            sig = sig * 31 + max;
            // Only a change in the rounded weight or maximum restarts the three-second window;
            // preference or flash changes do not.
            if (w != _w || max != _max)
            {
                _w = w; _max = max; _changedAt = Time.unscaledTime;
            }
            if (sig != _sig) { _sig = sig; Layout(e, w, max, look, read, icon, warn, thick, fixedLen, flash); }
            float ratio = max > 0 ? (float)w / max : 0f;
            // E.g. 260/300 is 0.867, so this stays true; 100/300 is true only for three seconds
            // after a change. A zero maximum gives ratio 0.
            return ratio >= 0.85f || Time.unscaledTime - _changedAt < 3f;
        }

        private void Layout(Prefs.Elem e, int w, int max, int look, int read, bool icon, bool warn, int thick, int fixedLen, bool flash)
        {
            // Variant 0, or any value outside 1-3, falls through to the pill layout at the end.
            bool ring = look == 2, card = look == 1, none = look == 3;
            TextStyle lbl = TextStyles.ChipValue;
            float ratio = max > 0 ? (float)w / max : 0f;
            // Readout 2 gives a whole percent, 1 the weight alone, 0 weight/max such as 270/300,
            // and anything else an empty string, which makes tw 0 and drops the icon gap.
            string s = read == 2 ? Mathf.RoundToInt(ratio * 100f).ToString() + "%"
                     : read == 1 ? w.ToString()
                     : read == 0 ? w.ToString() + "/" + max.ToString() : "";
            Color g = State(e, ratio, warn, flash);
            _text.text = s; _text.color = g;
            _icon.color = warn && ratio >= 0.85f ? g : Palette.Parchment;
            _panel.gameObject.SetActive(!ring && !none);
            _disc.gameObject.SetActive(ring); _arc.gameObject.SetActive(ring);
            _track.gameObject.SetActive(card); _fill.gameObject.SetActive(card);
            _icon.gameObject.SetActive(icon);
            // tw is the measured width rounded up plus 2 units of slack, or 0 when there is no
            // text.
            float tw = s.Length == 0 ? 0f : Mathf.Ceil(Ui.Measure(_text, s).x) + 2f;
            float view = lbl.Baseline(1.3f);
            if (ring)
            {
                // The fill is clamped, so an overloaded ring simply reads full.
                _arc.fillAmount = Mathf.Clamp01(ratio); _arc.color = g;
                _root.sizeDelta = new Vector2(RingD, RingD);
                bool two = icon && tw > 0f;     // one row is centred, two stack
                // With RingD 72 and IconSize 16, a lone icon sits centred at (28, -28); with text
                // as well it moves up to y -9, and the text drops to the centred slot below it.
                _icon.rectTransform.anchoredPosition = new Vector2((RingD - IconSize) * 0.5f, -(two ? 9f : (RingD - IconSize) * 0.5f));
                _text.alignment = TextAlignmentOptions.Top;
                _text.rectTransform.sizeDelta = new Vector2(RingD, _text.rectTransform.sizeDelta.y);
                _text.rectTransform.anchoredPosition = new Vector2(0f, -((two ? (RingD - IconSize) * 0.5f : (RingD - lbl.Size * 1.3f) * 0.5f) + view - lbl.Asc * lbl.Size));
                return;
            }
            if (card)
            {
                // Card grows with thickness; a fixed length sets its width, 0 keeps the default.
                float h = CardH + Mathf.Max(0, thick - 6);
                // E.g. thick 10 gives height 48 and a 10-tall bar at fillY 26; thick 0 keeps
                // height 44 with a 6-unit bar. With no fixed length the card is 168 wide and its
                // track 144.
                float cw = fixedLen > 0 ? fixedLen : 168f;
                int th = thick > 0 ? thick : 6;
                float fillY = h - Pad - th;
                _panel.sprite = _card;
                _root.sizeDelta = new Vector2(cw, h);
                _icon.rectTransform.anchoredPosition = new Vector2(Pad, -9f);
                _text.alignment = TextAlignmentOptions.TopRight;
                _text.rectTransform.sizeDelta = new Vector2(cw - Pad * 2f - (icon ? IconSize + 6f : 0f), _text.rectTransform.sizeDelta.y);
                _text.rectTransform.anchoredPosition = new Vector2(cw - Pad - _text.rectTransform.sizeDelta.x, -(6f + view - lbl.Asc * lbl.Size));
                _track.rectTransform.anchoredPosition = new Vector2(Pad, -fillY);
                _track.rectTransform.sizeDelta = new Vector2(cw - Pad * 2f, th);
                _fill.rectTransform.anchoredPosition = new Vector2(Pad, -fillY);
                // Fill width is the inner width times the clamped ratio, rounded; 150/300 on a 168
                // card gives 72.
                _fill.rectTransform.sizeDelta = new Vector2(Mathf.Round((cw - Pad * 2f) * Mathf.Clamp01(ratio)), th);
                _fill.color = g;
                return;
            }
            // Pill and bare text share the geometry; bare text drops the padding.
            float x0 = none ? 0f : Pad;
            // x0 moves left to right: 12 padding (0 for bare text), then the 16 icon, plus a 6 gap
            // only when text follows.
            float h0 = PillH;
            _panel.sprite = _pill;
            if (icon)
            {
                _icon.rectTransform.anchoredPosition = new Vector2(x0, -(h0 - IconSize) * 0.5f);
                x0 += IconSize + (tw > 0f ? 6f : 0f);
            }
            _text.alignment = TextAlignmentOptions.TopLeft;
            _text.rectTransform.sizeDelta = new Vector2(tw + 4f, _text.rectTransform.sizeDelta.y);
            _text.rectTransform.anchoredPosition = new Vector2(x0, -((h0 - lbl.Size * 1.3f) * 0.5f + view - lbl.Asc * lbl.Size));
            // E.g. icon with 40-wide text: 12 + 16 + 6 + 40 + 12 = 86; never narrower than the 32
            // height.
            _root.sizeDelta = new Vector2(Mathf.Max(PillH, x0 + tw + (none ? 0f : Pad)), h0);
        }

        private static readonly BoxStyle Disc = new BoxStyle(0f, Palette.Rgba(14, 11, 9, 0.72f), Palette.Rgba(214, 178, 110, 0.28f), 1.5f);
        private static readonly BoxStyle Track = new BoxStyle(3f, Palette.Rgba(255, 255, 255, 0.10f), Palette.Clear, 0f);
        private static readonly BoxStyle Fill = new BoxStyle(3f, Color.white, Palette.Clear, 0f);

        private const float CardH = 44f, RingD = 72f, Pad = 12f, IconSize = 16f;
    }
}
