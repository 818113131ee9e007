// Stand-in for Path of Valheiman's PassiveTree.QuickStack (not the mod): its tidy keys. Has while the
// tidy talent is taken; its quick-stack key then stacks the pack into the chests nearby.
namespace PassiveTree
{
    public static class QuickStack
    {
        public static bool Has => Conveniences.Has(Stat.TidyPack);

        internal static void Tick(Player player)
        {
            if (!Plugin.QuickStackKey.Value.IsDown() || !Has) return;
            foreach (Container c in Conveniences.Chests(player)) c.GetInventory().StackAll(player.GetInventory());
        }
    }
}
