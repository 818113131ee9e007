// Stand-in for OttoFuel's plug-in class (not the mod): registers the mod under its GUID and applies
// its two patches (GameClasses) under that id.
using BepInEx;
using HarmonyLib;

namespace OttoFuel
{
    [BepInPlugin("potto007.OttoFuel", "OttoFuel", "1.0.0")]
    public class Plugin : BaseUnityPlugin
    {
        private void Awake()
        {
            new Harmony("potto007.OttoFuel").PatchAll(typeof(Plugin).Assembly);
        }
    }
}
