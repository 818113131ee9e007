// Small working replacement for the shared TalmeVik API (not the published assembly): the shapes a gauge can be drawn in.
namespace TalmeVik.API
{
    public enum GaugeShape { Bar = 0, Column = 1, Ring = 2, Arc = 3, Square = 4 }
}
