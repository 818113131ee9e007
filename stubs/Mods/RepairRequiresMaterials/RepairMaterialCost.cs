// Stand-in for RepairRequiresMaterials' RepairMaterialCost (not the mod): one material of a repair,
// the recipe requirement it comes from, how many the repair needs and how many the player carries.
namespace RepairRequiresMaterials
{
    public class RepairMaterialCost
    {
        public Piece.Requirement SourceRequirement { get; }
        public int RequiredAmount { get; }
        public int AvailableAmount { get; }

        internal RepairMaterialCost(Piece.Requirement source, int required, int available)
        {
            SourceRequirement = source;
            RequiredAmount = required;
            AvailableAmount = available;
        }
    }
}
