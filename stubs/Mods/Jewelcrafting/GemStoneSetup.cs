// Stand-in for Jewelcrafting's Jewelcrafting.GemStoneSetup (not the mod): its items, made once through
// the shared ModItems, which adds them to the game's item and network prefab lists as those wake: gems
// of two colours in tier 1 and a red one in tier 2 (GemInfos, by item name), a necklace and a ring.
using System.Collections.Generic;
using UnityEngine;

namespace Jewelcrafting
{
    public static class GemStoneSetup
    {
        public class GemInfo
        {
            public int Tier;
            public Color Color;
            public string Prefab;
        }

        public static readonly Dictionary<string, GemInfo> GemInfos = new Dictionary<string, GemInfo>();

        internal static void Init()
        {
            if (ModItems.Made) return;
            Gem("JC_Red_Gem_1", "$jc_gem_red", 1, new Color(0.9f, 0.2f, 0.2f));
            Gem("JC_Blue_Gem_1", "$jc_gem_blue", 1, new Color(0.2f, 0.4f, 0.9f));
            Gem("JC_Red_Gem_2", "$jc_gem_red_perfect", 2, new Color(1f, 0.1f, 0.3f));
            ModItems.Make("JC_Necklace_Red", "$jc_necklace_red", ItemDrop.ItemData.ItemType.Utility, 0.1f);
            ModItems.Make("JC_Ring_Blue", "$jc_ring_blue", ItemDrop.ItemData.ItemType.Utility, 0.1f);
        }

        static void Gem(string prefab, string token, int tier, Color color)
        {
            ModItems.Make(prefab, token, ItemDrop.ItemData.ItemType.Material, 0.1f).m_itemData.m_shared.m_maxStackSize = 10;
            GemInfos[token] = new GemInfo { Tier = tier, Color = color, Prefab = prefab };
        }
    }
}
