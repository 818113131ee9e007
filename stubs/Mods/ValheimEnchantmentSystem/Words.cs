// Stand-in for Valheim Enchantment System's words (not the mod): its English texts (its scrolls, the
// attempt's messages, its guide's categories and its status lines, the level line of an item's
// tooltip and the damage of its stats), added to the game's language each time the game sets one up.
using System.Collections.Generic;

namespace kg.ValheimEnchantmentSystem
{
    public static class Words
    {
        static readonly Dictionary<string, string> English = new Dictionary<string, string>
        {
            { "ves_scroll", "Enchant scroll" }, { "ves_scroll_description", "Raises an item's enchantment by one level." },
            { "ves_scroll_blessed", "Blessed enchant scroll" },
            { "ves_scroll_blessed_description", "Raises an item's enchantment by one level; a failure drops the level instead of breaking the item." },
            { "enchantment_success", "Enchantment succeeded" }, { "enchantment_fail_down", "Enchantment failed, the level dropped" },
            { "enchantment_fail_broke", "Enchantment failed, the item broke" }, { "enchantment_cannotbeenchanted", "This item can't be enchanted" },
            { "enchantment_maxedout", "Enchantment is at its highest level" }, { "enchantment_noscroll", "No scroll to enchant with" },
            { "enchantment_basechance", "Base chance" }, { "enchantment_canbeenchantedwith", "Can be enchanted with" },
            { "enchantment_info_reqs", "Requirements" }, { "enchantment_info_stats", "Stats" }, { "enchantment_info_chances", "Chances" },
            { "enchantment_level", "Enchantment level" }, { "enchantment_damage", "Damage" },
        };

        public static void Add(Localization __instance)
        {
            foreach (KeyValuePair<string, string> w in English) __instance.AddWord(w.Key, w.Value);
        }
    }
}
