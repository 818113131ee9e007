// Stand-in for Runic Crafting's plug-in class (not the mod): registers the mod under its GUID and
// applies its patches under that id: crafting and building from nearby chests, the build HUD's
// piece panel, and fuel fetched from chests when a station is fed by hand.
using BepInEx;
using HarmonyLib;

namespace RunicCrafting
{
    [BepInPlugin("chazman.RunicCrafting", "Runic Crafting", "1.0.0")]
    public class Plugin : BaseUnityPlugin
    {
        private void Awake()
        {
            new Harmony("chazman.RunicCrafting").PatchAll(typeof(Plugin).Assembly);
        }
    }
}
