// Stand-in for Jotunn's Jotunn.Managers.PrefabManager (not the library): the prefabs other mods added
// through it, by name, put into the game's network scene each time one wakes.
using System.Collections.Generic;

namespace Jotunn.Managers
{
    public class PrefabManager
    {
        public static PrefabManager Instance { get; } = new PrefabManager();

        internal Dictionary<string, CustomPrefab> Prefabs { get; } = new Dictionary<string, CustomPrefab>();

        public void AddPrefab(CustomPrefab customPrefab)
        {
            Prefabs[customPrefab.Prefab.name] = customPrefab;
        }

        // Before the scene reads its prefab list.
        internal static void RegisterToZNetScene(ZNetScene __instance)
        {
            foreach (CustomPrefab custom in Instance.Prefabs.Values)
                if (custom.Prefab && !__instance.m_prefabs.Contains(custom.Prefab)) __instance.m_prefabs.Add(custom.Prefab);
        }
    }
}
