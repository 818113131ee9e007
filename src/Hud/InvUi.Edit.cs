/*
 * EditKind lists eight kinds of editable entry, from section to select.
 */
namespace LanlaNia.Hud
{
    public enum EditKind
    {
        Section,
        Toggles,
        Seg,
        Chips,
        Slider,
        Color,
        Text,
        Select
    }
}
