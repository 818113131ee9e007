// Stand-in for Grindstone Skills' GrindstoneSkills.PageEntry (not the mod): one line of a page, or a
// heading; a line may name a term with its tip.
namespace GrindstoneSkills
{
    public class PageEntry
    {
        public string Text { get; internal set; }
        public string Term { get; internal set; }
        public string Tip { get; internal set; }
        public bool IsHeading { get; internal set; }
    }
}
