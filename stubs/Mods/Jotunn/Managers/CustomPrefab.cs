// Stand-in for a prefab entry of Jotunn's prefab manager (not the library): a prefab another mod added,
// with the metadata of that mod.
using BepInEx;
using UnityEngine;

namespace Jotunn.Managers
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
