/*
 * Builds and caches a single 256x256 white sprite whose alpha rises from zero in the middle to
 * full at the corners, for an edge vignette.
 */
using LanlaNia.Core;
using UnityEngine;

namespace LanlaNia.Theme
{
    // Soft falloff at the edges only. The centre alpha stays 0 so the
    // playfield and the crosshair are never tinted.
    public static class Vignette
    {
        static Sprite _sprite;

        public static Sprite Get()
        {
            if (_sprite) return _sprite;
            const int N = 256;
            var px = new Color32[N * N];
            for (int y = 0; y < N; y++)
            {
                float vy = (y + .5f) / N * 2 - 1;
                for (int x = 0; x < N; x++)
                {
                    float vx = (x + .5f) / N * 2 - 1;
                    // Alpha is zero inside radius .55 and full from 1.15 outward. For example, at
                    // radius .85 t is .5, which squares to .25 and gives alpha 63.
                    float t = Mathf.Clamp01((Mathf.Sqrt(vx * vx + vy * vy) - .55f) / .6f);
                    t *= t;
                    px[y * N + x] = new Color32(255, 255, 255, (byte)(t * 255));
                }
            }
            var tex = new Texture2D(N, N, TextureFormat.RGBA32, false)
            {
                wrapMode = TextureWrapMode.Clamp,
                filterMode = FilterMode.Bilinear,
            };
            tex.SetPixels32(px);
            // The second argument marks the texture non-readable, freeing the CPU-side pixel copy
            // once uploaded.
            tex.Apply(false, true);
            _sprite = Sprite.Create(tex, new Rect(0, 0, N, N), new Vector2(.5f, .5f));
            return _sprite;
        }
    }
}
