// Small working replacement for the shared TalmeVik API (not the published assembly): what draws the gauges of mods.
namespace TalmeVik.API
{
    public abstract class GaugeProvider
    {
        public abstract bool Added(HudGauge g);
        public abstract void Removed(HudGauge g);
        public abstract void Updated(HudGauge g);
    }
}
