// Stand-in for Grindstone Skills' GrindstoneSkills.SkillSort (not the mod): the orders its skills can
// be listed in.
namespace GrindstoneSkills
{
    public enum SkillSort { Default, Name, Level }
}
