// Stand-in for PlantEasily's plug-in class (not the mod): loaded under its GUID, it binds its harvest
// radius, its modifier key and its hint switch, and applies its patches: bulk harvest on a use with
// the modifier held, and its hint line on bushes.
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;

namespace Advize_PlantEasily
{
    [BepInPlugin("advize.PlantEasily", "PlantEasily", "1.0.0")]
    public class PlantEasily : BaseUnityPlugin
    {
        internal static ConfigEntry<float> HarvestRadius;
        internal static ConfigEntry<KeyCode> HarvestModifier;
        internal static ConfigEntry<bool> ShowHints;

        void Awake()
        {
            HarvestRadius = Config.Bind("Harvesting", "HarvestRadius", 5f, "How far around the target a bulk harvest reaches.");
            HarvestModifier = Config.Bind("Harvesting", "HarvestModifierKey", KeyCode.LeftShift, "Hold with use to harvest around the target.");
            ShowHints = Config.Bind("UI", "ShowHints", true, "Show the bulk-harvest hint on bushes.");
            var harmony = new Harmony("advize.PlantEasily");
            harmony.Patch(AccessTools.Method(typeof(Player), nameof(Player.Interact)),
                prefix: new HarmonyMethod(typeof(HarvestPatches), nameof(HarvestPatches.Interact)));
            harmony.Patch(AccessTools.Method(typeof(Pickable), nameof(Pickable.GetHoverText)),
                postfix: new HarmonyMethod(typeof(HoverTextPatches), nameof(HoverTextPatches.PickableHoverText)));
        }
    }
}
