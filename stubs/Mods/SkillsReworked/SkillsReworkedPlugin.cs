// Stand-in for Skills Reworked's plug-in class (not the mod). The mod adds a character level (a skill
// of its own that earns points) and attributes (skills of their own, raised with those points), and
// files the game's skills under the attributes. Awake binds its settings, adds its words to the
// game's language and patches the player's start so that its skills join the player's list, each
// attribute followed by its skills.
using BepInEx;
using HarmonyLib;
using SkillsReworked.Bootstrap;

namespace SkillsReworked
{
    [BepInPlugin("M2Valheim.SkillsReworked", "SkillsReworked", "1.0.0")]
    public class SkillsReworkedPlugin : BaseUnityPlugin
    {
        void Awake()
        {
            ModConfig.Bind(Config);
            var h = new Harmony("M2Valheim.SkillsReworked");
            h.Patch(AccessTools.Method(typeof(Player), "Awake"), postfix: new HarmonyMethod(typeof(SkillList), nameof(SkillList.Add)));
            h.Patch(AccessTools.Method(typeof(Localization), "SetupLanguage"), postfix: new HarmonyMethod(typeof(Words), nameof(Words.Add)));
            Words.Add(Localization.instance);
        }
    }
}
