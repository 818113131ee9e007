// Stand-in for Passive Powers' PassivePowers.Utils (not the mod): whether a power's active use is
// switched on in its settings.
using System;

namespace PassivePowers
{
    public static class Utils
    {
        public static bool ActivePowerEnabled(string name)
        {
            foreach (string on in PassivePowers.activeBossPowers.Value.Split(','))
                if (string.Equals(on.Trim(), name.Trim(), StringComparison.Ordinal)) return true;
            return false;
        }
    }
}
