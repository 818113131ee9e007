// Small working replacement for the shared TalmeVik API (not the published assembly): a colour a gauge takes at or below a fraction.
using UnityEngine;

namespace TalmeVik.API
{
    public class GaugeStop
    {
        public float At { get; }
        public Color Color { get; }

        public GaugeStop(float at, Color color) { At = at; Color = color; }
    }
}
