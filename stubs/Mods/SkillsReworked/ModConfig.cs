// Stand-in for Skills Reworked's SkillsReworked.Bootstrap.ModConfig (not the mod): its settings.
using BepInEx.Configuration;

namespace SkillsReworked.Bootstrap
{
    public static class ModConfig
    {
        static ConfigEntry<bool> _prestige;
        static ConfigEntry<int> _milestonePoints, _milestoneInterval;
        static ConfigEntry<string> _attributes;

        internal static void Bind(ConfigFile config)
        {
            _prestige = config.Bind("Prestige", "Enabled", true, "Whether a character at the highest level can start over at a higher rank.");
            _milestonePoints = config.Bind("Prestige", "Milestone points", 1, "Points each prestige rank adds at every milestone of levels.");
            _milestoneInterval = config.Bind("Prestige", "Milestone interval", 10, "Levels between two milestones.");
            _attributes = config.Bind("Attributes", "Active", "Strength,Dexterity,Intellect", "The attributes in use.");
        }

        public static bool PrestigeEnabled => _prestige.Value;
        public static int PrestigeMilestonePoints => _milestonePoints.Value;
        public static int MilestoneInterval => _milestoneInterval.Value;
        internal static string ActiveAttributes => _attributes.Value;
    }
}
