// Stand-in for PlantEverything's hover-text patches (not the mod): a plant's time since planting and
// a picked bush's time until it grows back, added to their hover text from the object's ZDO.
using System;
using UnityEngine;

namespace Advize_PlantEverything
{
    public static class HoverPatches
    {
        public static void PlantPost(Plant __instance, ref string __result)
        {
            ZDO zdo = Zdo(__instance);
            long planted = zdo != null ? zdo.GetLong("plantTime") : 0L;
            if (planted == 0L) return;
            __result += "\nPlanted " + Span(Now() - new DateTime(planted)) + " ago";
        }

        public static void PickablePost(Pickable __instance, ref string __result)
        {
            ZDO zdo = Zdo(__instance);
            if (zdo == null || !zdo.GetBool(ZDOVars.s_picked) || __instance.m_respawnTimeMinutes <= 0f) return;
            TimeSpan left = TimeSpan.FromMinutes(__instance.m_respawnTimeMinutes) - (Now() - new DateTime(zdo.GetLong(ZDOVars.s_pickedTime)));
            __result += (__result.Length > 0 ? "\n" : "") + "Ready in " + Span(left);
        }

        static ZDO Zdo(Component c)
        {
            ZNetView view = c.GetComponent<ZNetView>();
            return view && view.IsValid() ? view.GetZDO() : null;
        }

        static DateTime Now() => ZNet.instance ? ZNet.instance.GetTime() : DateTime.Now;

        static string Span(TimeSpan t) => t < TimeSpan.Zero ? "0m" : (int)t.TotalHours + "h " + t.Minutes + "m";
    }
}
