// Stand-in for Epic Loot's EpicLoot.TemperPanel (not the mod): the temper page in the game's store:
// the player's magic items, one element each; the temper button raises the picked item's rarity
// one step for fifty coins.
using System.Collections.Generic;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace EpicLoot
{
    public class TemperPanel : MonoBehaviour
    {
        public const int Price = 50;

        public RectTransform itemListRoot;
        public Button temperButton;
        public Component selectedItemElement;
        readonly List<ItemElement> _elements = new List<ItemElement>();

        public void Show()
        {
            if (!itemListRoot)
            {
                itemListRoot = (RectTransform)Parts.Node(transform, "Items").transform;
                temperButton = Parts.Clickable(Parts.Node(transform, "TemperButton"), Temper);
                var label = Parts.Add<TextMeshProUGUI>(temperButton.transform, "Text");
                label.text = Localization.instance.Localize("$mod_epicloot_temper");
            }
            gameObject.SetActive(true);
            Fill();
        }

        void Fill()
        {
            var items = new List<ItemDrop.ItemData>();
            Player p = Player.m_localPlayer;
            if (p) items = p.GetInventory().GetAllItems().FindAll(i => i.IsMagic() && i.GetRarity() < ItemRarity.Mythic);
            while (_elements.Count < items.Count) _elements.Add(ItemElement.Create(itemListRoot, _elements.Count, Pick));
            for (int i = 0; i < _elements.Count; i++)
            {
                _elements[i].gameObject.SetActive(i < items.Count);
                _elements[i].Set(i < items.Count ? items[i] : null);
            }
            if (selectedItemElement && !selectedItemElement.gameObject.activeSelf) selectedItemElement = null;
            temperButton.interactable = selectedItemElement;
        }

        void Pick(ItemElement e)
        {
            selectedItemElement = e;
            temperButton.interactable = true;
        }

        void Temper()
        {
            Player p = Player.m_localPlayer;
            ItemDrop.ItemData item = selectedItemElement ? ((ItemElement)selectedItemElement).Item : null;
            if (!p || item == null || p.GetInventory().CountItems("$item_coins") < Price) return;
            p.GetInventory().RemoveItem("$item_coins", Price);
            ItemDataExtensions.SetRarity(item, item.GetRarity() + 1);
            Fill();
        }
    }
}
