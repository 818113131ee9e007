// Stand-in for Skills Reworked's patch on the player's start (not the mod): the level and the
// attributes join the player's skills; the list is then ordered level first, each attribute
// followed by the skills filed under it, then the rest.
using System.Collections.Generic;
using SkillsReworked.Bootstrap;
using SkillsReworked.Systems.Attributes;

namespace SkillsReworked
{
    public static class SkillList
    {
        public static void Add(Player __instance)
        {
            Skills skills = __instance.GetSkills();
            if (!skills) return;
            var defs = new List<Skills.SkillDef>(skills.m_skills);
            Skills.SkillDef Def(Skills.SkillType t)
            {
                Skills.SkillDef d = defs.Find(x => x.m_skill == t);
                if (d == null)
                {
                    d = new Skills.SkillDef { m_skill = t, m_description = "" };
                    defs.Add(d);
                }
                return d;
            }
            var ordered = new List<Skills.SkillDef> { Def(AttributeRegistry.LevelSkillType) };
            foreach (AttributeId a in AttributeRegistry.All)
            {
                ordered.Add(Def(AttributeRegistry.GetSkillType(a)));
                foreach (Skills.SkillDef d in defs)
                    if (AttributeMappingService.Map.TryGetValue(d.m_skill, out AttributeId of) && of == a) ordered.Add(d);
            }
            foreach (Skills.SkillDef d in defs)
                if (!ordered.Contains(d)) ordered.Add(d);
            skills.m_skills = ordered;
        }
    }
}
