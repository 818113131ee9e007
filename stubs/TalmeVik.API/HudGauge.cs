// Small working replacement for the shared TalmeVik API (not the published assembly): one gauge a mod shows: a value out of a maximum,
// drawn by the host. The host reads Value, Text, Busy and Visible every frame; after changing anything else
// the mod calls HudGauges.Update.
using System.Collections.Generic;
using UnityEngine;

namespace TalmeVik.API
{
    public class HudGauge
    {
        public string Owner { get; internal set; }
        public string Id { get; }
        public string Title { get; set; }
        public float Value { get; set; }
        public float Max { get; set; } = 1f;
        public float Fraction => Max > 0f ? Mathf.Clamp01(Value / Max) : 0f;
        // Shown instead of the number when set.
        public string Text { get; set; }
        public Sprite Icon { get; set; }
        public Vector2 Anchor { get; set; } = new Vector2(0.5f, 0.5f);
        public Vector2 Offset { get; set; }
        public GaugeShape Shape { get; set; }
        public GaugeShape[] Shapes { get; set; } = { GaugeShape.Bar, GaugeShape.Column, GaugeShape.Ring, GaugeShape.Arc, GaugeShape.Square };
        public float Length { get; set; } = 200f;
        public float Thickness { get; set; } = 12f;
        public float Diameter { get; set; } = 64f;
        public GaugeReadout Readout { get; set; } = GaugeReadout.Number;
        // Pulses at or below this fraction; below 0: never.
        public float Warn { get; set; } = -1f;
        public bool Busy { get; set; }
        public bool Visible { get; set; } = true;
        Color _fill;
        public bool HasFill { get; private set; }
        public Color Fill { get => _fill; set { _fill = value; HasFill = true; } }
        public List<GaugeStop> Stops { get; } = new List<GaugeStop>(2);
        public int Revision { get; internal set; }
        // The host's handle of the drawn gauge.
        public HudElement Element { get; set; }

        public HudGauge(string id, string title) { Id = id; Title = title; }

        public bool Offers(GaugeShape s) => System.Array.IndexOf(Shapes, s) >= 0;

        // The colour at fraction f: that of the lowest stop at or above f (its colour from stops, index for
        // index with Stops), else glow.
        public Color ColorAt(float f, Color glow, Color[] stops)
        {
            int best = -1;
            for (int i = 0; i < Stops.Count; i++)
                if (f <= Stops[i].At && (best < 0 || Stops[i].At < Stops[best].At)) best = i;
            if (best < 0) return glow;
            return stops != null && best < stops.Length ? stops[best] : Stops[best].Color;
        }
    }
}
