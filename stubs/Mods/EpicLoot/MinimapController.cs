// Stand-in for Epic Loot's EpicLoot.Adventure.MinimapController (not the mod): sits on the game's
// minimap and, the first time the large map shows, sets up its bounty and treasure-map toggles
// (clones of the map's shared panel), which show or hide the mod's pins of each kind. Its setup starts each
// clone's button sound through ButtonSfx.Start, which this game version lacks, so it fails there.
using System;
using System.Reflection;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace EpicLoot.Adventure
{
    public class MinimapController : MonoBehaviour
    {
        static AdventureToggle _adventureBountyToggle;
        static AdventureToggle _adventureTreasureToggle;
        static GameObject _adventureToggleContainer;

        // Whether the mod's bounty and treasure-map pins show.
        internal static bool BountiesShown { get; private set; }
        internal static bool TreasureMapsShown { get; private set; }

        // Added to the game's minimap as it starts.
        internal static void AddTo(Minimap __instance)
        {
            if (!__instance.GetComponent<MinimapController>()) __instance.gameObject.AddComponent<MinimapController>();
        }

        // The first time the large map shows.
        internal static void AfterMapMode(Minimap __instance, Minimap.MapMode mode)
        {
            if (mode != Minimap.MapMode.Large || _adventureToggleContainer) return;
            MinimapController c = __instance.GetComponent<MinimapController>();
            if (c) c.SetupToggles();
        }

        void SetupToggles()
        {
            Transform shared = Utils.FindChild(GetComponent<Minimap>().transform, "SharedPanel", Utils.IterativeSearchType.DepthFirst);
            var box = new GameObject("AdventureToggleContainer");
            box.AddComponent<RectTransform>().SetParent(shared.parent, false);
            _adventureBountyToggle = Make(shared.gameObject, box.transform, "$mod_epicloot_merchant_bounties", ToggleBounties);
            _adventureTreasureToggle = Make(shared.gameObject, box.transform, "$mod_epicloot_merchant_treasuremaps", ToggleTreasureMaps);
            _adventureToggleContainer = box;
        }

        static AdventureToggle Make(GameObject source, Transform parent, string label, UnityEngine.Events.UnityAction<bool> action)
        {
            GameObject go = Instantiate(source, parent);
            go.SetActive(true);
            MethodInfo start = typeof(ButtonSfx).GetMethod("Start", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic)
                ?? throw new MissingMethodException(nameof(ButtonSfx), "Start");
            foreach (ButtonSfx sfx in go.GetComponentsInChildren<ButtonSfx>(true)) start.Invoke(sfx, null);
            var t = new AdventureToggle { instance = go, toggle = go.GetComponentInChildren<Toggle>(), rect = go.GetComponent<RectTransform>() };
            t.label = Utils.FindChild(go.transform, "Label").GetComponent<TextMeshProUGUI>();
            t.label.text = Localization.instance.Localize(label);
            t.toggle.onValueChanged.RemoveAllListeners();
            t.toggle.onValueChanged.AddListener(action);
            t.toggle.isOn = true;
            return t;
        }

        public static void ToggleBounties(bool on) => BountiesShown = on;

        public static void ToggleTreasureMaps(bool on) => TreasureMapsShown = on;
    }
}
