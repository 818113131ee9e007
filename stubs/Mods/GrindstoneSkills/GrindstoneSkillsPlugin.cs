// Stand-in for Grindstone Skills' plug-in class (not the mod). The mod keeps a book with a page for
// each skill - what it is, what raises it, what it does and the perks it opens at its levels - and a
// choice of how the skills are sorted, bound here as a setting.
using BepInEx;

namespace GrindstoneSkills
{
    [BepInPlugin("com.GrindstoneSkills", "GrindstoneSkills", "1.0.0")]
    public class GrindstoneSkillsPlugin : BaseUnityPlugin
    {
        void Awake()
        {
            SkillOrder.Bind(Config);
        }
    }
}
