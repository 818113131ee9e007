// Stand-in for Balrond Runeforging's BalrondItemRarity.RarityDef (not the mod): a tier's colour and
// its label in the current language.
using BalrondItemRarity.LocalizationSystem;
using UnityEngine;

namespace BalrondItemRarity
{
    public class RarityDef
    {
        public Color Color;
        internal string LabelKey;

        public string LocalizedLabel => TranslationTool.Localize(LabelKey);
    }
}
