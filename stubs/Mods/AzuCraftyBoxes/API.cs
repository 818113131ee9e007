// Stand-in for AzuCraftyBoxes' AzuCraftyBoxes.API (not the mod): the chests within a range of a
// player, and whether an item may be pulled from a kind of chest.
using System;
using System.Collections.Generic;
using AzuCraftyBoxes.IContainers;
using UnityEngine;

namespace AzuCraftyBoxes
{
    public static class API
    {
        public static List<IContainer> GetNearbyContainers<T>(T gameObjectOrPlayer, float range)
        {
            Vector3 at = ((Component)(object)gameObjectOrPlayer).transform.position;
            var near = new List<IContainer>();
            foreach (UnityEngine.Object o in UnityEngine.Object.FindObjectsByType(typeof(Container), FindObjectsSortMode.None))
            {
                var chest = (Container)o;
                if (Vector3.Distance(chest.transform.position, at) <= range)
                    near.Add(new VanillaContainer(chest));
            }
            return near;
        }

        public static bool CanItemBePulled(string containerPrefab, string itemPrefab) =>
            !Listed(AzuCraftyBoxesPlugin.ExcludedContainers.Value, containerPrefab) && !Listed(AzuCraftyBoxesPlugin.ExcludedItems.Value, itemPrefab);

        static bool Listed(string list, string name) => Array.IndexOf(list.Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries), name) >= 0;
    }
}
