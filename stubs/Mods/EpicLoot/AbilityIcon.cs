// Stand-in for Epic Loot's EpicLoot.Abilities.AbilityIcon (not the mod): one ability on the bar: its
// icon, its key, and while it cools down the part left and the seconds left ("45", "1:30").
using UnityEngine;
using UnityEngine.UI;

namespace EpicLoot.Abilities
{
    public class AbilityIcon : MonoBehaviour
    {
        public Image Icon;
        public Text Binding;
        public Image CooldownProgress;
        public Text CooldownText;

        internal static AbilityIcon Create(Transform bar, int i, string key)
        {
            var icon = Parts.Add<AbilityIcon>(bar, "AbilityIcon" + i, false);
            icon.Icon = Parts.Add<Image>(icon.transform, "Icon");
            icon.Binding = Parts.Text(icon.transform, "Binding", key);
            icon.CooldownProgress = Parts.Add<Image>(icon.transform, "CooldownProgress");
            icon.CooldownText = Parts.Text(icon.transform, "CooldownText");
            return icon;
        }

        internal void Set(Sprite sprite, float left, float cooldown)
        {
            Icon.sprite = sprite;
            bool cooling = left > 0f;
            CooldownProgress.enabled = cooling;
            CooldownText.enabled = cooling;
            if (!cooling) return;
            CooldownProgress.fillAmount = cooldown > 0f ? left / cooldown : 0f;
            int s = Mathf.CeilToInt(left);
            CooldownText.text = s >= 60 ? s / 60 + ":" + (s % 60).ToString("00") : s.ToString();
        }
    }
}
