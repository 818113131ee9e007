/*
 * Holds every shared panel colour as a static readonly Color, built either from a packed 0xRRGGBB
 * integer or from byte components with an alpha. Two helpers derive colours at call time: a
 * clamped red-yellow-green ramp for fractions, and a black veil whose alpha is adjusted when the
 * project renders in linear colour space.
 */
using UnityEngine;

namespace LanlaNia.Core
{
    // One place for every colour the panels use.
    public static class Palette
    {
        /// <summary>
        /// Each channel is shifted down and masked to one byte, then scaled to 0..1. For example,
        /// 0xD9B76D gives r = 217/255 ≈ 0.851, g = 183/255 ≈ 0.718 and b = 109/255 ≈ 0.427. Bits
        /// above the low 24 are ignored.
        /// </summary>
        public static Color Hex(int rgb, float a = 1f) => new Color(
            ((rgb >> 16) & 0xFF) / 255f, ((rgb >> 8) & 0xFF) / 255f,
            (rgb & 0xFF) / 255f, a);

        public static readonly Color Brass     = Hex(0xD9B76D); // the gold across the panels
        public static readonly Color Gold      = Hex(0xE6C77C);
        public static readonly Color Parchment = Hex(0xEFE6D3);
        public static readonly Color Linen     = Hex(0xCFC3AB); // labels that need to recede but stay readable
        public static readonly Color Ash       = Hex(0xA99C86);
        public static readonly Color Wood      = Hex(0x17120F);
        public static readonly Color Ink       = Hex(0x241B12);
        public static readonly Color Moss      = Hex(0x8FBF6A);
        public static readonly Color Teal      = Hex(0x9FD0C0);
        public static readonly Color AmberText = Hex(0x2A1F0A);
        public static readonly Color White     = Color.white;
        public static readonly Color Clear     = new Color(0f, 0f, 0f, 0f);

        /// <summary>
        /// These are the three stops of Progress: low at 0, mid at 0.5 and high at 1.
        /// </summary>
        static readonly Color ProgLow  = Hex(0xE0786A);
        static readonly Color ProgMid  = Hex(0xE6C77C);
        static readonly Color ProgHigh = Hex(0x8FBF6A);

        /// <summary>
        /// These lines use 0xD6B26E, a slightly different brass from Brass, and differ only in
        /// alpha.
        /// </summary>
        public static readonly Color BrassLine14 = Rgba(0xD6, 0xB2, 0x6E, 0.14f);
        public static readonly Color BrassLine24 = Rgba(0xD6, 0xB2, 0x6E, 0.24f);
        public static readonly Color BrassLine28 = Rgba(0xD6, 0xB2, 0x6E, 0.28f);
        public static readonly Color BrassLine32 = Rgba(0xD6, 0xB2, 0x6E, 0.32f);
        public static readonly Color BrassLine40 = Rgba(0xD6, 0xB2, 0x6E, 0.40f);
        public static readonly Color BrassLine45 = Rgba(0xD6, 0xB2, 0x6E, 0.45f);

        public static readonly Color Brass30 = Rgba(0xD9, 0xB7, 0x6D, 0.30f);
        public static readonly Color Brass50 = Rgba(0xD9, 0xB7, 0x6D, 0.50f);
        public static readonly Color Brass55 = Rgba(0xD9, 0xB7, 0x6D, 0.55f);
        public static readonly Color Brass75 = Rgba(0xD9, 0xB7, 0x6D, 0.75f);

        public static readonly Color Black34 = new Color(0f, 0f, 0f, 0.34f);
        public static readonly Color Black42 = new Color(0f, 0f, 0f, 0.42f);
        public static readonly Color Black55 = new Color(0f, 0f, 0f, 0.55f);
        public static readonly Color Black60 = new Color(0f, 0f, 0f, 0.60f);

        /// <summary>The tinted glass behind every panel.</summary>
        public static readonly Color Glass = Rgba(0x0E, 0x0B, 0x09, 0.66f);

        public static readonly Color Blood = Hex(0xC94A3D);

        /// <summary>Neutral field label.</summary>
        public static readonly Color Label = Hex(0xB0924F);

        /// <summary>Smooth red, then yellow, then green for 0..1.</summary>
        public static string ProgressHex(float f) => ColorUtility.ToHtmlStringRGB(Progress(f));
        public static Color Progress(float f)
        {
            // Out-of-range inputs are pinned to the end colours.
            if (f < 0f) f = 0f; else if (f > 1f) f = 1f;
            // The two halves each stretch to a full 0..1 blend. For example, f = 0.25 gives t =
            // 0.5 between low and mid, f = 0.5 gives exactly mid, and f = 0.75 gives t = 0.5
            // between mid and high.
            return f < 0.5f
                ? Color.Lerp(ProgLow, ProgMid, f * 2f)
                : Color.Lerp(ProgMid, ProgHigh, (f - 0.5f) * 2f);
        }

        /// <summary>Plain black at the given alpha.</summary>
        public static Color Shade(float a) => new Color(0f, 0f, 0f, a);

        /// <summary>
        /// Full-screen black veil. In linear colour space the alpha is raised to
        /// 1 - (1-a)^1.5 so it reads close to the asked value.
        /// </summary>
        public static Color Veil(float a) => new Color(0f, 0f, 0f, Linear ? 1f - Mathf.Pow(1f - a, 1.5f) : a);
        /// <summary>
        /// This is read once when the class initialises. In Veil with linear space, a = 0.5 becomes
        /// 1 − 0.5^1.5 ≈ 0.646.
        /// </summary>
        static readonly bool Linear = QualitySettings.activeColorSpace == ColorSpace.Linear;

        /// <summary>Colour from bytes.</summary>
        public static Color Rgba(int r, int g, int b, float a = 1f) => new Color(r / 255f, g / 255f, b / 255f, a);
    }
}
