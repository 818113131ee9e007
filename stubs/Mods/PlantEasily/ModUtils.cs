// Stand-in for PlantEasily's ModUtils (not the mod): the search behind its bulk harvest, every
// ready pickable within the radius of a point.
using System.Collections.Generic;
using UnityEngine;

namespace Advize_PlantEasily
{
    public static class ModUtils
    {
        static readonly Collider[] Hits = new Collider[256];

        public static HashSet<Interactable> FindResourcesInRadius(Vector3 center, float radius)
        {
            var found = new HashSet<Interactable>();
            int n = Physics.OverlapSphereNonAlloc(center, radius, Hits);
            for (int i = 0; i < n; i++)
            {
                Pickable p = Hits[i] ? Hits[i].GetComponentInParent<Pickable>() : null;
                if (p && p.CanBePicked()) found.Add(p);
                Hits[i] = null;
            }
            return found;
        }
    }
}
