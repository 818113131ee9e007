// Small working replacement for the shared TalmeVik API (not the published assembly): one setting a HUD element offers, kept as text
// (toggle "true"/"false", choice index, number in invariant culture, colour "#RRGGBBAA").
using System;
using System.Globalization;
using UnityEngine;

namespace TalmeVik.API
{
    public class HudOption
    {
        public HudOptionKind Kind { get; }
        public string Id { get; }
        public Func<string> Title { get; }
        public string Default { get; }
        public string Value { get; private set; }
        public event Action<HudOption> Changed;

        public Func<string> Section { get; set; }
        public HudTab Tab { get; set; }
        public Func<bool> Enabled { get; set; }
        public bool Usable => Enabled == null || Enabled();

        public float Min { get; internal set; }
        public float Max { get; internal set; }
        public float Step { get; internal set; }
        public Func<float, string> Shown { get; internal set; }
        internal Func<string[]> NamesOf;

        internal HudOption(HudOptionKind kind, string id, Func<string> title, string def)
        {
            Kind = kind; Id = id; Title = title; Default = def; Value = def;
        }

        public string[] Names() => NamesOf?.Invoke() ?? new string[0];

        public bool Bool => Value == "true";
        public int Index => int.TryParse(Value, NumberStyles.Integer, CultureInfo.InvariantCulture, out int i) ? i : 0;
        public float Number => float.TryParse(Value, NumberStyles.Float, CultureInfo.InvariantCulture, out float f) ? f : 0f;
        public string Text => Value;
        public Color Color => TryColor(Value, out Color c) ? c : Color.white;

        // False when the text doesn't fit the kind; a number out of range is clamped.
        public bool Set(string value)
        {
            string v;
            switch (Kind)
            {
                case HudOptionKind.Toggle:
                    if (!bool.TryParse(value, out bool b)) return false;
                    v = b ? "true" : "false";
                    break;
                case HudOptionKind.Choice:
                    if (!int.TryParse(value, NumberStyles.Integer, CultureInfo.InvariantCulture, out int i) || i < 0) return false;
                    int n = Names().Length;
                    if (n > 0 && i >= n) return false;
                    v = i.ToString(CultureInfo.InvariantCulture);
                    break;
                case HudOptionKind.Number:
                    if (!float.TryParse(value, NumberStyles.Float, CultureInfo.InvariantCulture, out float f) || float.IsNaN(f)) return false;
                    v = Num(Mathf.Clamp(f, Min, Max));
                    break;
                default:
                    if (string.IsNullOrEmpty(value)) v = Default;
                    else if (TryColor(value, out Color c)) v = Hex(c);
                    else return false;
                    break;
            }
            if (v != Value)
            {
                Value = v;
                Changed?.Invoke(this);
            }
            return true;
        }

        public bool Set(bool value) => Set(value ? "true" : "false");
        public bool Set(int value) => Set(value.ToString(CultureInfo.InvariantCulture));
        public bool Set(float value) => Set(Num(value));

        public void Reset() => Set(Default);

        internal static string Num(float f) => f.ToString("R", CultureInfo.InvariantCulture);

        internal static string Hex(Color c) =>
            "#" + B(c.r).ToString("X2") + B(c.g).ToString("X2") + B(c.b).ToString("X2") + B(c.a).ToString("X2");

        static int B(float x) => Mathf.Clamp(Mathf.RoundToInt(x * 255f), 0, 255);

        static bool TryColor(string s, out Color c)
        {
            c = Color.white;
            if (string.IsNullOrEmpty(s)) return false;
            if (s[0] == '#') s = s.Substring(1);
            if ((s.Length != 6 && s.Length != 8) || !uint.TryParse(s, NumberStyles.HexNumber, CultureInfo.InvariantCulture, out uint u)) return false;
            if (s.Length == 6) u = u << 8 | 0xFF;
            c = new Color((u >> 24 & 0xFF) / 255f, (u >> 16 & 0xFF) / 255f, (u >> 8 & 0xFF) / 255f, (u & 0xFF) / 255f);
            return true;
        }
    }
}
