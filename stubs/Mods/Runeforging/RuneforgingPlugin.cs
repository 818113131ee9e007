// Stand-in for Balrond Runeforging's plug-in class (not the mod): its skill given to the player, the
// rarity header it puts over a rare item's tooltip, and its Improve tab's patches, applied under its
// GUID.
using BepInEx;
using HarmonyLib;
using UnityEngine;

namespace BalrondItemRarity
{
    [BepInPlugin(Guid, "Balrond Runeforging", "1.0.0")]
    public class RuneforgingPlugin : BaseUnityPlugin
    {
        public const string Guid = "balrond.astafaraios.Runeforging";
        public const Skills.SkillType Skill = (Skills.SkillType)16050;
        public const string RarityKey = "Balrond.Rarity";

        private void Awake() => new Harmony(Guid).PatchAll(typeof(RuneforgingPlugin).Assembly);

        // An item's rarity tier as kept in its custom data, 0 when it has none.
        internal static int Level(ItemDrop.ItemData item) =>
            item != null && item.m_customData.TryGetValue(RarityKey, out string s) && int.TryParse(s, out int n) ? Mathf.Clamp(n, 0, 4) : 0;

        [HarmonyPatch(typeof(Player), "Awake")]
        static class AddSkill
        {
            static void Postfix(Player __instance)
            {
                Skills skills = __instance.GetComponent<Skills>();
                if (skills && !skills.m_skills.Exists(d => d.m_skill == Skill))
                    skills.m_skills.Add(new Skills.SkillDef { m_skill = Skill, m_description = "$balrond_runeforging_skill_desc" });
            }
        }

        [HarmonyPatch(typeof(ItemDrop.ItemData), nameof(ItemDrop.ItemData.GetTooltip),
            typeof(ItemDrop.ItemData), typeof(int), typeof(bool), typeof(float), typeof(int), typeof(bool))]
        static class RarityHeader
        {
            static void Postfix(ItemDrop.ItemData item, ref string __result)
            {
                int level = Level(item);
                if (level <= 0) return;
                string hex = ColorUtility.ToHtmlStringRGB(RarityConfig.Get((ItemRarity)level).Color);
                __result = "<color=#" + hex + ">◆ ◈ ◆</color>\n\n" + __result;
            }
        }
    }
}
