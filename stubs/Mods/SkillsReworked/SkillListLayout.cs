// Stand-in for Skills Reworked's SkillsReworked.UI.SkillPanel.SkillListLayout (not the mod): which
// attributes have their skills folded away in the skills window.
using System.Collections.Generic;
using SkillsReworked.Bootstrap;

namespace SkillsReworked.UI.SkillPanel
{
    public static class SkillListLayout
    {
        static readonly HashSet<AttributeId> Folded = new HashSet<AttributeId>();

        public static bool IsCollapsed(AttributeId attribute) => Folded.Contains(attribute);

        public static void Toggle(AttributeId attribute)
        {
            if (!Folded.Remove(attribute)) Folded.Add(attribute);
        }
    }
}
