// Stand-in for Balrond Runeforging's BalrondItemRarity.RarityConfig (not the mod): the table of tiers.
using UnityEngine;

namespace BalrondItemRarity
{
    public static class RarityConfig
    {
        static readonly RarityDef[] Defs =
        {
            new RarityDef { Color = new Color(0.8f, 0.8f, 0.8f), LabelKey = "$balrond_rarity_common" },
            new RarityDef { Color = new Color(0.3f, 0.85f, 0.3f), LabelKey = "$balrond_rarity_uncommon" },
            new RarityDef { Color = new Color(0.25f, 0.55f, 1f), LabelKey = "$balrond_rarity_rare" },
            new RarityDef { Color = new Color(0.7f, 0.3f, 0.95f), LabelKey = "$balrond_rarity_epic" },
            new RarityDef { Color = new Color(1f, 0.6f, 0.1f), LabelKey = "$balrond_rarity_legendary" },
        };

        public static RarityDef Get(ItemRarity rarity) => Defs[(int)rarity];
    }
}
