// Stand-in for Path of Valheiman's PassiveTree.Endurance (not the mod): the health below which its
// endurance talent holds the player up; none without stats.
namespace PassiveTree
{
    public static class Endurance
    {
        public static float Threshold(StatSet stats) => stats == null ? 0f : stats.Get(Stat.Endurance);
    }
}
