// Stand-in for Valharvest's plug-in class (not the mod): loaded under its GUID, it applies its
// hover-text patches on plants and bushes from its own assembly, which the plug-in strips while it
// shows the timers itself.
using BepInEx;
using HarmonyLib;

namespace Valharvest
{
    [BepInPlugin("com.frenvius.Valharvest", "Valharvest", "1.0.0")]
    public class Valharvest : BaseUnityPlugin
    {
        void Awake()
        {
            var harmony = new Harmony("com.frenvius.Valharvest");
            harmony.Patch(AccessTools.Method(typeof(Plant), nameof(Plant.GetHoverText)),
                postfix: new HarmonyMethod(typeof(GrowthText), nameof(GrowthText.OnPlant)));
            harmony.Patch(AccessTools.Method(typeof(Pickable), nameof(Pickable.GetHoverText)),
                postfix: new HarmonyMethod(typeof(GrowthText), nameof(GrowthText.OnPickable)));
        }
    }
}
