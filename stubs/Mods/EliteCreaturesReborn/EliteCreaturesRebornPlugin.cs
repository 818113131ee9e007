// Stand-in for Elite Creatures Reborn's plug-in class (not the mod). Elite creatures carry their
// star count and the mask of their traits on their ZDO ("ecr_stars", "ecr_mask"); the colour each
// trait is drawn in is a setting, bound in Awake.
using BepInEx;

namespace EliteCreaturesReborn
{
    [BepInPlugin("gglasgow.elitecreaturesreborn", "EliteCreaturesReborn", "1.0.0")]
    public class EliteCreaturesRebornPlugin : BaseUnityPlugin
    {
        void Awake()
        {
            EliteCreaturesReborn.Config.PaletteSettings.Bind(Config);
        }
    }
}
