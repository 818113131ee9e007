// Stand-in for Star Level System's plug-in class (not the mod). Its raids run as RaidRunner objects
// in the world; while the local player stands in one, the mod hands the game's event bar the raid's
// name (its patch on the game's event display, under its GUID as Harmony id). Its star rows go on the
// game's enemy name plates after each of the game's updates of them.
using BepInEx;
using HarmonyLib;
using StarLevelSystem.modules.Raids;

namespace StarLevelSystem
{
    [BepInPlugin("MidnightsFX.StarLevelSystem", "StarLevelSystem", "1.0.0")]
    public class StarLevelSystem : BaseUnityPlugin
    {
        void Awake()
        {
            var harmony = new Harmony("MidnightsFX.StarLevelSystem");
            harmony.Patch(AccessTools.Method(typeof(Hud), "UpdateEvent"), postfix: new HarmonyMethod(typeof(RaidBar), nameof(RaidBar.Show)));
            harmony.Patch(AccessTools.Method(typeof(EnemyHud), "LateUpdate"), postfix: new HarmonyMethod(typeof(LevelStars), nameof(LevelStars.Draw)));
        }
    }
}
