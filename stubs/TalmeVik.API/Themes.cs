// Small working replacement for the shared TalmeVik API (not the published assembly): the theme registry. A mod's look-ups go to the registered
// provider (null / false without one: the mod keeps its own); Version moves when the provider registers,
// leaves or Refreshes, so a mod knows to look again.
using TMPro;
using UnityEngine;

namespace TalmeVik.API
{
    public static class Themes
    {
        static readonly Providers<ThemeProvider> All = new Providers<ThemeProvider>();

        public static int Version { get; private set; }

        public static void Register(string owner, ThemeProvider provider) { All.Set(owner, provider); Version++; }
        public static void Unregister(string owner) { if (All.Drop(owner)) Version++; }

        // The provider's look changed.
        public static void Refresh() => Version++;

        public static float PixelsPerUnit => All.Current != null ? All.Current.PixelsPerUnit : 100f;
        public static Sprite Sprite(ThemePart part) => All.Current?.Sprite(part);
        public static Sprite Icon(string name) => All.Current?.Icon(name);
        public static TMP_FontAsset Font(ThemeFont font) => All.Current?.Font(font);

        public static bool TryColor(ThemeColor color, out Color value)
        {
            value = default(Color);
            return All.Current != null && All.Current.TryColor(color, out value);
        }
    }
}
