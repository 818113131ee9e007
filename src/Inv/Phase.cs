using LanlaNia.Core;

namespace LanlaNia.Inv
{
    /// <summary>The timing slots of the crafting page's update, one per phase.</summary>
    public static class Phase
    {
        public static readonly int SlotUpdate = Perf.SubSlot("craft.update");
        public static readonly int SlotLayout = Perf.SubSlot("craft.layout");
        public static readonly int SlotStation = Perf.SubSlot("craft.station");
        public const int List = Perf.CraftList;
        public const int Detail = Perf.CraftDetail;
    }
}
