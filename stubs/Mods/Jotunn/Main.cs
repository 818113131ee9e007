// Stand-in for Jotunn's plug-in (not the library): the library other mods build their windows and
// content with; it starts its GUI manager (the two shared GUI canvases and the game's sprites it
// hands out) and its prefab manager, which puts the prefabs other mods added into the game's network
// scene when the scene wakes.
using BepInEx;
using HarmonyLib;
using Jotunn.Managers;

namespace Jotunn
{
    [BepInPlugin("Jotunn", "Jotunn", "1.0.0")]
    public class Main : BaseUnityPlugin
    {
        private void Awake()
        {
            GUIManager.Instance.Init();
            new Harmony("Jotunn").Patch(AccessTools.Method(typeof(ZNetScene), "Awake"),
                prefix: new HarmonyMethod(typeof(PrefabManager), nameof(PrefabManager.RegisterToZNetScene)));
        }
    }
}
