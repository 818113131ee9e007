// Stand-in for Balrond Runeforging's BalrondItemRarity.LocalizationSystem.TranslationTool (not the
// mod): its own words, in English; other text goes to the game's localization.
using System.Collections.Generic;

namespace BalrondItemRarity.LocalizationSystem
{
    public static class TranslationTool
    {
        static readonly Dictionary<string, string> Words = new Dictionary<string, string>
        {
            { "$balrond_rarity_common", "Common" }, { "$balrond_rarity_uncommon", "Uncommon" }, { "$balrond_rarity_rare", "Rare" },
            { "$balrond_rarity_epic", "Epic" }, { "$balrond_rarity_legendary", "Legendary" },
            { "$balrond_runeforging_skill_name", "Runeforging" }, { "$balrond_runeforging_skill_desc", "Improves the rarity of gear." },
        };

        public static string Localize(string text) =>
            text != null && Words.TryGetValue(text, out string word) ? word : Localization.instance != null ? Localization.instance.Localize(text) : text;
    }
}
