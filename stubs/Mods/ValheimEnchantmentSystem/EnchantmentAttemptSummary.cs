// Stand-in for Valheim Enchantment System's kg.ValheimEnchantmentSystem.EnchantmentAttemptSummary (not
// the mod): the odds of an attempt and what a failure does, in words.
namespace kg.ValheimEnchantmentSystem
{
    public class EnchantmentAttemptSummary
    {
        public double FinalChancePercent;
        public string ChanceBreakdownText;
        public string FailureBreakdownText;
    }
}
