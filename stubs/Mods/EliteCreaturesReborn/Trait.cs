// Stand-in for Elite Creatures Reborn's traits (not the mod): what an elite creature can be; each
// trait is one bit of the creature's mask, in this order.
namespace EliteCreaturesReborn.Traits
{
    public enum Trait { Swift, Armored, Burning, Frozen, Venomous, Shocking }
}
