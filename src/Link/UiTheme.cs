/*
 * Answers theme queries by mapping each requested part, icon, font and colour onto this mod's
 * Skin, Phosphor, Fonts and Palette helpers. Most sprite parts become sliced skins built from a
 * Styles entry, and one part is a gradient.
 */
using TalmeVik.API;
using LanlaNia.Core;
using LanlaNia.Theme;
using TMPro;
using UnityEngine;

namespace LanlaNia.Link
{
    // ── Theme — advice, not mandate. ──
    public sealed class UiTheme : ThemeProvider
    {
        public override float PixelsPerUnit
        {
            get { return Skin.Ppu; }
        }

        public override Sprite Sprite(ThemePart part)
        {
            switch (part)
            {
                case ThemePart.Panel: return Skin.Sliced(64, Styles.Panel);
                case ThemePart.PanelInner: return Skin.Sliced(48, Styles.PanelInner);
                case ThemePart.Card: return Skin.Sliced(40, Styles.Card);
                case ThemePart.Button: return Skin.Sliced(36, Styles.BtnDark);
                case ThemePart.ButtonHover: return Skin.Sliced(36, Styles.BtnDarkHover);
                case ThemePart.Cta: return Skin.Sliced(36, Styles.Btn);
                case ThemePart.CtaHover: return Skin.Sliced(36, Styles.BtnHover);
                case ThemePart.Search: return Skin.Sliced(32, Styles.Search);
                case ThemePart.SearchFocus: return Skin.Sliced(32, Styles.SearchFocus);
                case ThemePart.WeightBar: return Skin.Sliced(32, Styles.Req);
                case ThemePart.RowHover: return Skin.Sliced(32, Styles.RowHover);
                case ThemePart.RowSelected: return Skin.Sliced(32, Styles.RowOn);
                case ThemePart.Tab: return Skin.Sliced(32, Styles.TabBox);
                case ThemePart.TabHover: return Skin.Sliced(32, Styles.TabBoxHover);
                case ThemePart.TabSelected: return Skin.Sliced(32, Styles.TabBoxOn);
                case ThemePart.Track: return Skin.Sliced(12, Styles.Track);
                case ThemePart.Chip: return Skin.Sliced(28, Styles.Chip);
                // The accent rule is the only part that does not use a sliced style. It is a
                // horizontal gradient from Palette.Clear to Palette.Brass55.
                case ThemePart.AccentRule: return Skin.HGradient(64, Palette.Clear, Palette.Brass55);
                // Parts without a mapping return null instead of a fallback sprite, so callers
                // must cope with a missing sprite.
                default: return null;
            }
        }

        public override Sprite Icon(string name)
        {
            return Phosphor.Get(name);
        }

        public override TMP_FontAsset Font(ThemeFont font)
        {
            // Medium and Display each fall back one step when their preferred font is null.
            // Display falls back to SemiBold, so if both Forum and SemiBold are null it returns
            // null.
            if (font == ThemeFont.Medium) return Fonts.SemiBold ?? Fonts.Regular;
            if (font == ThemeFont.Display) return Fonts.Forum ?? Fonts.SemiBold;
            // Every other font value, Regular included, gets the regular face.
            return Fonts.Regular;
        }

        public override bool TryColor(ThemeColor color, out Color value)
        {
            switch (color)
            {
                case ThemeColor.Text: value = Palette.Parchment; return true;
                case ThemeColor.TextMuted: value = Palette.Ash; return true;
                case ThemeColor.Accent: value = Palette.Gold; return true;
                case ThemeColor.Ok: value = Palette.Moss; return true;
                case ThemeColor.Blood: value = Palette.Blood; return true;
                // Focus is the one colour built inline from a hex value at full alpha. Every other
                // colour comes from a named Palette entry.
                case ThemeColor.Focus: value = Palette.Hex(0xE0B53F, 1f); return true;
                case ThemeColor.AccentText: value = Palette.AmberText; return true;
                case ThemeColor.Disabled: value = Palette.Shade(0.45f); return true;
                // Following the Try pattern, false with a default colour means this theme supplies
                // no value for that colour.
                default: value = default(Color); return false;
            }
        }
    }
}
