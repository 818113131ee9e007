// Stand-in for Grindstone Skills' GrindstoneSkills.SkillPage (not the mod): a skill's page of the
// book as read at a level.
using System.Collections.Generic;

namespace GrindstoneSkills
{
    public class SkillPage
    {
        public float Level { get; internal set; }
        public string About { get; internal set; }
        public IEnumerable<PageEntry> Entries { get; internal set; }
        public IEnumerable<PagePerk> Perks { get; internal set; }
    }
}
