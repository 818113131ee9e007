// Stand-in for Grindstone Skills' Translations.Lang (not the mod): its English words by key; a key
// it has no word for comes back as it is.
using System.Collections.Generic;

namespace Translations
{
    public static class Lang
    {
        static readonly Dictionary<string, string> English = new Dictionary<string, string>
        {
            { "gs_book_sort_by", "Sort by" },
            { "gs_book_sort_default", "Default" },
            { "gs_book_sort_name", "Name" },
            { "gs_book_sort_level", "Level" },
            { "gs_book_perks", "Perks" },
            { "gs_book_perk_unlocked", "unlocked" },
            { "gs_book_perk_at_level", "at level $1" },
            { "gs_book_level", "Level $1" },
            { "gs_book_level_progress", "$1% towards level $2" },
            { "gs_book_level_highest", "mastered" },
            { "gs_raised_by", "Raised by" },
            { "gs_effects", "Effects" },
            { "gs_axes_about", "The craft of the axe, in the woods and in battle." },
            { "gs_axes_raise", "Hitting trees and foes with an axe" },
            { "gs_axes_chop", "Stronger chopping fells trees sooner" },
            { "gs_term_chop", "chopping" },
            { "gs_term_chop_tip", "Damage dealt to trees and logs." },
            { "gs_axes_damage", "More damage with axes" },
            { "gs_perk_lumberjack", "Lumberjack" },
            { "gs_perk_lumberjack_tip", "Trees fall in fewer blows." },
            { "gs_perk_cleave", "Cleave" },
            { "gs_perk_cleave_tip", "A swing hits every foe in front." },
            { "gs_blocking_about", "Holding the line behind a shield." },
            { "gs_blocking_raise", "Blocking blows" },
            { "gs_perk_bulwark", "Bulwark" },
            { "gs_perk_bulwark_tip", "Blocking costs less stamina." },
        };

        public static string Get(string key) => English.TryGetValue(key, out string word) ? word : key;
    }
}
