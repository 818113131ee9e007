// Stand-in for Skills Reworked's SkillsReworked.Systems.Prestige.PrestigeFlow (not the mod): a
// character may rise a prestige rank once its level is at the highest.
using SkillsReworked.Bootstrap;

namespace SkillsReworked.Systems.Prestige
{
    public static class PrestigeFlow
    {
        public static bool CanStart(Player player, out string reason)
        {
            reason = null;
            if (!ModConfig.PrestigeEnabled) reason = "prestige is off";
            else if (player.GetSkills().GetSkillLevel(AttributeRegistry.LevelSkillType) < Skills.c_maxLevel) reason = "the level is below the highest";
            return reason == null;
        }
    }
}
