// Stand-in for Path of Valheiman's PassiveTree.L (not the mod): its own words. T gives a word's text
// (the word itself when it has none), Id a key's text or the fallback.
using System.Collections.Generic;

namespace PassiveTree
{
    public static class L
    {
        private static readonly Dictionary<string, string> Words = new Dictionary<string, string>
        {
            { "rarity.common", "Common" }, { "rarity.magic", "Magic" }, { "rarity.rare", "Rare" },
            { "rarity.epic", "Epic" }, { "rarity.legendary", "Legendary" },
            { "no effect", "No effect" },
            { "type.weapon", "Weapon" }, { "type.armor", "Armor" }, { "type.item", "Item" },
            { "ui.lootfilter.title", "Loot Filter" },
            { "empty", "Empty" }, { "unsupported", "This cannot change its look" }, { "hidden", "Hidden" },
            { "hiddenTip", "Worn but not shown" }, { "lockedTip", "Not yet unlocked" }, { "reset", "Own look" },
            { "choose", "Choose a piece" }, { "transmogDone", "New looks applied" }, { "invalid", "That does not fit here" },
            { "noRunes", "Not enough runes of guise" }, { "cannotHide", "This piece cannot be hidden" }, { "locked", "That look is locked" },
            { "selectLook", "Select a look" }, { "noRune", "Not enough runes of guise" },
        };

        public static string T(string s) => s != null && Words.TryGetValue(s, out string t) ? t : s;

        public static string Id(string key, string fallback) => key != null && Words.TryGetValue(key, out string t) ? t : fallback;
    }
}
