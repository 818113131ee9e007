// Stand-in for Epic Loot's EpicLoot_UnityLib.FeatureStatus (not the mod): the status view of one of
// the table's upgradable features. The stand-in's table has no upgradable feature, so none is
// placed; the type is there because the plug-in's window looks it up on each tab and page.
using UnityEngine;

namespace EpicLoot_UnityLib
{
    public class FeatureStatus : MonoBehaviour
    {
    }
}
