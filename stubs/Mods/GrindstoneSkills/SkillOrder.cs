// Stand-in for Grindstone Skills' GrindstoneSkills.SkillOrder (not the mod): the chosen sort of the
// skill list, kept in its settings.
using BepInEx.Configuration;

namespace GrindstoneSkills
{
    public static class SkillOrder
    {
        static ConfigEntry<SkillSort> _sort;

        internal static void Bind(ConfigFile config)
        {
            _sort = config.Bind("Book", "Sort", SkillSort.Default, "How the skill list is sorted.");
        }

        public static SkillSort Current => _sort.Value;

        public static void Choose(SkillSort sort) { _sort.Value = sort; }
    }
}
