// Small working replacement for the shared TalmeVik API (not the published assembly): the fonts a theme names.
namespace TalmeVik.API
{
    public enum ThemeFont { Regular, Medium, Display }
}
