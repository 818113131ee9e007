// Stand-in for RepairRequiresMaterials' plug-in class (not the mod): loaded under its GUID, it binds
// the share of an item's recipe that a full repair costs.
using BepInEx;
using BepInEx.Configuration;

namespace RepairRequiresMaterials
{
    [BepInPlugin("sighsorry.RepairRequiresMaterials", "RepairRequiresMaterials", "1.0.0")]
    public class RepairRequiresMaterials : BaseUnityPlugin
    {
        internal static ConfigEntry<float> CostShare;

        void Awake()
        {
            CostShare = Config.Bind("Repair", "CostShare", 0.5f, "Share of the recipe's materials that repairing a fully worn item costs.");
        }
    }
}
