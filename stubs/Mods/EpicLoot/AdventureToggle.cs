// Stand-in for Epic Loot's EpicLoot.Adventure.AdventureToggle (not the mod): the parts of one of the
// map's bounty / treasure-map toggles.
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace EpicLoot.Adventure
{
    public class AdventureToggle
    {
        public GameObject instance;
        public Toggle toggle;
        public TextMeshProUGUI label;
        public RectTransform rect;
        public Image checkbox;
        public Image checkmark;
        public Image darken;
        public UIGamePad gamepad;
        public TextMeshProUGUI inputKey;
    }
}
