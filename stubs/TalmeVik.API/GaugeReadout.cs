// Small working replacement for the shared TalmeVik API (not the published assembly): what a gauge's text shows.
namespace TalmeVik.API
{
    public enum GaugeReadout { None = 0, Number = 1, ValueMax = 2, Percent = 3 }
}
