namespace LanlaNia.Core
{
    /// <summary>
    /// The look settings an external HUD element may ask for, as bits of its look mask; each
    /// equals what Prefs.Elem.LookBit gives for the setting, since Elem.Wants tests that mask.
    /// </summary>
    public static class HudWants
    {
        public const int Tint = 1;          // PanelColor
        public const int Accent = 2;        // AccentColor
        public const int Background = 4;
        public const int Transparency = 8;
        public const int Caption = 32;      // the caption settings
    }
}
