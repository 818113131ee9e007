// Stand-in for Balrond Runeforging's BalrondItemRarity.ItemRarity (not the mod): the five tiers.
namespace BalrondItemRarity
{
    public enum ItemRarity { Common = 0, Uncommon = 1, Rare = 2, Epic = 3, Legendary = 4 }
}
