using LanlaNia.Theme;
using TMPro;

namespace LanlaNia.Hud
{
    /// <summary>The game's floating damage numbers, set in the mod's bold face.</summary>
    public static class DamageStyle
    {
        public static void Apply(TMP_Text text)
        {
            TMP_FontAsset font = Fonts.Bold ?? Fonts.SemiBold;
            // Nothing changes until the mod's fonts exist.
            if (!font || text.font == font) return;
            // Size and colour stay the game's: it colours the number by damage kind and fades it.
            text.font = font;
        }
    }
}
