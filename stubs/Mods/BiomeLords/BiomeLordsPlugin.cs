// Stand-in for BiomeLords' plug-in class (not the mod): registers under the GUID the plug-in
// checks and applies its own patches (the Featherweight inventory rows).
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;

namespace BiomeLords
{
    [BepInPlugin("com.taeguk.BiomeLords", "BiomeLords", "1.0.0")]
    public class BiomeLordsPlugin : BaseUnityPlugin
    {
        internal static ConfigEntry<int> FeatherweightRows;

        void Awake()
        {
            FeatherweightRows = Config.Bind("Featherweight", "Rows", 3, "Inventory rows a player carries under Featherweight.");
            new Harmony(Info.Metadata.GUID).PatchAll(typeof(BiomeLordsPlugin).Assembly);
        }
    }
}
