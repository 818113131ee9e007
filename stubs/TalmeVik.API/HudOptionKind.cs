// Small working replacement for the shared TalmeVik API (not the published assembly): the kinds of HUD option.
namespace TalmeVik.API
{
    public enum HudOptionKind { Toggle, Choice, Number, Colour }
}
