// Stand-in for Path of Valheiman's PassiveTree.BuildingEconomy (not the mod): the share of a build
// cost its talent saves the player.
namespace PassiveTree
{
    public static class BuildingEconomy
    {
        public static float Reduction(Player player)
        {
            Progress p = Progress.Of(player);
            return p == null ? 0f : p.Stats.Get(Stat.BuildCostReduction);
        }
    }
}
