// Stand-in for Path of Valheiman's PassiveTree.UI.GameLogo (not the mod): its logo on the main menu,
// put there by Apply each time the main menu starts (its patch on FejdStartup.Start).
using HarmonyLib;
using UnityEngine;

namespace PassiveTree.UI
{
    public static class GameLogo
    {
        public static void Apply()
        {
            FejdStartup menu = FejdStartup.instance;
            if (!menu || !menu.m_mainMenu) return;
            Transform logo = menu.m_mainMenu.transform.Find("PT_Logo");
            if (!logo) new GameObject("PT_Logo", typeof(RectTransform)).transform.SetParent(menu.m_mainMenu.transform, false);
        }

        [HarmonyPatch(typeof(FejdStartup), "Start")]
        public static class FejdStartup_Start
        {
            private static void Postfix() => Apply();
        }
    }
}
