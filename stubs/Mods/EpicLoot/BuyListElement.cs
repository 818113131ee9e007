// Stand-in for Epic Loot's EpicLoot.Adventure.BuyListElement (not the mod): one ware of the merchant
// page: the magic item's name in its rarity colour, its icon and backdrop, its price, whether the
// player can afford it, and the mark of the picked ware.
using System;
using UnityEngine;
using UnityEngine.UI;

namespace EpicLoot.Adventure
{
    public class BuyListElement : MonoBehaviour
    {
        public Text NameText;
        public Text CoinsCostText;
        public Image Icon;
        public Image MagicBG;
        public GameObject SelectedBackground;
        public Button Button;
        public bool CanAfford;

        internal string Prefab;
        internal ItemRarity Rarity;
        internal int Price;

        internal static BuyListElement Create(Transform list, int i, Action<BuyListElement> pick)
        {
            var e = Parts.Add<BuyListElement>(list, "Ware" + i);
            e.SelectedBackground = Parts.Node(e.transform, "SelectedBackground", false);
            e.MagicBG = Parts.Add<Image>(e.transform, "MagicBG");
            e.Icon = Parts.Add<Image>(e.transform, "Icon");
            e.NameText = Parts.Text(e.transform, "Name");
            e.CoinsCostText = Parts.Text(e.transform, "Cost");
            e.Button = Parts.Clickable(e.gameObject, () => pick(e));
            return e;
        }

        internal void Set(string prefab, ItemRarity rarity, int price)
        {
            Prefab = prefab;
            Rarity = rarity;
            Price = price;
            ItemDrop.ItemData item = Item();
            NameText.text = Localization.instance.Localize(ItemDataExtensions.GetDisplayName(item));
            NameText.color = ItemDataExtensions.GetRarityColor(item);
            MagicBG.color = NameText.color;
            Icon.sprite = item.GetIcon();
            CoinsCostText.text = price.ToString();
        }

        // The ware as the buyer gets it: a copy of its prefab's item, magic of its rarity.
        internal ItemDrop.ItemData Item()
        {
            GameObject prefab = ObjectDB.instance.GetItemPrefab(Prefab);
            ItemDrop.ItemData item = prefab.GetComponent<ItemDrop>().m_itemData.Clone();
            item.m_dropPrefab = prefab;
            ItemDataExtensions.SetRarity(item, Rarity);
            return item;
        }
    }
}
