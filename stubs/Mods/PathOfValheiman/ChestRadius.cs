// Stand-in for Path of Valheiman's PassiveTree.ChestRadius (not the mod): its chest-radius talent.
// Taken while the talent is had, Reach is how far its chests reach (ten metres, and what the talent
// adds), Showing whether its radius view is on.
namespace PassiveTree
{
    public static class ChestRadius
    {
        private const float Base = 10f;

        public static bool Showing;

        public static bool Taken => Conveniences.Has(Stat.ChestRadius);

        // The radius around the player or the station in use.
        public static float Reach(CraftingStation station)
        {
            Progress p = Progress.Current;
            return p == null ? 0f : Base + p.Stats.Get(Stat.ChestRadius);
        }
    }
}
