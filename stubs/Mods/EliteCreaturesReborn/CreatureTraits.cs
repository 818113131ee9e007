// Stand-in for Elite Creatures Reborn's EliteCreaturesReborn.Traits.CreatureTraits (not the mod):
// a creature's traits read back from its star count and trait mask.
using System.Collections.Generic;

namespace EliteCreaturesReborn.Traits
{
    public class CreatureTraits
    {
        readonly int _mask;

        // The star count rides along with the mask; the traits come from the mask alone.
        public CreatureTraits(int value, int mask) { _mask = mask; }

        // The traits whose bits are set, in their order.
        public IEnumerable<Trait> Active()
        {
            foreach (Trait t in System.Enum.GetValues(typeof(Trait)))
                if ((_mask & (1 << (int)t)) != 0) yield return t;
        }
    }
}
