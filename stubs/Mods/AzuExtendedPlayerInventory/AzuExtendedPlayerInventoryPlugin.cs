// Stand-in for AzuExtendedPlayerInventory's plug-in class (not the mod): registers under the GUID
// the plug-in checks, lays out its built-in slots and applies its patches under that GUID (the
// Harmony id whose patches the plug-in strips).
using BepInEx;
using HarmonyLib;

namespace AzuEPI
{
    [BepInPlugin("Azumatt.AzuExtendedPlayerInventory", "AzuExtendedPlayerInventory", "1.4.0")]
    public class AzuExtendedPlayerInventoryPlugin : BaseUnityPlugin
    {
        void Awake()
        {
            API.AddBuiltIn();
            new Harmony(Info.Metadata.GUID).PatchAll(typeof(AzuExtendedPlayerInventoryPlugin).Assembly);
        }
    }
}
