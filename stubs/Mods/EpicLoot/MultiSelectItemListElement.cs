// Stand-in for Epic Loot's EpicLoot_UnityLib.MultiSelectItemListElement (not the mod): one row of an
// item list: the item's name in its rarity colour, its icon, its amount, the magic backdrop and the
// selection mark, redrawn by Refresh whenever its item or selection changes.
using UnityEngine;
using UnityEngine.UI;

namespace EpicLoot_UnityLib
{
    public class MultiSelectItemListElement : MonoBehaviour
    {
        public Text ItemName;
        public Text ItemTotalQuantity;
        public Image ItemIcon;
        public Image MagicBG;
        public GameObject SelectedBackground;
        public Button MainButton;
        public bool ReadOnly;
        object _item;
        MultiSelectItemList _list;
        internal bool Selected;

        internal static MultiSelectItemListElement Create(MultiSelectItemList list)
        {
            var e = EpicLoot.Parts.Add<MultiSelectItemListElement>(list.ListContainer, "Element");
            e._list = list;
            e.ReadOnly = list.ReadOnly;
            e.SelectedBackground = EpicLoot.Parts.Node(e.transform, "SelectedBackground", false);
            e.MagicBG = EpicLoot.Parts.Add<Image>(e.transform, "MagicBG");
            e.ItemIcon = EpicLoot.Parts.Add<Image>(e.transform, "Icon");
            e.ItemName = EpicLoot.Parts.Text(e.transform, "Name");
            e.ItemTotalQuantity = EpicLoot.Parts.Text(e.transform, "Amount");
            e.MainButton = EpicLoot.Parts.Clickable(e.gameObject, () => list.OnClicked(e));
            e.MainButton.interactable = !list.ReadOnly;
            return e;
        }

        internal ItemDrop.ItemData GetItem() => (_item as ListEntry)?.GetItem();

        internal void SetItem(ItemDrop.ItemData item, bool selected)
        {
            _item = item != null ? new ListEntry(item) : null;
            Selected = selected;
            Refresh();
        }

        internal void SetSelected(bool on)
        {
            Selected = on;
            Refresh();
        }

        public void Refresh()
        {
            ItemDrop.ItemData item = GetItem();
            if (item == null) return;
            ItemName.text = Localization.instance.Localize(EpicLoot.ItemDataExtensions.GetDisplayName(item));
            ItemName.color = EpicLoot.ItemDataExtensions.GetRarityColor(item);
            ItemIcon.sprite = item.GetIcon();
            ItemIcon.enabled = ItemIcon.sprite;
            ItemTotalQuantity.text = item.m_stack > 1 ? item.m_stack.ToString() : "";
            MagicBG.enabled = EpicLoot.ItemDataExtensions.IsMagic(item);
            MagicBG.color = ItemName.color;
            SelectedBackground.SetActive(Selected);
        }
    }
}
