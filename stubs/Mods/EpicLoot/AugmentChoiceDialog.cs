// Stand-in for Epic Loot's EpicLoot.Crafting.AugmentChoiceDialog (not the mod): offers a magic item
// each other rarity, one button each; a pick gives the item that rarity, refreshes the augment page's
// list and closes the dialog, as does its close.
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;

namespace EpicLoot.Crafting
{
    public class AugmentChoiceDialog : MonoBehaviour
    {
        Text NameText;
        public List<Button> EffectChoiceButtons = new List<Button>();

        internal static AugmentChoiceDialog Create(Transform parent)
        {
            var go = Parts.Dialog(parent, "AugmentChoiceDialog");
            var d = go.AddComponent<AugmentChoiceDialog>();
            d.NameText = Parts.Text(go.transform, "Name");
            foreach (ItemRarity r in System.Enum.GetValues(typeof(ItemRarity)))
                d.EffectChoiceButtons.Add(Parts.Button(go.transform, "Choice" + r, "", null));
            return d;
        }

        public void Show(ItemDrop.ItemData fromItem)
        {
            NameText.text = Localization.instance.Localize(ItemDataExtensions.GetDisplayName(fromItem));
            ItemRarity now = fromItem.GetRarity();
            foreach (ItemRarity r in System.Enum.GetValues(typeof(ItemRarity)))
            {
                Button b = EffectChoiceButtons[(int)r];
                b.gameObject.SetActive(r != now);
                b.GetComponentInChildren<Text>(true).text = Localization.instance.Localize(EpicLoot.GetRarityDisplayName(r));
                b.onClick.RemoveAllListeners();
                ItemRarity pick = r;
                b.onClick.AddListener(() =>
                {
                    ItemDataExtensions.SetRarity(fromItem, pick);
                    GetComponentInParent<EpicLoot_UnityLib.EnchantingTableUI>()?.GetComponentInChildren<EpicLoot_UnityLib.AugmentUI>(true)?.RefreshItems();
                    OnClose();
                });
            }
            Parts.Reveal(gameObject);
        }

        public void OnClose() => Destroy(gameObject);
    }
}
