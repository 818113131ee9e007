// Stand-in for Path of Valheiman's PassiveTree.Stat (not the mod): the talents of its passive tree,
// by name. The plug-in parses SteadfastRuneThreshold, PortalMetal, CraftFromChests, MassPickupRadius
// and TidyPack; the others are the talents the stand-in's own members compute from.
namespace PassiveTree
{
    public enum Stat
    {
        EnergyShield,
        Endurance,
        SteadfastRuneThreshold,
        InventoryRows,
        CraftFromChests,
        ChestRadius,
        MassPickupRadius,
        PortalMetal,
        BuildCostReduction,
        TidyPack,
        SecondBelt,
        TrinketSeats,
    }
}
