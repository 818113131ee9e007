// Stand-in for the mod loader's BepInEx.Configuration.AcceptableValueBase (not the loader): what values a setting takes.
using System;

namespace BepInEx.Configuration
{
    public abstract class AcceptableValueBase
    {
        public Type ValueType { get; }

        protected AcceptableValueBase(Type valueType) { ValueType = valueType; }

        // The nearest acceptable value, or the value itself when none is near (a list).
        public abstract object Clamp(object value);
        public abstract bool IsValid(object value);
        // The "# Acceptable value…" comment line of the config file.
        public abstract string ToDescriptionString();
    }
}
