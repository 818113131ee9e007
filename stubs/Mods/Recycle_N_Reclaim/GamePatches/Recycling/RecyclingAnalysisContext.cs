// Stand-in for Recycle_N_Reclaim's RecyclingAnalysisContext (not the mod): one carried item, the
// recipe that made it, what reclaiming it yields and the reasons it cannot be reclaimed.
using System.Collections.Generic;
using UnityEngine;

namespace Recycle_N_Reclaim.GamePatches.Recycling
{
    public class RecyclingAnalysisContext
    {
        public ItemDrop.ItemData Item;
        public Recipe Recipe { get; }
        public List<string> RecyclingImpediments { get; } = new List<string>();
        public List<ReclaimingYieldEntry> Entries { get; } = new List<ReclaimingYieldEntry>();

        public RecyclingAnalysisContext(ItemDrop.ItemData item, Recipe recipe)
        {
            Item = item;
            Recipe = recipe;
        }

        public class ReclaimingYieldEntry
        {
            public GameObject Prefab;
            public int Amount;

            public ReclaimingYieldEntry(GameObject prefab, int amount)
            {
                Prefab = prefab;
                Amount = amount;
            }
        }
    }
}
