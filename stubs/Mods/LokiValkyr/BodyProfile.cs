// Stand-in for LokiValkyr's BodyProfile (not the mod): what a body offers. The second body (model 1)
// is its Valkyr: its own hairstyles, listed by id into its hair labels.
namespace LokiValkyr
{
    public class BodyProfile
    {
        public int[] Styles;
        public string[] HairLabels;

        private static readonly BodyProfile Valkyr = new BodyProfile
        {
            Styles = new[] { 4, 1, 6, 2 },
            HairLabels = new[] { "Shorn", "Twin braids", "Crown braid", "Loose", "War knot", "Ravenwing", "Storm crest" },
        };

        // The body's profile; none for a body that is not its Valkyr.
        public static BodyProfile For(Player player) => player && player.GetPlayerModel() == 1 ? Valkyr : null;
    }
}
