using UnityEngine;

namespace LanlaNia.Core
{
    /// <summary>
    /// The colours and curves of the bar alerts: a hit or a stagger flashes red, an upgrade flashes
    /// gold, a low value pulses toward blood.
    /// </summary>
    public static class Alerts
    {
        /// <summary>How long a flash lasts; the views count their timers against it.</summary>
        private const float Span = 0.7f;

        public static readonly Color BloodBright = Palette.Hex(0xFF7A68);
        public static readonly Color BloodDeep   = Palette.Hex(0x8E1F1A);
        public static readonly Color BloodTop    = Palette.Hex(0xE2675C);
        public static readonly Color BloodBottom = Palette.Hex(0xA32D27);
        public static readonly Color RedTint     = Palette.Hex(0xFF8B7E);
        public static readonly Color GoldTop     = Palette.Hex(0xF6DB8C);
        public static readonly Color GoldBottom  = Palette.Hex(0xC9A24A);
        public static readonly Color GoldTint    = Palette.Hex(0xFFE3A0);

        /// <summary>
        /// 1 at the moment of the flash, blinking at <paramref name="speed"/> per second and fading
        /// out over the span; 0 once the span is over.
        /// </summary>
        public static float Flash(float timer, float speed)
        {
            if (timer < 0f || timer >= Span) return 0f;
            float fade = 1f - timer / Span;
            return fade * (0.5f + 0.5f * Mathf.Cos(timer * speed * Mathf.PI * 2f));
        }

        /// <summary>A steady 0..1 pulse, <paramref name="speed"/> times a second, on unscaled time so a pause doesn't freeze it.</summary>
        public static float Pulse(float speed)
        {
            return 0.5f - 0.5f * Mathf.Cos(Time.unscaledTime * speed * Mathf.PI * 2f);
        }

        /// <summary>A sideways jolt in units, dying out over the span of a flash.</summary>
        public static float Shake(float timer)
        {
            if (timer < 0f || timer >= Span) return 0f;
            float fade = 1f - timer / Span;
            return 4f * fade * fade * Mathf.Sin(timer * 70f);
        }
    }
}
