// Small working replacement for the shared TalmeVik API (not the published assembly): what hosts the HUD elements of mods.
namespace TalmeVik.API
{
    public abstract class HudProvider
    {
        public abstract void Added(HudElement e);
        public abstract void Removed(HudElement e);
        public abstract void Updated(HudElement e);
    }
}
