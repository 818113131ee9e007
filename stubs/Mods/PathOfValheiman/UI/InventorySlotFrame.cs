// Stand-in for Path of Valheiman's PassiveTree.UI.InventorySlotFrame (not the mod): the rarity frame
// it lays over a grid cell's button, an image child named PT_RarityFrame. Show puts it on with a
// sprite, Disable takes it off.
using UnityEngine;
using UnityEngine.UI;

namespace PassiveTree.UI
{
    public static class InventorySlotFrame
    {
        public const string Name = "PT_RarityFrame";

        public static void Show(Button button, Sprite sprite)
        {
            Transform t = button.transform.Find(Name);
            Image frame = t ? t.GetComponent<Image>() : null;
            if (!frame)
            {
                var go = new GameObject(Name, typeof(RectTransform));
                go.transform.SetParent(button.transform, false);
                frame = go.AddComponent<Image>();
            }
            frame.sprite = sprite;
            if (!frame.gameObject.activeSelf) frame.gameObject.SetActive(true);
        }

        public static void Disable(Button button)
        {
            Transform t = button.transform.Find(Name);
            if (t && t.gameObject.activeSelf) t.gameObject.SetActive(false);
        }
    }
}
