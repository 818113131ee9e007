// Stand-in for Epic Loot's EpicLoot.ItemElement (not the mod): one item of the temper page: its name
// in its rarity colour, its icon and backdrop, and the button that picks it.
using System;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace EpicLoot
{
    public class ItemElement : MonoBehaviour
    {
        public TMP_Text label;
        public Image icon;
        public Image MagicBG;
        public Button button;
        internal ItemDrop.ItemData Item;

        internal static ItemElement Create(Transform list, int i, Action<ItemElement> pick)
        {
            var e = Parts.Add<ItemElement>(list, "Item" + i);
            e.MagicBG = Parts.Add<Image>(e.transform, "MagicBG");
            e.icon = Parts.Add<Image>(e.transform, "Icon");
            e.label = Parts.Add<TextMeshProUGUI>(e.transform, "Label");
            e.button = Parts.Clickable(e.gameObject, () => pick(e));
            return e;
        }

        internal void Set(ItemDrop.ItemData item)
        {
            Item = item;
            if (item == null) return;
            label.text = Localization.instance.Localize(ItemDataExtensions.GetDisplayName(item));
            label.color = ItemDataExtensions.GetRarityColor(item);
            MagicBG.color = label.color;
            icon.sprite = item.GetIcon();
        }
    }
}
