using System;
using System.Runtime.InteropServices;
using LanlaNia.Core;
using LanlaNia.Theme;
using UnityEngine;

namespace LanlaNia.Hud
{
    // Cursor, Enhanced. The artwork has two layers:
    //
    //   black ink: the outline. This is what locates the tip, at (7,1).
    //
    //   parchment, under it: the fill.
    //
    // The hotspot is recomputed from the size actually drawn, so a draw at
    // a size other than the system's keeps the tip in place.
    public static class CursorSkin
    {
        /// <summary>
        /// The tip's pixel in the source artwork; the hotspot scales from it.
        /// </summary>
        private const float TipX = 7f;
        private const float TipY = 1f;

        [DllImport("user32.dll")] private static extern int GetSystemMetrics(int index);
        private static int SystemSize()
        {
            // 13 is the system cursor width metric; values outside 16 to 64 fall back to 32.
            try { int s = GetSystemMetrics(13); return s >= 16 && s <= 64 ? s : 32; }
            catch { return 32; } // not Windows, nothing to ask
        }

        // The source, decoded once.
        private static Color32[] _src;
        private static int _srcW, _srcH;
        /// <summary>
        /// -1 means no cursor of ours is set.
        /// </summary>
        private static int _size = -1;
        private static Texture2D _tex;
        private static bool _on, _failed;

        // Markers of running under Wine or Proton.
        private static readonly bool Wine =
            Environment.GetEnvironmentVariable("WINEPREFIX") != null
            || Environment.GetEnvironmentVariable("STEAM_COMPAT_DATA_PATH") != null
            || Environment.GetEnvironmentVariable("WINELOADERNOEXEC") != null;

        public static bool Wanted => Plugin.Active
            && Plugin.CursorStyle.Value == Plugin.CursorKind.TalmeVik;

        public static bool Applied => _on;
        public static int Size => _size;

        // True while the cursor is drawn with CursorMode.ForceSoftware.
        public static bool Software { get; private set; }

        // Shared with the overlay image, so both draws put the tip on the same pixel.
        public static Vector2 Hotspot(int size) => new Vector2(
            Mathf.Round(TipX * size / _srcW),
            Mathf.Round(TipY * size / _srcH));

        public static void Apply()
        {
            // A dedicated server draws no cursor.
            if (Plugin.Dedicated) return;

            // After one load failure the custom cursor is not tried again.
            bool on = Wanted && !_failed;
            int set = Plugin.CursorSize.Value;
            bool soft = set > 0; // an explicit size is the software path
            // An explicit size is clamped to 16..128; 0 or less follows the system size.
            int want = soft ? Mathf.Clamp(set, 16, 128) : SystemSize();

            // Rebuilds only when on/off, size or path changes.
            if (on == _on && (!on || (want == _size && soft == Software))) return;

            if (!on)
            {
                _on = false; _size = -1;
                Cursor.SetCursor(null, Vector2.zero, CursorMode.Auto);
                Free();
                return;
            }

            // Premultiplied only for the hardware path under Wine or Proton.
            var tex = Build(want, !soft && Wine, soft);
            if (tex == null)
            {
                _failed = true;
                Plugin.Log.LogWarning("TalmeVik UI: could not load its cursor, the game cursor stays.");
                return;
            }
            Cursor.SetCursor(tex, Hotspot(want),
                soft ? CursorMode.ForceSoftware : CursorMode.Auto);
            // The old texture is freed only after the new cursor is set, so the cursor never
            // points at a destroyed texture.
            Free();
            _tex = tex; _on = true; _size = want; Software = soft;
        }

        private static void Free()
        {
            if (_tex != null) UnityEngine.Object.Destroy(_tex);
            _tex = null;
        }

