// Stand-in for Balrond Runeforging's BalrondItemRarity.UI.ImproveCostEntry (not the mod): one
// material of an improvement and how many of it.
namespace BalrondItemRarity.UI
{
    public class ImproveCostEntry
    {
        public ItemDrop Item;
        public int Amount;
    }
}
