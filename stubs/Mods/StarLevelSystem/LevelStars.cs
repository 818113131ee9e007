// Stand-in for Star Level System's stars on enemy name plates (not the mod): the card of a creature
// above level 1 carries its star row, SLS_level_<level> up to level 6 with a star for each level above
// the first, SLS_level_n above that with one star and the count; a card whose creature changed level
// gets its row anew.
using System.Collections;
using System.Reflection;
using HarmonyLib;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace StarLevelSystem
{
    public static class LevelStars
    {
        static readonly FieldInfo Huds = AccessTools.Field(typeof(EnemyHud), "m_huds");
        static readonly FieldInfo Who = AccessTools.Field(AccessTools.Inner(typeof(EnemyHud), "HudData"), "m_character");
        static readonly FieldInfo Gui = AccessTools.Field(AccessTools.Inner(typeof(EnemyHud), "HudData"), "m_gui");

        // Runs after the game's cards are updated each frame.
        public static void Draw(EnemyHud __instance)
        {
            foreach (DictionaryEntry e in (IDictionary)Huds.GetValue(__instance))
            {
                var c = (Character)Who.GetValue(e.Value);
                var gui = (GameObject)Gui.GetValue(e.Value);
                if (!c || !gui) continue;
                int level = c.GetLevel();
                string want = level <= 1 ? null : level <= 6 ? "SLS_level_" + level : "SLS_level_n";
                Transform row = null;
                for (int i = gui.transform.childCount - 1; i >= 0; i--)
                {
                    Transform t = gui.transform.GetChild(i);
                    if (!t || !t.name.StartsWith("SLS_level_")) continue;
                    if (t.name == want && !row) row = t;
                    else Object.Destroy(t.gameObject);
                }
                if (want == null) continue;
                if (!row) row = Row(gui.transform, want, level <= 6 ? level - 1 : 1);
                if (level > 6) row.GetComponentInChildren<TMP_Text>().text = (level - 1).ToString();
            }
        }

        static Transform Row(Transform card, string name, int stars)
        {
            var row = new GameObject(name, typeof(RectTransform));
            row.transform.SetParent(card, false);
            for (int i = 0; i < stars; i++)
            {
                var star = new GameObject("star", typeof(RectTransform));
                star.transform.SetParent(row.transform, false);
                star.AddComponent<Image>();
            }
            if (name == "SLS_level_n")
            {
                var count = new GameObject("count", typeof(RectTransform));
                count.transform.SetParent(row.transform, false);
                count.AddComponent<TextMeshProUGUI>();
            }
            return row.transform;
        }
    }
}
