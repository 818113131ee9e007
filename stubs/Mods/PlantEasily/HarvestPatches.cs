// Stand-in for PlantEasily's harvest patch (not the mod): the local player's use on a bush with the
// modifier held picks every ready bush its search finds around it too.
using UnityEngine;

namespace Advize_PlantEasily
{
    public static class HarvestPatches
    {
        public static void Interact(Player __instance, GameObject go, bool hold)
        {
            if (hold || !go || __instance != Player.m_localPlayer || !Input.GetKey(PlantEasily.HarvestModifier.Value)) return;
            Pickable target = go.GetComponentInParent<Pickable>();
            if (!target) return;
            foreach (Interactable other in ModUtils.FindResourcesInRadius(target.transform.position, PlantEasily.HarvestRadius.Value))
                if (!ReferenceEquals(other, target)) other.Interact(__instance, false, false);
        }
    }
}
