// Stand-in for Skills Reworked's words (not the mod): its English texts, added to the game's
// language each time the game sets one up.
using System.Collections.Generic;
using HarmonyLib;

namespace SkillsReworked
{
    public static class Words
    {
        static readonly AccessTools.FieldRef<Localization, Dictionary<string, string>> Table =
            AccessTools.FieldRefAccess<Localization, Dictionary<string, string>>("m_translations");

        static readonly Dictionary<string, string> English = new Dictionary<string, string>
        {
            { "m2_sr_skill_name", "Level" },
            { "m2_sr_prestige_rank", "Prestige {0}" },
            { "m2_sr_btn_apply", "Apply" },
            { "m2_sr_btn_reset", "Reset" },
            { "m2_sr_btn_rebirth", "Rebirth" },
            { "m2_sr_btn_prestige", "Prestige" },
            { "m2_sr_apply_dialog_title", "Apply points" },
            { "m2_sr_apply_dialog_text", "Spend {0} points? A new character starts with {1}." },
            { "m2_sr_rebirth_confirm_text", "Take every point back out of the attributes?" },
            { "m2_sr_prestige_confirm_text", "Rise to prestige {0}? Your level starts over.\nEach rank adds {1} points every {2} levels." },
            { "m2_sr_no_points_allocated", "No points allocated" },
        };

        public static void Add(Localization __instance)
        {
            Dictionary<string, string> table = Table(__instance);
            foreach (KeyValuePair<string, string> w in English)
                if (!table.ContainsKey(w.Key)) table[w.Key] = w.Value;
        }
    }
}
