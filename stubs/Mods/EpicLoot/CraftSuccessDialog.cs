// Stand-in for Epic Loot's EpicLoot.Crafting.CraftSuccessDialog (not the mod): the box that shows an
// item just made or bought, with a close button; made hidden under its window and shown with the item.
using UnityEngine;
using UnityEngine.UI;

namespace EpicLoot.Crafting
{
    public class CraftSuccessDialog : MonoBehaviour
    {
        Text NameText;
        Image Icon;

        public static CraftSuccessDialog Create(Transform parent)
        {
            var go = Parts.Dialog(parent, "CraftSuccessDialog");
            var d = go.AddComponent<CraftSuccessDialog>();
            d.NameText = Parts.Text(go.transform, "Name");
            d.Icon = Parts.Add<Image>(go.transform, "Icon");
            Parts.Button(go.transform, "CloseButton", Localization.instance.Localize("$menu_close"), () => Destroy(go));
            return d;
        }

        public void Show(ItemDrop.ItemData item)
        {
            NameText.text = Localization.instance.Localize(ItemDataExtensions.GetDisplayName(item));
            NameText.color = ItemDataExtensions.GetRarityColor(item);
            Icon.sprite = item.GetIcon();
            Parts.Reveal(gameObject);
        }
    }
}
