// Stand-in for Quick Stack Store's plug-in class (not the mod): registers the mod and applies its
// patches (its buttons, its trash can, its gamepad keys) under its GUID.
using BepInEx;
using HarmonyLib;

namespace QuickStackStore
{
    [BepInPlugin("goldenrevolver.quick_stack_store", "Quick Stack Store", "1.0.0")]
    public class Plugin : BaseUnityPlugin
    {
        private void Awake()
        {
            new Harmony("goldenrevolver.quick_stack_store").PatchAll(typeof(Plugin).Assembly);
        }
    }
}
