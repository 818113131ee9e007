// Stand-in for Recycle_N_Reclaim's plug-in class (not the mod): loaded under its GUID, it binds its
// recycling rate and puts its own Reclaim tab beside the crafting panel's tabs.
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using Recycle_N_Reclaim.GamePatches.UI;

namespace Recycle_N_Reclaim
{
    [BepInPlugin("Azumatt.Recycle_N_Reclaim", "Recycle_N_Reclaim", "1.0.0")]
    public class Recycle_N_ReclaimPlugin : BaseUnityPlugin
    {
        public static ConfigEntry<float> RecyclingRate;

        public static StationRecyclingTabHolder RecyclingTabButtonHolder { get; internal set; }

        void Awake()
        {
            RecyclingRate = Config.Bind("Recycling", "RecyclingRate", 0.5f, "Share of the recipe's materials reclaiming returns.");
            new Harmony("Azumatt.Recycle_N_Reclaim").CreateClassProcessor(typeof(TabPatches)).Patch();
        }
    }
}
