// Stand-in for Valheim Enchantment System's kg.ValheimEnchantmentSystem.EnchantmentPreview (not the
// mod): what an attempt on an item would need and give.
using UnityEngine;

namespace kg.ValheimEnchantmentSystem
{
    public class EnchantmentPreview
    {
        public bool CanSelect, CanAttempt, IsMaxedOut, HasRequirementDefinition, HasRequiredItems, UseBlessedScroll;
        public string BlockedMessage, RequirementStatusText, NextStatsTooltipText;
        public Sprite RequirementIcon;
        public EnchantmentAttemptSummary AttemptSummary;
    }
}
