using TalmeVik.API;
using LanlaNia.Hud;

namespace LanlaNia.Link
{
    /// <summary>How TalmeVik.API.HudGauges reaches the UI: a gauge becomes a bar on the status stack.</summary>
    public sealed class UiGauges : GaugeProvider
    {
        /// <summary>
        /// Whatever GaugeViews.Add returns is passed back as the provider's answer.
        /// </summary>
        public override bool Added(HudGauge gauge) => GaugeViews.Add(gauge);
        public override void Removed(HudGauge gauge) => GaugeViews.Remove(gauge);
        public override void Updated(HudGauge gauge) => GaugeViews.Update(gauge);
    }
}
