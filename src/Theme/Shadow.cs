using UnityEngine;

namespace LanlaNia.Theme
{
    // A CSS box-shadow: offset, blur radius, spread, colour, and whether it is inset.
    public struct Shadow
    {
        public float X, Y, Blur, Spread;
        public Color Color;
        public bool Inset;
        public Shadow(float x, float y, float blur, float spread, Color color, bool inset)
        { X = x; Y = y; Blur = blur; Spread = spread; Color = color; Inset = inset; }
        public static Shadow Drop(float x, float y, float blur, Color c) { return new Shadow(x, y, blur, 0, c, false); }
        public static Shadow Ring(float spread, Color c) { return new Shadow(0, 0, 0, spread, c, false); }
        public static Shadow Glow(float blur, Color c) { return new Shadow(0, 0, blur, 0, c, false); }
        public static Shadow In(float x, float y, float blur, Color c) { return new Shadow(x, y, blur, 0, c, true); }
    }

    // The full treatment of one box plus the border width, for widgets that draw their own look. Key identifies the look, so equal boxes can share what is drawn for them.
    public sealed class BoxStyle
    {
        public float Radius;
        public Color FillTop, FillBottom, Border;
        public float BorderW;         // 0 = no border
        public float BorderBottomW;   // bottom border width
        public float Stripe;           // stripe alpha; 0 off
        public float Dash, DashGap;    // dashed border, dash and gap lengths (0 = solid)
        public float Hatch;            // hatch pattern over the fill (0 = off)
        public bool SquareL, SquareR;  // sharpened on one side only
        public Shadow[] Shadows;
        private string _key;

        public BoxStyle(float radius, Color fill, Color border, float borderW = 1f)
        { Radius = radius; FillTop = FillBottom = fill; Border = border; BorderW = borderW; Shadows = Empty; }

        /// <summary>A plain fill with no border.</summary>
        public BoxStyle(float radius, Color fill) : this(radius, fill, fill, 0f) { }

        public BoxStyle(float radius, Color fillTop, Color fillBottom, Color border, float borderW = 1f)
        { Radius = radius; FillTop = fillTop; FillBottom = fillBottom; Border = border; BorderW = borderW; Shadows = Empty; }

        public BoxStyle Scaled(float k)
        {
            // Scaled drops the square sides and shadows and keeps Stripe unscaled as it is an
            // alpha; Hatch is kept unscaled too, as Hatched sets it as an alpha.
            return new BoxStyle(Radius * k, FillTop, FillBottom, Border, BorderW * k)
            { BorderBottomW = BorderBottomW * k, Stripe = Stripe, Dash = Dash * k, DashGap = DashGap * k, Hatch = Hatch };
        }

        /// <summary>Same box, different rounding.</summary>
        public BoxStyle Rounded(float radius)
        {
            // The shadow array is shared, not copied, with the new style.
            return new BoxStyle(radius, FillTop, FillBottom, Border, BorderW)
            { BorderBottomW = BorderBottomW, Stripe = Stripe, Dash = Dash, DashGap = DashGap, Hatch = Hatch, SquareL = SquareL, SquareR = SquareR, Shadows = Shadows };
        }

        /// <summary>
        /// These setters change this instance and return it; Key is cached on first read, so
        /// changing a style after that leaves its Key stale.
        /// </summary>
        public BoxStyle With(params Shadow[] shadows) { Shadows = shadows; return this; }
        public BoxStyle Bottom(float bottomBorder) { BorderBottomW = bottomBorder; return this; }
        public BoxStyle Striped(float alpha) { Stripe = alpha; return this; }
        public BoxStyle Dashed(float dash, float gap) { Dash = dash; DashGap = gap; return this; }
        public BoxStyle Hatched(float alpha) { Hatch = alpha; return this; }
        public BoxStyle Clone() { return new BoxStyle(Radius, FillTop, FillBottom, Border, BorderW) { BorderBottomW = BorderBottomW, Stripe = Stripe, Dash = Dash, DashGap = DashGap, Hatch = Hatch, Shadows = Shadows, SquareL = SquareL, SquareR = SquareR }; }

        public BoxStyle Square(bool left, bool right)
        {
            // Square works on a clone, unlike the setters above, so the source style is left
            // untouched.
            var c = Clone(); c.SquareL = left; c.SquareR = right; return c;
        }

        // How far the outset shadows reach beyond the box; inset shadows paint inside, not around.
        public int Pad
        {
            get
            {
                float p = 0f;
                for (int i = 0; i < Shadows.Length; i++)
                {
                    var s = Shadows[i];
                    if (s.Inset) continue;
                    // Offset, spread and blur all add to the reach: x 2, y 4, spread 1, blur 6
                    // gives 11 pixels.
                    float r = Mathf.Max(Mathf.Abs(s.X), Mathf.Abs(s.Y)) + s.Spread + s.Blur;
                    if (r > p) p = r;
                }
                // Rounded up so the padding covers fractional reach; no outset shadows gives 0.
                return Mathf.CeilToInt(p);
            }
        }

        public string Key
        {
            get
            {
                if (_key != null) return _key;
                var sb = new System.Text.StringBuilder(96);
                // Floats are appended with the current culture's formatting; colours go through
                // Color32, so values that round to the same byte share a key.
                sb.Append(Radius).Append('|').Append(Col(FillTop)).Append(Col(FillBottom)).Append(Col(Border)).Append(BorderW).Append('|').Append(BorderBottomW).Append('|').Append(Stripe).Append('|').Append(Dash).Append(',').Append(DashGap).Append('|').Append(Hatch).Append(SquareL ? "L" : "").Append(SquareR ? "R" : "");
                for (int i = 0; i < Shadows.Length; i++)
                {
                    var s = Shadows[i];
                    sb.Append('|').Append(s.X).Append(',').Append(s.Y).Append(',').Append(s.Blur).Append(',').Append(s.Spread).Append(',').Append(Col(s.Color)).Append(s.Inset ? 'i' : 'o');
                }
                return _key = sb.ToString();
            }
        }

        /// <summary>
        /// Each colour becomes eight hex digits, RGBA, so concatenated colours need no separator.
        /// </summary>
        private static string Col(Color c) { Color32 col = c; return col.r.ToString("x2") + col.g.ToString("x2") + col.b.ToString("x2") + col.a.ToString("x2"); }

        /// <summary>
        /// One shared empty array keeps Pad and Key from needing a null check on Shadows.
        /// </summary>
        private static readonly Shadow[] Empty = new Shadow[0];
    }
}
