// Stand-in for Path of Valheiman's PassiveTree.StatSet (not the mod): what a player's taken talents
// add up to, one value a talent; a talent is had while its value is above zero.
using System.Collections.Generic;

namespace PassiveTree
{
    public class StatSet
    {
        private readonly Dictionary<Stat, float> _values = new Dictionary<Stat, float>();

        public bool Has(Stat stat) => Get(stat) > 0f;

        public float Get(Stat stat) => _values.TryGetValue(stat, out float v) ? v : 0f;

        // A talent taken (a value above zero) or refunded (zero).
        public void Set(Stat stat, float value)
        {
            if (value > 0f) _values[stat] = value;
            else _values.Remove(stat);
        }
    }
}
