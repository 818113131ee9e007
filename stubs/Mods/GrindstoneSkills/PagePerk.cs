// Stand-in for Grindstone Skills' GrindstoneSkills.PagePerk (not the mod): a perk of a skill and the
// level it opens at.
namespace GrindstoneSkills
{
    public class PagePerk
    {
        public string Name { get; internal set; }
        public float Level { get; internal set; }
        public string Tip { get; internal set; }
    }
}
