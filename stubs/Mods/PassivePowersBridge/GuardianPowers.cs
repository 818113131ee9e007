// Stand-in for the Passive Powers bridge's guardian power patch (not the mod): after the game draws
// its guardian power, one icon a selected power is drawn under the game's guardian power element.
using System;
using HarmonyLib;
using UnityEngine;
using UnityEngine.UI;

namespace PassivePowersBridge
{
    public static class GuardianPowers
    {
        static readonly AccessTools.FieldRef<Player, string> Selected = AccessTools.FieldRefAccess<Player, string>("m_guardianPower");

        public static void Draw(Hud __instance, Player player)
        {
            RectTransform root = __instance.m_gpRoot;
            string[] names = Selected(player).Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries);
            for (int i = 0; i < names.Length; i++)
            {
                StatusEffect se = ObjectDB.instance.GetStatusEffect(names[i].Trim().GetStableHashCode());
                Transform icon = root.Find("PassivePower" + i);
                if (!icon)
                {
                    var go = new GameObject("PassivePower" + i, typeof(RectTransform), typeof(Image));
                    go.transform.SetParent(root, false);
                    icon = go.transform;
                }
                icon.GetComponent<Image>().sprite = se ? se.m_icon : null;
            }
        }
    }
}
