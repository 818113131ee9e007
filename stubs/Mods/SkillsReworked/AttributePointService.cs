// Stand-in for Skills Reworked's SkillsReworked.Systems.Attributes.AttributePointService (not the
// mod): the points a character has earned - those a new character starts with, one a level, and
// with prestige ranks the milestone points at every milestone of levels.
using SkillsReworked.Bootstrap;
using SkillsReworked.Persistence;
using SkillsReworked.UI.SkillPanel;
using UnityEngine;

namespace SkillsReworked.Systems.Attributes
{
    public static class AttributePointService
    {
        public static bool PrestigeAddsPoints => ModConfig.PrestigeEnabled && ModConfig.PrestigeMilestonePoints > 0;

        internal static int Earned(Player player)
        {
            int level = Mathf.FloorToInt(player.GetSkills().GetSkillLevel(AttributeRegistry.LevelSkillType));
            int points = SkillUiController.BaseAvailablePoints + level;
            if (PrestigeAddsPoints && ModConfig.MilestoneInterval > 0)
                points += PlayerProgressionStore.GetPrestigeRank(player) * ModConfig.PrestigeMilestonePoints * (level / ModConfig.MilestoneInterval);
            return points;
        }
    }
}
