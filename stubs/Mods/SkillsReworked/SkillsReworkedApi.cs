// Stand-in for Skills Reworked's SkillsReworked.Api.SkillsReworkedApi (not the mod): the level's
// skill id.
namespace SkillsReworked.Api
{
    public static class SkillsReworkedApi
    {
        public static Skills.SkillType LevelSkillType => SkillsReworked.Bootstrap.AttributeRegistry.LevelSkillType;
    }
}