        private static bool Source()
        {
            // Decoded once; later builds at other sizes reuse the pixels.
            if (_src != null) return true;
            var png = LanlaNia.Core.Res.Bytes("LanlaNia.Cursor.cursor.png");
            if (png == null) return false;
            var tmp = new Texture2D(2, 2, TextureFormat.RGBA32, false);
            if (!Icons.Load(tmp, png)) { UnityEngine.Object.Destroy(tmp); return false; }
            _src = tmp.GetPixels32(); _srcW = tmp.width; _srcH = tmp.height;
            UnityEngine.Object.Destroy(tmp);
            return true;
        }

        /// <summary>
        /// Lanczos kernel with a = 3; zero beyond three units, 1 at the centre to avoid 0/0.
        /// </summary>
        private static float Lanczos(float x)
        {
            x = Mathf.Abs(x);
            if (x >= 3f) return 0f;
            if (x < 1e-4f) return 1f;
            float pix = Mathf.PI * x;
            return 3f * Mathf.Sin(pix) * Mathf.Sin(pix / 3f) / (pix * pix);
        }

        // Filtered per pixel, a Lanczos window over the source.
        private static Texture2D Build(int size, bool premultiply, bool linear)
        {
            if (!Source()) return null;

            var o = new Color32[size * size];
            float sx = (float)_srcW / size, sy = (float)_srcH / size;
            // When shrinking, the window widens by the scale factor so every source pixel
            // contributes.
            float rx = 3f * Mathf.Max(1f, sx), ry = 3f * Mathf.Max(1f, sy);

            for (int oy = 0; oy < size; oy++)
            {
                // Samples at pixel centres; at 64 from a 32 source, output pixel 0 maps to source
                // 0.25.
                float cy = (oy + .5f) * sy;
                int y0 = Mathf.Max(0, Mathf.FloorToInt(cy - ry));
                int y1 = Mathf.Min(_srcH - 1, Mathf.CeilToInt(cy + ry));
                for (int ox = 0; ox < size; ox++)
                {
                    float cx = (ox + .5f) * sx;
                    int x0 = Mathf.Max(0, Mathf.FloorToInt(cx - rx));
                    int x1 = Mathf.Min(_srcW - 1, Mathf.CeilToInt(cx + rx));

                    float r = 0f, g = 0f, b = 0f, a = 0f, w = 0f;
                    for (int iy = y0; iy <= y1; iy++)
                    {
                        float wy = Lanczos((iy + .5f - cy) / Mathf.Max(1f, sy));
                        int row = iy * _srcW;
                        for (int ix = x0; ix <= x1; ix++)
                        {
                            float k = Lanczos((ix + .5f - cx) / Mathf.Max(1f, sx)) * wy;
                            var s = _src[row + ix];
                            float wa = s.a * k;
                            r += s.r * wa; g += s.g * wa; b += s.b * wa; a += wa; w += k * 255f;
                        }
                    }

                    // Each colour is averaged over the alpha mass taken, so an edge
                    // pixel keeps its own colour instead of blending toward whatever
                    // is behind it.
                    float alpha = w > 0f ? a / w : 0f;
                    // Nearly transparent pixels stay fully clear, and a zero alpha sum would
                    // divide by zero.
                    if (alpha <= 0.004f || a <= 0f) continue;
                    // premultiplied only for the hardware path under Wine.
                    float pm = premultiply ? alpha : 1f;
                    o[oy * size + ox] = new Color32(
                        (byte)Mathf.Clamp(r / a * pm + .5f, 0f, 255f),
                        (byte)Mathf.Clamp(g / a * pm + .5f, 0f, 255f),
                        (byte)Mathf.Clamp(b / a * pm + .5f, 0f, 255f),
                        (byte)Mathf.Clamp(alpha * 255f + .5f, 0f, 255f));
                }
            }

            // The software path takes a linear texture.
            var t = new Texture2D(size, size, TextureFormat.RGBA32, false, linear)
            { wrapMode = TextureWrapMode.Clamp, filterMode = FilterMode.Bilinear };
            t.SetPixels32(o);
            // The texture stays readable after upload.
            t.Apply(false, false); // CPU copy kept readable
            return t;
        }
    }
}
