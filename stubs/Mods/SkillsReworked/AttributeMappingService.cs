// Stand-in for Skills Reworked's SkillsReworked.Systems.Attributes.AttributeMappingService (not the
// mod): which attribute each of the game's skills is filed under, and which attributes are in use.
using System.Collections.Generic;
using SkillsReworked.Bootstrap;

namespace SkillsReworked.Systems.Attributes
{
    public static class AttributeMappingService
    {
        internal static readonly Dictionary<Skills.SkillType, AttributeId> Map = new Dictionary<Skills.SkillType, AttributeId>
        {
            { Skills.SkillType.Swords, AttributeId.Strength }, { Skills.SkillType.Clubs, AttributeId.Strength },
            { Skills.SkillType.Axes, AttributeId.Strength }, { Skills.SkillType.Blocking, AttributeId.Strength },
            { Skills.SkillType.Unarmed, AttributeId.Strength }, { Skills.SkillType.Pickaxes, AttributeId.Strength },
            { Skills.SkillType.WoodCutting, AttributeId.Strength },
            { Skills.SkillType.Knives, AttributeId.Dexterity }, { Skills.SkillType.Polearms, AttributeId.Dexterity },
            { Skills.SkillType.Spears, AttributeId.Dexterity }, { Skills.SkillType.Bows, AttributeId.Dexterity },
            { Skills.SkillType.Crossbows, AttributeId.Dexterity }, { Skills.SkillType.Jump, AttributeId.Dexterity },
            { Skills.SkillType.Sneak, AttributeId.Dexterity }, { Skills.SkillType.Run, AttributeId.Dexterity },
            { Skills.SkillType.Swim, AttributeId.Dexterity }, { Skills.SkillType.Ride, AttributeId.Dexterity },
            { Skills.SkillType.ElementalMagic, AttributeId.Intellect }, { Skills.SkillType.BloodMagic, AttributeId.Intellect },
            { Skills.SkillType.Fishing, AttributeId.Intellect }, { Skills.SkillType.Cooking, AttributeId.Intellect },
            { Skills.SkillType.Farming, AttributeId.Intellect }, { Skills.SkillType.Crafting, AttributeId.Intellect },
        };

        public static bool IsActive(AttributeId attribute)
        {
            foreach (string name in ModConfig.ActiveAttributes.Split(','))
                if (name.Trim() == attribute.ToString()) return true;
            return false;
        }

        public static bool AnyActive
        {
            get
            {
                foreach (AttributeId a in AttributeRegistry.All)
                    if (IsActive(a)) return true;
                return false;
            }
        }

        // The attribute in use that the skill is filed under.
        public static bool TryGetAttributeFor(Skills.SkillType skill, out AttributeId attribute)
        {
            return Map.TryGetValue(skill, out attribute) && IsActive(attribute);
        }
    }
}
