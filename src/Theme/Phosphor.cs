using System.Collections.Generic;
using LanlaNia.Core;
using UnityEngine;

namespace LanlaNia.Theme
{
    // Phosphor outline icons, rendered from one embedded sprite-atlas PNG plus a text index of glyph names.

    public static class Phosphor
    {
        /// <summary>How many glyphs the index carries.</summary>
        public static int Count => Index() ? _index.Count : 0;

        /// <summary>True when this name has its own entry, without rendering it.</summary>
        public static bool Has(string name)
        {
            return !string.IsNullOrEmpty(name) && Index() && _index.ContainsKey(Norm(name));
        }

        /// <summary>The glyph as a white sprite, cached by spelling and shared by normalised name. The caller supplies the colour, like any icon.</summary>
        public static Sprite Get(string name)
        {
            // Once the index or atlas fails to load, every later lookup returns null at once
            // instead of retrying the resource.
            if (string.IsNullOrEmpty(name) || _failed) return null;
            // A name that was not found is cached as null too, so the warning is logged once per
            // spelling.
            if (Cache.TryGetValue(name, out Sprite hit)) return hit;

            string n = Norm(name);
            // The truth test skips entries whose sprite Unity has destroyed; those are rebuilt.
            if (Shared.TryGetValue(n, out hit) && hit) { Cache[name] = hit; return hit; }

            Sprite s = null;
            if (Index() && _index.TryGetValue(n, out int i) && Pixels())
                s = Make(i);

            if (s == null) Plugin.Log.LogWarning("Phosphor icon '" + name + "' not found; the slot keeps its default icon.");
            else Shared[n] = s;
            Cache[name] = s;
            return s;
        }

        private static readonly Dictionary<string, Sprite> Cache = new Dictionary<string, Sprite>(8);
        // Shared across plugin generations, so a reload does not create the same sprites anew.
        private static readonly Dictionary<string, Sprite> Shared = HotReload.Store<Sprite>("phosphor");

        /// <summary>"ph-heart.svg" and "heart" are the same glyph.</summary>
        private static string Norm(string name)
        {
            string n = name.Trim().ToLowerInvariant();
            // Prefix and suffix are stripped after lower-casing, so "PH-Heart.SVG" also becomes
            // "heart".
            if (n.StartsWith("ph-", System.StringComparison.Ordinal)) n = n.Substring(3);
            if (n.EndsWith(".svg", System.StringComparison.Ordinal)) n = n.Substring(0, n.Length - 4);
            return n.Replace(' ', '-').Replace('_', '-');
        }

        private static bool Index()
        {
            if (_index != null) return true;
            if (_failed) return false;
            byte[] b = Res.Bytes(PrefixPath);
            if (b == null) { _failed = true; return false; }
            // The first line holds columns, tile size, atlas width and height; each following line
            // names the glyph at index line number minus one.
            var lines = System.Text.Encoding.UTF8.GetString(b).Split('\n');
            var dim = lines[0].Trim().Split(' ');
            if (dim.Length < 4 || !int.TryParse(dim[0], out _cols) || !int.TryParse(dim[1], out _tile)
                || !int.TryParse(dim[2], out _w) || !int.TryParse(dim[3], out _h)) { _failed = true; return false; }

            _index = new Dictionary<string, int>(lines.Length);
            for (int i = 1; i < lines.Length; i++)
            {
                string n = lines[i].Trim();
                // Blank lines still use up an index, so the glyph order stays tied to line
                // positions; a repeated name keeps its last position.
                if (n.Length > 0) _index[n] = i - 1;
            }
            return true;
        }

        /// <summary>Decodes the atlas once; from here a glyph is a crop, not a render. Only one channel is kept, as the glyph's coverage.</summary>
        private static bool Pixels()
        {
            if (_alpha != null) return true;
            byte[] b = Res.Bytes(PngPath);
            if (b == null) { _failed = true; return false; }
            var tex = new Texture2D(2, 2, TextureFormat.RGBA32, false);
            try
            {
                // The atlas must match the size the index declares, otherwise the crops in Make
                // would read the wrong cells.
                if (!Icons.Load(tex, b) || tex.width != _w || tex.height != _h) { _failed = true; return false; }
                Color32[] px = tex.GetPixels32();
                _alpha = new byte[px.Length];
                for (int i = 0; i < px.Length; i++) _alpha[i] = px[i].r;
            }
            finally { Object.Destroy(tex); }
            return true;
        }

        private static Sprite Make(int i)
        {
            int cell = _tile;
            int x0 = (i % _cols) * cell;
            // Texture rows run bottom-up, so glyph row 0 is the top tile row: with a 256-high
            // atlas and 32 tiles, row 0 starts at y0 = 224.
            int y0 = _h - (i / _cols + 1) * cell;

            Color32[] px = new Color32[cell * cell];
            for (int y = 0; y < cell; y++)
            {
                int src = (y0 + y) * _w + x0;
                for (int x = 0; x < cell; x++)
                    px[y * cell + x] = new Color32(255, 255, 255, _alpha[src + x]);
            }

            var t = new Texture2D(cell, cell, TextureFormat.RGBA32, true) { name = "LanlaNia_Phosphor" };
            t.wrapMode = TextureWrapMode.Clamp;
            t.filterMode = FilterMode.Trilinear;
            t.anisoLevel = 4;
            // A negative bias steers the sampler to a sharper mip level, so thin strokes survive at small sizes.
            t.mipMapBias = -0.6f;
            t.SetPixels32(px);
            // Making the texture unreadable after upload frees its CPU copy; the pixels can no
            // longer be read back.
            t.Apply(updateMipmaps: true, makeNoLongerReadable: true);
            // With 100 pixels per unit and a centred pivot, a 32-pixel glyph is 0.32 units wide.
            return Sprite.Create(t, new Rect(0, 0, cell, cell), new Vector2(0.5f, 0.5f), 100f);
        }

        private const string PrefixPath = "LanlaNia.Phosphor.regular.txt";
        private const string PngPath = "LanlaNia.Phosphor.regular.png";

        private static Dictionary<string, int> _index;
        private static byte[] _alpha;
        private static int _cols, _tile, _w, _h;
        private static bool _failed;
    }
}
