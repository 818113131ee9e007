// Stand-in for Balrond Runeforging's BalrondItemRarity.UI.ImproveCost (not the mod): raising an item
// one tier costs its recipe's materials once per tier it will have; nothing at the top tier.
using System.Collections.Generic;

namespace BalrondItemRarity.UI
{
    public static class ImproveCost
    {
        public static List<ImproveCostEntry> GetCost(ItemDrop.ItemData item)
        {
            var cost = new List<ImproveCostEntry>();
            int level = RuneforgingPlugin.Level(item);
            Recipe recipe = item != null && level < 4 && ObjectDB.instance ? ObjectDB.instance.GetRecipe(item) : null;
            if (!recipe) return cost;
            foreach (Piece.Requirement r in recipe.m_resources)
                if (r.m_resItem && r.m_amount > 0) cost.Add(new ImproveCostEntry { Item = r.m_resItem, Amount = r.m_amount * (level + 1) });
            return cost;
        }
    }
}
