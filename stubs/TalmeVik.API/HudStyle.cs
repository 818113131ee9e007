// Small working replacement for the shared TalmeVik API (not the published assembly): the look the host hands a HUD element (see HudElement.Restyle).
using UnityEngine;

namespace TalmeVik.API
{
    public class HudStyle
    {
        public bool HasPanel;
        public Color Panel;
        public bool HasAccent;
        public Color Accent;
        public float Background = 1f;
        public float Transparency;
        public float TextScale = 1f;
        public float Scale = 1f;
    }
}
