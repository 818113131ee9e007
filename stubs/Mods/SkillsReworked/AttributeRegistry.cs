// Stand-in for Skills Reworked's SkillsReworked.Bootstrap.AttributeRegistry (not the mod): each
// attribute's skill id and shown name; the level's skill id.
using System;
using System.Collections.Generic;

namespace SkillsReworked.Bootstrap
{
    public static class AttributeRegistry
    {
        internal const Skills.SkillType LevelSkillType = (Skills.SkillType)700;
        const int First = 710;

        internal static IEnumerable<AttributeId> All => (AttributeId[])Enum.GetValues(typeof(AttributeId));

        public static Skills.SkillType GetSkillType(AttributeId attribute) => (Skills.SkillType)(First + (int)attribute);

        public static string GetDisplayName(AttributeId attribute) => attribute.ToString();

        public static bool TryGetAttribute(Skills.SkillType skill, out AttributeId attribute)
        {
            foreach (AttributeId a in All)
                if (GetSkillType(a) == skill) { attribute = a; return true; }
            attribute = default;
            return false;
        }
    }
}
