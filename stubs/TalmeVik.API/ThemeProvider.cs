// Small working replacement for the shared TalmeVik API (not the published assembly): what lends other mods its look.
using TMPro;
using UnityEngine;

namespace TalmeVik.API
{
    public abstract class ThemeProvider
    {
        public abstract float PixelsPerUnit { get; }
        public abstract Sprite Sprite(ThemePart part);
        public abstract Sprite Icon(string name);
        public abstract TMP_FontAsset Font(ThemeFont font);
        public abstract bool TryColor(ThemeColor color, out Color value);
    }
}
