// Stand-in for Skills Reworked's attributes (not the mod).
namespace SkillsReworked.Bootstrap
{
    public enum AttributeId { Strength, Dexterity, Intellect }
}
