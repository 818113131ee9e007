// Stand-in for the mod loader's BepInEx.Configuration.ConfigDefinition (not the loader): a setting's section and key.
using System;

namespace BepInEx.Configuration
{
    public class ConfigDefinition : IEquatable<ConfigDefinition>
    {
        public string Section { get; }
        public string Key { get; }

        public ConfigDefinition(string section, string key)
        {
            // Only null is rejected here, while BepInEx's class also throws for sections or keys
            // that contain characters such as =, [, ] or line breaks.
            Section = section ?? throw new ArgumentNullException(nameof(section));
            Key = key ?? throw new ArgumentNullException(nameof(key));
        }

        public bool Equals(ConfigDefinition other) =>
            other != null && string.Equals(Key, other.Key) && string.Equals(Section, other.Section);
        public override bool Equals(object obj) => Equals(obj as ConfigDefinition);
        public override int GetHashCode() => Section.GetHashCode() * 397 ^ Key.GetHashCode();
        public override string ToString() => Section + "." + Key;
    }
}
