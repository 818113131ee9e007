// Small working replacement for the shared TalmeVik API (not the published assembly): the picture parts a theme draws.
namespace TalmeVik.API
{
    public enum ThemePart
    {
        Panel, PanelInner, Card, Button, ButtonHover, Cta, CtaHover, Search, SearchFocus, WeightBar,
        RowHover, RowSelected, Tab, TabHover, TabSelected, Track, Chip, AccentRule
    }
}
