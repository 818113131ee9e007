// Stand-in for Artisan Mastery's plug-in (not the mod): its map icons (named with its "_DO" mark,
// the navigation one naming Navigation) and the anchor upgrade it fits on every ship prefab when the
// game's network scene wakes.
using BepInEx;
using HarmonyLib;
using UnityEngine;

namespace ArtisanMastery
{
    [BepInPlugin("Dreanegade.Artisan_Mastery", "Artisan Mastery", "1.0.0")]
    public class ArtisanMasteryPlugin : BaseUnityPlugin
    {
        public static Sprite NavigationIcon, WreckIcon;

        private void Awake()
        {
            NavigationIcon = Icon("mapicon_Navigation_DO");
            WreckIcon = Icon("mapicon_Shipwreck_DO");
            new Harmony("Dreanegade.Artisan_Mastery").Patch(AccessTools.Method(typeof(ZNetScene), "Awake"),
                prefix: new HarmonyMethod(typeof(ArtisanMasteryPlugin), nameof(FitAnchors)));
        }

        // A blank icon under the name the mod gives it.
        private static Sprite Icon(string name)
        {
            Sprite s = Sprite.Create(new Texture2D(32, 32), new Rect(0f, 0f, 32f, 32f), new Vector2(0.5f, 0.5f));
            s.name = name;
            return s;
        }

        // Every ship prefab gets the anchor upgrade once: Upgrades/Anchor/AnchorToggle.
        private static void FitAnchors(ZNetScene __instance)
        {
            foreach (GameObject prefab in __instance.m_prefabs)
            {
                if (!prefab || !prefab.GetComponent<Ship>() || prefab.transform.Find("Upgrades/Anchor/AnchorToggle")) continue;
                Transform upgrades = new GameObject("Upgrades").transform;
                upgrades.SetParent(prefab.transform, false);
                Transform anchor = new GameObject("Anchor").transform;
                anchor.SetParent(upgrades, false);
                GameObject toggle = new GameObject("AnchorToggle");
                toggle.transform.SetParent(anchor, false);
                toggle.AddComponent<AnchorToggle>();
            }
        }
    }
}
