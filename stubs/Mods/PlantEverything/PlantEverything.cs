// Stand-in for PlantEverything's plug-in class (not the mod): loaded under its GUID, it applies its
// hover-text patches on plants and bushes from its own assembly, which the plug-in strips while it
// shows the timers itself.
using BepInEx;
using HarmonyLib;

namespace Advize_PlantEverything
{
    [BepInPlugin("advize.PlantEverything", "PlantEverything", "1.0.0")]
    public class PlantEverything : BaseUnityPlugin
    {
        void Awake()
        {
            var harmony = new Harmony("advize.PlantEverything");
            harmony.Patch(AccessTools.Method(typeof(Plant), nameof(Plant.GetHoverText)),
                postfix: new HarmonyMethod(typeof(HoverPatches), nameof(HoverPatches.PlantPost)));
            harmony.Patch(AccessTools.Method(typeof(Pickable), nameof(Pickable.GetHoverText)),
                postfix: new HarmonyMethod(typeof(HoverPatches), nameof(HoverPatches.PickablePost)));
        }
    }
}
