// Small working replacement for the shared TalmeVik API (not the published assembly): the colours a theme names.
namespace TalmeVik.API
{
    public enum ThemeColor { Text, TextMuted, Accent, Ok, Blood, Focus, AccentText, Disabled }
}
