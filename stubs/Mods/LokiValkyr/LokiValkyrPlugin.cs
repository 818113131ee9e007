// Stand-in for LokiValkyr's plug-in (not the mod): it puts its colour panel on every look editor of
// the game (new character and barber) as the editor wakes.
using BepInEx;
using HarmonyLib;

namespace LokiValkyr
{
    [BepInPlugin("revel.lokivalkyr", "LokiValkyr", "1.0.0")]
    public class LokiValkyrPlugin : BaseUnityPlugin
    {
        private void Awake()
        {
            new Harmony("revel.lokivalkyr").Patch(AccessTools.Method(typeof(PlayerCustomizaton), "Awake"),
                postfix: new HarmonyMethod(typeof(LokiValkyrPlugin), nameof(AddPanel)));
        }

        private static void AddPanel(PlayerCustomizaton __instance) => __instance.gameObject.AddComponent<ColorPanel>();
    }
}
