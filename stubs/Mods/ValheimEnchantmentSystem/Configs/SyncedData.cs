// Stand-in for Valheim Enchantment System's kg.ValheimEnchantmentSystem.Configs.SyncedData (not the
// mod): its settings and rules: which items take which scrolls (weapons, armour, shields and tools;
// one stack), the highest level, the chance of each level and the colour of each level's tier.
using BepInEx.Configuration;
using UnityEngine;

namespace kg.ValheimEnchantmentSystem.Configs
{
    public static class SyncedData
    {
        public class SingleReq
        {
            public string prefab;
        }

        public class EnchantReqs
        {
            public SingleReq enchant_prefab;
            public SingleReq blessed_enchant_prefab;
        }

        public static ConfigEntry<bool> BlessedScrollsPreventBreak { get; private set; }
        static ConfigEntry<int> _maxLevel;

        // Tiers of three levels each, the last one open-ended.
        static readonly string[] TierColors = { "5EC95E", "4FA3FF", "B05CFF", "FFB13B" };

        internal static void Bind(ConfigFile cfg)
        {
            BlessedScrollsPreventBreak = cfg.Bind("Enchantment", "BlessedScrollsPreventBreak", true, "A failed attempt with a blessed scroll lowers the level instead of breaking the item.");
            _maxLevel = cfg.Bind("Enchantment", "MaxLevel", 10, "The highest enchant level.");
        }

        public static string GetColor(string prefab, int level, out int tier, bool withAlpha, string fallback)
        {
            tier = level <= 0 ? -1 : Mathf.Min((level - 1) / 3, TierColors.Length - 1);
            if (tier < 0 || GetReqs(prefab) == null) return fallback;
            return "#" + TierColors[tier] + (withAlpha ? "FF" : "");
        }

        public static EnchantReqs GetReqs(string prefab)
        {
            GameObject go = ObjectDB.instance && !string.IsNullOrEmpty(prefab) ? ObjectDB.instance.GetItemPrefab(prefab) : null;
            ItemDrop drop = go ? go.GetComponent<ItemDrop>() : null;
            if (drop == null || drop.m_itemData.m_shared.m_maxStackSize > 1) return null;
            switch (drop.m_itemData.m_shared.m_itemType)
            {
                case ItemDrop.ItemData.ItemType.OneHandedWeapon:
                case ItemDrop.ItemData.ItemType.TwoHandedWeapon:
                case ItemDrop.ItemData.ItemType.TwoHandedWeaponLeft:
                case ItemDrop.ItemData.ItemType.Bow:
                case ItemDrop.ItemData.ItemType.Shield:
                case ItemDrop.ItemData.ItemType.Helmet:
                case ItemDrop.ItemData.ItemType.Chest:
                case ItemDrop.ItemData.ItemType.Legs:
                case ItemDrop.ItemData.ItemType.Shoulder:
                case ItemDrop.ItemData.ItemType.Tool:
                    return new EnchantReqs
                    {
                        enchant_prefab = new SingleReq { prefab = Items_Structures.ScrollRegistry.Scroll },
                        blessed_enchant_prefab = new SingleReq { prefab = Items_Structures.ScrollRegistry.Blessed },
                    };
                default:
                    return null;
            }
        }

        public static bool IsLevelEnchantable(string prefab, int level, bool isWeapon)
            => GetReqs(prefab) != null && level < MaxLevel;

        internal static int MaxLevel => _maxLevel.Value;

        // The chance in percent of raising an item from this level.
        internal static double GetChance(int level) => Mathf.Max(10, 100 - 10 * level);

        // The damage bonus in percent of an item at this level.
        internal static int GetDamageBonus(int level) => 5 * level;
    }
}
