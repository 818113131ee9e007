using System.Collections.Generic;
using LanlaNia.Core;
using UnityEngine;

namespace LanlaNia.Theme
{
    // The mod's own icons: embedded "LanlaNia.Icons.<name>.png" files, white on clear so the caller
    // tints them. A name with no file of its own is looked up among the Phosphor glyphs.
    public static class Icons
    {
        public static Sprite Get(string name)
        {
            if (string.IsNullOrEmpty(name)) return null;
            // A name found nowhere stays cached as null; a sprite Unity has destroyed is rebuilt.
            if (Cache.TryGetValue(name, out Sprite hit) && (ReferenceEquals(hit, null) || hit)) return hit;
            byte[] b = Res.Bytes(Prefix + name + ".png");
            Sprite s = b != null ? Decode(b) : Phosphor.Get(name);
            return Cache[name] = s;
        }

        /// <summary>Fills the texture from PNG bytes; false when they don't decode.</summary>
        public static bool Load(Texture2D tex, byte[] png)
        {
            return png != null && png.Length > 0 && ImageConversion.LoadImage(tex, png);
        }

        /// <summary>A sprite over the whole picture, or null when the bytes don't decode.</summary>
        public static Sprite Decode(byte[] png)
        {
            var t = new Texture2D(2, 2, TextureFormat.RGBA32, false) { name = "LanlaNia_Icon" };
            if (!Load(t, png)) { Object.Destroy(t); return null; }
            t.wrapMode = TextureWrapMode.Clamp;
            t.filterMode = FilterMode.Bilinear;
            return Sprite.Create(t, new Rect(0, 0, t.width, t.height), new Vector2(0.5f, 0.5f), 100f);
        }

        private const string Prefix = "LanlaNia.Icons.";
        private static readonly Dictionary<string, Sprite> Cache = HotReload.Store<Sprite>("icons");
    }
}
