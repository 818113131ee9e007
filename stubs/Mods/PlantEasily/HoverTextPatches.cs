// Stand-in for PlantEasily's HoverTextPatches (not the mod): whether its hints show, and its
// bulk-harvest hint added to a bush's hover text when they do.
namespace Advize_PlantEasily
{
    public static class HoverTextPatches
    {
        public static bool ShouldShowHints() => PlantEasily.ShowHints.Value && Player.m_localPlayer;

        public static void PickableHoverText(ref string __result)
        {
            if (string.IsNullOrEmpty(__result) || !ShouldShowHints()) return;
            __result += "\n[" + PlantEasily.HarvestModifier.Value + " + Use] Harvest within " + PlantEasily.HarvestRadius.Value + " m";
        }
    }
}
