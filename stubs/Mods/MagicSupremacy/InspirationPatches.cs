// Stand-in for Magic Supremacy's own patches (not the mod): each player gets the Inspiration
// controller, and the HUD gets the mod's Inspiration panel.
using HarmonyLib;
using UnityEngine;

namespace Magic_Supremacy
{
    [HarmonyPatch(typeof(Player), "Awake")]
    static class PlayerAwakePatch
    {
        static void Postfix(Player __instance) => __instance.gameObject.AddComponent<InspirationSystem.InspirationController>();
    }

    [HarmonyPatch(typeof(Hud), "Awake")]
    static class HudAwakePatch
    {
        static void Postfix(Hud __instance)
        {
            var panel = new GameObject("Magic_Supremacy_InspirationSystemUI", typeof(RectTransform));
            panel.transform.SetParent(__instance.m_rootObject.transform, false);
        }
    }
}
