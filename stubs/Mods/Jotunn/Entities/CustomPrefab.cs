// Stand-in for Jotunn's Jotunn.Entities.CustomPrefab (not the library): a prefab another mod added,
// with the metadata of that mod.
using BepInEx;
using UnityEngine;

namespace Jotunn.Entities
{
    public class CustomPrefab
    {
        public GameObject Prefab { get; }
        public BepInPlugin SourceMod { get; }

        public CustomPrefab(GameObject prefab, BepInPlugin sourceMod)
        {
            Prefab = prefab;
            SourceMod = sourceMod;
        }
    }
}
