// Stand-in for the mod loader's BepInEx.Configuration.AcceptableValueRange<T> (not the loader): a value from Min to Max.
using System;

namespace BepInEx.Configuration
{
    public class AcceptableValueRange<T> : AcceptableValueBase where T : IComparable
    {
        public virtual T MinValue { get; }
        public virtual T MaxValue { get; }

        public AcceptableValueRange(T minValue, T maxValue) : base(typeof(T))
        {
            // Equal bounds pass this check, while BepInEx's own AcceptableValueRange throws unless
            // minValue is strictly lower than maxValue.
            if (maxValue.CompareTo(minValue) < 0) throw new ArgumentException("minValue has to be lower than maxValue");
            MinValue = minValue;
            MaxValue = maxValue;
        }

        public override object Clamp(object value)
        {
            if (MinValue.CompareTo(value) > 0) return MinValue;
            if (MaxValue.CompareTo(value) < 0) return MaxValue;
            return value;
        }

        public override bool IsValid(object value) => MinValue.CompareTo(value) <= 0 && MaxValue.CompareTo(value) >= 0;

        public override string ToDescriptionString() =>
            "# Acceptable value range: From " + TomlTypeConverter.ConvertToString(MinValue, typeof(T)) +
            " to " + TomlTypeConverter.ConvertToString(MaxValue, typeof(T));
    }
}
