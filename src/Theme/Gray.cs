using System.Collections.Generic;
using UnityEngine;

namespace LanlaNia.Theme
{
    /// <summary>
    /// Grey copies of sprites, for what can't be afforded. <see cref="Get"/> queues a copy and
    /// answers null until it's made; <see cref="Tick"/> makes a few a frame and bumps
    /// <see cref="Version"/> so the views redraw. <see cref="Now"/> makes one at once.
    /// </summary>
    public static class Gray
    {
        private const int PerFrame = 4;

        private static readonly Dictionary<Sprite, Sprite> Made = new Dictionary<Sprite, Sprite>(64);
        private static readonly Queue<Sprite> Waiting = new Queue<Sprite>(32);
        private static readonly HashSet<Sprite> Queued = new HashSet<Sprite>();
        private static int _frame = -1;

        public static int Version { get; private set; }

        /// <summary>The grey copy, or null while it waits (or when none can be made).</summary>
        public static Sprite Get(Sprite s)
        {
            if (!s) return null;
            if (Made.TryGetValue(s, out Sprite g)) return g;
            if (Queued.Add(s)) Waiting.Enqueue(s);
            return null;
        }

        public static Sprite Now(Sprite s)
        {
            if (!s) return null;
            if (!Made.TryGetValue(s, out Sprite g))
            {
                g = Make(s);
                Made[s] = g;
            }
            return g;
        }

        /// <summary>Several views tick this; it works once a frame.</summary>
        public static void Tick()
        {
            if (_frame == Time.frameCount || Waiting.Count == 0) return;
            _frame = Time.frameCount;
            int n = 0;
            while (Waiting.Count > 0 && n < PerFrame)
            {
                Sprite s = Waiting.Dequeue();
                Queued.Remove(s);
                // A sprite destroyed while it waited, or already made through Now, is skipped.
                if (!s || Made.ContainsKey(s)) continue;
                Made[s] = Make(s);
                n++;
            }
            if (n > 0) Version++;
        }

        private static Sprite Make(Sprite s)
        {
            Texture2D src = s.texture;
            if (!src) return null;
            Rect r = s.textureRect;
            int w = Mathf.RoundToInt(r.width), h = Mathf.RoundToInt(r.height);
            if (w <= 0 || h <= 0) return null;
            // Game icons sit in textures the CPU can't read, so the sprite's part is copied
            // through the GPU and read back.
            var rt = new RenderTexture(src.width, src.height, 0, RenderTextureFormat.ARGB32);
            RenderTexture before = RenderTexture.active;
            var t = new Texture2D(w, h, TextureFormat.RGBA32, false) { name = "LanlaNia_Gray" };
            try
            {
                Graphics.Blit(src, rt);
                RenderTexture.active = rt;
                t.ReadPixels(new Rect(r.x, r.y, w, h), 0, 0, false);
            }
            finally
            {
                RenderTexture.active = before;
                rt.Release();
                Object.Destroy(rt);
            }
            Color32[] px = t.GetPixels32();
            for (int i = 0; i < px.Length; i++)
            {
                Color32 c = px[i];
                // Luma weights 77/150/29 out of 256.
                byte l = (byte)((c.r * 77 + c.g * 150 + c.b * 29) >> 8);
                px[i] = new Color32(l, l, l, c.a);
            }
            t.SetPixels32(px);
            t.Apply(false, true);
            Vector2 pivot = new Vector2(s.pivot.x / s.rect.width, s.pivot.y / s.rect.height);
            return Sprite.Create(t, new Rect(0, 0, w, h), pivot, s.pixelsPerUnit);
        }
    }
}
