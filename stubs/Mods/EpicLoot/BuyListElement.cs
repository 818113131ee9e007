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
            e.Button = e.gameObject.AddComponent<Button>();
            e.Button.targetGraphic = e.gameObject.AddComponent<Image>();
            e.Button.onClick.AddListener(() => pick(e));
            return e;
        }

        internal void Set(string prefab, ItemRarity rarity, int price)
        {
            Prefab = prefab;
            Rarity = rarity;
            Price = price;
            ItemDrop.ItemData item = ObjectDB.instance.GetItemPrefab(prefab).GetComponent<ItemDrop>().m_itemData;
            NameText.text = Localization.instance.Localize(EpicLoot.GetRarityDisplayName(rarity) + " " + item.m_shared.m_name);
            NameText.color = EpicLoot.GetRarityColor(rarity);
            MagicBG.color = NameText.color;
            Icon.sprite = item.GetIcon();
            CoinsCostText.text = price.ToString();
        }
    }
}
