using UnityEngine;
using UnityEngine.UI;

namespace LanlaNia.Theme
{
    // A rounded fill with antialiased edges, drawn as its own mesh: where fills butt against each other or against something translucent, the staircase of a hard per-pixel mask is visible.
    public sealed class RoundedFill : MaskableGraphic
    {
        private const int Seg = 6;
        private const int N = 28;

        private float _radius;
        private int _turn;
        private Color _glow;
        private float _glowW;
        private float _topRadius = -1f;
        private Color _top = Color.white;
        private Color _bottom = Color.white;

        private static readonly Vector2[] Ring = new Vector2[N];

        public void Set(float radius, Color top, Color bottom) { _radius = radius; _top = top; _bottom = bottom; SetVerticesDirty(); }
        public void Set(float radius, Color fill) { Set(radius, fill, fill); }

        /// <summary>Lets the top corners take their own radius; a negative value uses the common one.</summary>
        public void SetRadius(float radius, float top = -1f)
        {
            if (radius == _radius && top == _topRadius) return;
            _radius = radius; _topRadius = top; SetVerticesDirty();
        }

        /// <summary>
        /// Folds any integer into 0 to 3, so -1 becomes 3 and 5 becomes 1.
        /// </summary>
        public void SetTurn(int q) { q = ((q % 4) + 4) % 4; if (q == _turn) return; _turn = q; SetVerticesDirty(); }

        /// <summary>A light band just inside the rim, fading inward over the given width.</summary>
        public void SetGlow(Color glow, float width) { _glow = glow; _glowW = width; SetVerticesDirty(); }
        public void SetColors(Color top, Color bottom) { _top = top; _bottom = bottom; SetVerticesDirty(); }

        protected override void OnPopulateMesh(VertexHelper vh)
        {
            vh.Clear();
            var rc = GetPixelAdjustedRect();
            float w = rc.width, h = rc.height;
            if (w <= 0f || h <= 0f) return;

            // Radii and glow width are capped at half the shorter side, so opposite corners never
            // cross: a 40 by 20 box with radius 15 gets 10.
            float r = Mathf.Min(_radius, Mathf.Min(w, h) * 0.5f);
            float rTop = _topRadius < 0f ? r : Mathf.Min(_topRadius, Mathf.Min(w, h) * 0.5f);
            float fw = Mathf.Min(_glowW, Mathf.Min(w, h) * 0.5f);
            bool glow = _glow.a > 0f && fw > 0f;
            var mul = color;

            // A fully transparent ring one pixel outside the edge: the strip between it and the edge ring is the antialiasing.
            Contour(rc, r, rTop, -1f);
            // Outer ring vertices 0 to N-1 keep the edge colour with alpha 0, so the fade only
            // changes opacity, not hue.
            for (int i = 0; i < N; i++)
                vh.AddVert(Ring[i], Fade(Shade(Ring[i], rc, mul)), Vector2.zero);

            Contour(rc, r, rTop, 0f);
            for (int i = 0; i < N; i++)
            {
                Color c = Shade(Ring[i], rc, mul);
                // The glow replaces the colour at the rim by its own alpha but leaves the fill's
                // alpha unchanged.
                if (glow) c = Mix(c, _glow);
                vh.AddVert(Ring[i], c, Vector2.zero);
            }
            Strip(vh, 0, N);
            int outerR = N;

            // The glow fades from the rim inward to the plain shade over its width.
            if (glow)
            {
                Contour(rc, r, rTop, fw);
                for (int i = 0; i < N; i++)
                    vh.AddVert(Ring[i], Shade(Ring[i], rc, mul), Vector2.zero);
                // Ring indices follow from the order of AddVert calls: outer at 0, edge at N, glow
                // inner edge at 2N.
                Strip(vh, N, 2 * N);
                outerR = 2 * N;
            }

            // A centre fan closes the innermost ring; outerR names that ring's first vertex, not
            // the outermost one.
            int c0 = vh.currentVertCount;
            vh.AddVert(rc.center, Shade(rc.center, rc, mul), Vector2.zero);
            for (int i = 0; i < N; i++)
                vh.AddTriangle(c0, outerR + i, outerR + (i + 1) % N);
        }

        // Joins two rings of N vertices with a strip of triangles.
        private static void Strip(VertexHelper vh, int a, int b)
        {
            for (int i = 0; i < N; i++)
            {
                int j = (i + 1) % N;
                vh.AddTriangle(a + i, a + j, b + j);
                vh.AddTriangle(a + i, b + j, b + i);
            }
        }

        // The rounded outline moved inward by t (outward when negative), written into Ring.
        private static void Contour(Rect rc, float r, float rTop, float t)
        {
            int k = 0;
            for (int q = 0; q < 4; q++)
            {
                // Corners go counter-clockwise from top-right; q 0 and 1 are the top corners and
                // take rTop.
                float m = q < 2 ? rTop : r;
                float rr = Mathf.Max(m - t, 0f);
                // When the inset exceeds the corner radius, the centre moves inward with it and
                // the arc collapses to a point, keeping the contour inside the box.
                float rd = Mathf.Max(m, t);
                float cx = (q == 1 || q == 2) ? rc.xMin + rd : rc.xMax - rd;
                float cy = q < 2 ? rc.yMax - rd : rc.yMin + rd;
                // Seg+1 points per corner over four corners gives 28 vertices, which must equal N.
                for (int s = 0; s <= Seg; s++)
                {
                    float a = (q * 90f + s * 90f / Seg) * Mathf.Deg2Rad;
                    Ring[k++] = new Vector2(cx + Mathf.Cos(a) * rr, cy + Mathf.Sin(a) * rr);
                }
            }
        }

        // The gradient from the top colour to the bottom one, turned by quarter turns, tinted by the graphic's colour.
        private Color Shade(Vector2 p, Rect rc, Color mul)
        {
            // t runs 0 at the top colour's side to 1 at the other; for turn 0 the top edge gets
            // _top. Points on the outer ring fall outside 0 to 1, hence the unclamped lerp.
            float t = _turn == 0 ? (rc.yMax - p.y) / rc.height
                    : _turn == 1 ? (p.x - rc.xMin) / rc.width
                    : _turn == 2 ? (p.y - rc.yMin) / rc.height
                    : (rc.xMax - p.x) / rc.width;
            var c = Color.LerpUnclamped(_top, _bottom, t);
            return new Color(c.r * mul.r, c.g * mul.g, c.b * mul.b, c.a * mul.a);
        }

        private static Color Fade(Color c) { c.a = 0f; return c; }
        private static Color Mix(Color b, Color g) { float t = g.a; return new Color(b.r + (g.r - b.r) * t, b.g + (g.g - b.g) * t, b.b + (g.b - b.b) * t, b.a); }
    }
}
