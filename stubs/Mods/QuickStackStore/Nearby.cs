// Stand-in for Quick Stack Store's chest search (not the mod): the chests within its range of the
// player.
using System.Collections.Generic;
using UnityEngine;

namespace QuickStackStore
{
    internal static class Nearby
    {
        const float Range = 20f;

        internal static List<Container> Chests(Player player)
        {
            var near = new List<Container>();
            foreach (Object o in Object.FindObjectsByType(typeof(Container), FindObjectsSortMode.None))
            {
                var chest = (Container)o;
                if (Vector3.Distance(chest.transform.position, player.transform.position) <= Range)
                    near.Add(chest);
            }
            return near;
        }
    }
}
