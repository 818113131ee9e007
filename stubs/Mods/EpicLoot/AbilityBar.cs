// Stand-in for Epic Loot's EpicLoot.Abilities.AbilityBar (not the mod): the bar of the abilities that
// the local player's equipped magic items give, in the game's HUD: up to three icons, each with its
// key; the key uses the ability and starts its cooldown.
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;

namespace EpicLoot.Abilities
{
    public class AbilityBar : MonoBehaviour
    {
        // The custom data key of an item that gives an ability: its cooldown in seconds.
        public const string AbilityKey = EpicLoot.Guid + "#ability";
        public static readonly KeyCode[] Keys = { KeyCode.Z, KeyCode.X, KeyCode.C };

        public List<AbilityIcon> AbilityIcons = new List<AbilityIcon>();
        readonly Dictionary<ItemDrop.ItemData, float> _readyAt = new Dictionary<ItemDrop.ItemData, float>();

        // Made under the HUD as the game's HUD wakes.
        internal static void AddTo(Hud __instance)
        {
            var bar = Parts.Add<AbilityBar>(__instance.m_rootObject.transform, "AbilityBar");
            for (int i = 0; i < Keys.Length; i++) bar.AbilityIcons.Add(AbilityIcon.Create(bar.transform, i, Keys[i].ToString()));
        }

        void Update()
        {
            Player p = Player.m_localPlayer;
            var abilities = new List<ItemDrop.ItemData>();
            if (p)
                foreach (ItemDrop.ItemData it in p.GetInventory().GetAllItems())
                    if (it.m_equipped && it.IsMagic() && it.m_customData.ContainsKey(AbilityKey) && abilities.Count < AbilityIcons.Count) abilities.Add(it);
            for (int i = 0; i < AbilityIcons.Count; i++)
            {
                AbilityIcon icon = AbilityIcons[i];
                ItemDrop.ItemData it = i < abilities.Count ? abilities[i] : null;
                icon.gameObject.SetActive(it != null);
                if (it == null) continue;
                float.TryParse(it.m_customData[AbilityKey], System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out float cooldown);
                _readyAt.TryGetValue(it, out float ready);
                float left = Mathf.Max(0f, ready - Time.time);
                if (left <= 0f && ZInput.GetKeyDown(Keys[i]) && !Console.IsVisible() && !Chat.instance.HasFocus())
                {
                    _readyAt[it] = Time.time + cooldown;
                    left = cooldown;
                }
                icon.Set(it.GetIcon(), left, cooldown);
            }
        }
    }
}
