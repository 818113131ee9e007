// Stand-in for Valharvest's growth-text patches (not the mod): a plant's age and a picked bush's
// regrowth share, added to their hover text from the object's ZDO.
using System;
using UnityEngine;

namespace Valharvest
{
    public static class GrowthText
    {
        public static void OnPlant(Plant __instance, ref string __result)
        {
            ZDO zdo = Zdo(__instance);
            long planted = zdo != null ? zdo.GetLong("plantTime") : 0L;
            if (planted == 0L) return;
            __result += "\n(growing for " + (int)(Now() - new DateTime(planted)).TotalMinutes + " min)";
        }

        public static void OnPickable(Pickable __instance, ref string __result)
        {
            ZDO zdo = Zdo(__instance);
            if (zdo == null || !zdo.GetBool(ZDOVars.s_picked) || __instance.m_respawnTimeMinutes <= 0f) return;
            double share = (Now() - new DateTime(zdo.GetLong(ZDOVars.s_pickedTime))).TotalMinutes / __instance.m_respawnTimeMinutes;
            __result += (__result.Length > 0 ? "\n" : "") + "(regrowing " + (int)(Mathf.Clamp01((float)share) * 100f) + "%)";
        }

        static ZDO Zdo(Component c)
        {
            ZNetView view = c.GetComponent<ZNetView>();
            return view && view.IsValid() ? view.GetZDO() : null;
        }

        static DateTime Now() => ZNet.instance ? ZNet.instance.GetTime() : DateTime.Now;
    }
}
