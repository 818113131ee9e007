using TMPro;
using UnityEngine;
using UnityEngine.UI;
using Shadow = LanlaNia.Theme.Shadow;
using LanlaNia.Components;
using LanlaNia.Core;
using LanlaNia.Theme;

namespace LanlaNia.Mods.EnchantTable
{
    /// <summary>
    /// The grimoire's own vocabulary of sub-surfaces and type roles: text
    /// styles, box styles and small helpers shared by the table's parts.
    /// </summary>
    internal static class Kit
    {
        /// <summary>
        /// Each style is built on first use and then reused.
        /// </summary>
        public static TextStyle Cap   => _cap   ?? (_cap   = TextStyle.SemiBold(11, Palette.Brass, 2.4f));
        public static TextStyle Name  => _name  ?? (_name  = TextStyle.Medium(14, Palette.Parchment));
        public static TextStyle Small => _small ?? (_small = TextStyle.Body(12, Palette.Linen));
        public static TextStyle Muted => _muted ?? (_muted = TextStyle.Body(12, Palette.Ash));
        public static TextStyle Body  => _body  ?? (_body  = TextStyle.Body(13, Palette.Linen));
        public static TextStyle Chip  => _chip  ?? (_chip  = TextStyle.Medium(13, Palette.Parchment));

        static TextStyle _cap, _name, _small, _muted, _body, _chip;

        // A RectTransform at a top-left position.
        public static RectTransform Node(Transform parent, string name,
                                         float x, float y, float w, float h)
        {
            return Ui.TL(parent, name, x, y, w, h);
        }

        public static TextMeshProUGUI Label(Transform parent, string name, TextStyle style,
                                            float x, float y, float w, float h,
                                            TextAlignmentOptions align = TextAlignmentOptions.MidlineLeft)
        {
            var t = Ui.Text(Ui.TL(parent, name, x, y, w, h), style, align);
            t.overflowMode = TextOverflowModes.Ellipsis;
            return t;
        }

        public static Image Plate(RectTransform host, BoxStyle style, int slice = 48)
        {
            return Ui.Skinned(host, Skin.Sliced(slice, style));
        }

        /// <summary>
        /// Eases a value exponentially toward target at the given rate per
        /// second, snapping once it is within 0.002 so nothing animates
        /// forever.
        /// </summary>
        public static float Ease(float cur, float target, float rate, float dt)
        {
            if (cur == target) return cur;
            // Frame-rate independent: at rate 16 and dt 1/60, k is about 0.234 of the remaining
            // gap per frame.
            float k = 1f - Mathf.Exp(-rate * dt);
            float next = cur + (target - cur) * k;
            // Without the snap the value would only approach the target, and callers that skip
            // equal values would ease forever.
            return Mathf.Abs(target - next) < 0.002f ? target : next;
        }

        public static Color NameColor(Color c)
        {
            // A near-gray tint carries no rarity colour: a light gray reads as
            // parchment and a mid gray as ash. Anything with chroma, or near
            // black, is kept.
            float hi = Mathf.Max(c.r, Mathf.Max(c.g, c.b));
            float lo = Mathf.Min(c.r, Mathf.Min(c.g, c.b));
            // Spread under 0.08 between channels counts as gray.
            if (hi - lo < 0.08f)
                return hi > 0.85f ? Palette.Parchment : hi > 0.35f ? Palette.Ash : c;
            return c;
        }

        /// <summary>
        /// The colour of the first <c>&lt;color=#RRGGBB</c> tag in the label's
        /// text, or the label's own colour when there is none. Only the
        /// six-digit form is read.
        /// </summary>
        public static Color TagColor(Lbl t)
        {
            if (!t) return Color.white;
            string s = t.Text;
            int at = s == null ? -1 : s.IndexOf("<color=#", System.StringComparison.OrdinalIgnoreCase);
            // Needs the seven characters after the tag prefix ('#' plus six hex digits); at + 14
            // <= length guarantees they exist.
            return at >= 0 && at + 14 <= s.Length
                && ColorUtility.TryParseHtmlString(s.Substring(at + 7, 7), out var c)
                ? c
                : t.Color;
        }

        /// <summary>
        /// Replaces the heavy arrow with a plain one; never returns null.
        /// </summary>
        public static string Plain(string s)
        {
            // Swaps the heavy arrow for a plain one.
            return s == null ? "" : s.Replace('➔', '→');
        }

        // The grimoire's boxes: parchment and gold edges on a dark plate.
        public static readonly BoxStyle CardBox = new BoxStyle(14, new Color(0, 0, 0, 0.34f),
            Palette.Rgba(214, 178, 110, 0.16f), 1f).With(Shadow.In(0, 2, 12, Palette.Black34));
        public static readonly BoxStyle RailBox = new BoxStyle(14, new Color(0, 0, 0, 0.26f),
            Palette.Rgba(214, 178, 110, 0.12f), 1f);
        public static readonly BoxStyle RowIdle = new BoxStyle(9, new Color(0, 0, 0, 0.26f),
            Palette.Rgba(214, 178, 110, 0.10f), 1f);
        public static readonly BoxStyle RowHover = new BoxStyle(9, Palette.Rgba(217, 183, 109, 0.09f),
            Palette.Rgba(217, 183, 109, 0.22f), 1f);
        public static readonly BoxStyle RowOn = new BoxStyle(9, Palette.Rgba(217, 183, 109, 0.17f),
            Palette.Rgba(230, 199, 124, 0.6f), 1f);
        public static readonly BoxStyle PillOn = new BoxStyle(12, Palette.Rgba(217, 183, 109, 0.2f),
            Palette.Rgba(230, 199, 124, 0.7f), 1f);
        public static readonly BoxStyle PillOff = new BoxStyle(12, new Color(0, 0, 0, 0.32f),
            Palette.Rgba(214, 178, 110, 0.2f), 1f);
        public static readonly BoxStyle Medallion = new BoxStyle(60, Palette.Rgba(40, 32, 25, 0.9f),
            Palette.Rgba(18, 14, 11, 0.95f), Palette.Rgba(230, 199, 124, 0.5f), 2f)
            .With(Shadow.In(0, 3, 14, Palette.Black55));
        public static readonly BoxStyle Warn = new BoxStyle(10, Palette.Rgba(92, 24, 20, 0.32f),
            Palette.Rgba(208, 106, 90, 0.45f), 1f);
    }
}
