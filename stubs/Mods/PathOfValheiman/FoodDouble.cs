// Stand-in for Path of Valheiman's PassiveTree.FoodDouble (not the mod): its talent that doubles the
// first foods eaten (as many as the talent gives). Its patch on the game's HUD marks the health panel
// while one of them is doubled (PT_FoodDouble).
using HarmonyLib;
using UnityEngine;

namespace PassiveTree
{
    public static class FoodDouble
    {
        public static bool IsDoubled(Player player, string food)
        {
            Progress p = Progress.Of(player);
            if (p == null) return false;
            int doubled = (int)p.Stats.Get(Stat.FoodDouble);
            var foods = player.GetFoods();
            for (int i = 0; i < foods.Count && i < doubled; i++)
                if (foods[i].m_name == food) return true;
            return false;
        }

        [HarmonyPatch(typeof(Hud), "UpdateFood")]
        public static class Hud_UpdateFood
        {
            public static void Postfix(Hud __instance, Player player)
            {
                bool any = false;
                foreach (Player.Food f in player.GetFoods()) any |= IsDoubled(player, f.m_name);
                Transform mark = __instance.m_healthPanel.Find("PT_FoodDouble");
                if (!mark)
                {
                    if (!any) return;
                    mark = new GameObject("PT_FoodDouble", typeof(RectTransform)).transform;
                    mark.SetParent(__instance.m_healthPanel, false);
                }
                if (mark.gameObject.activeSelf != any) mark.gameObject.SetActive(any);
            }
        }
    }
}
