// Small working replacement for the shared TalmeVik API (not the published assembly): the editor tab a HUD option shows on.
namespace TalmeVik.API
{
    public enum HudTab { Options, Function, Extra, Color }
}
