// Stand-in only (not the mod, no type of it): builds the child objects that the mod's window
// prefabs carry, so its windows can make them when they are created.
using UnityEngine;
using UnityEngine.UI;

namespace EpicLoot
{
    internal static class Parts
    {
        public static GameObject Node(Transform parent, string name, bool active = true)
        {
            var go = new GameObject(name);
            go.AddComponent<RectTransform>();
            if (!active) go.SetActive(false);
            if (parent) go.transform.SetParent(parent, false);
            return go;
        }

        public static T Add<T>(Transform parent, string name, bool active = true) where T : Component => Node(parent, name, active).AddComponent<T>();

        public static Text Text(Transform parent, string name, string text = "")
        {
            var t = Add<Text>(parent, name);
            t.text = text;
            return t;
        }

        public static Button Button(Transform parent, string name, string label, UnityEngine.Events.UnityAction onClick)
        {
            Button b = Clickable(Node(parent, name), onClick);
            Text(b.transform, "Text", label);
            return b;
        }

        // Makes the object a button, drawn by an image of its own.
        public static Button Clickable(GameObject go, UnityEngine.Events.UnityAction onClick)
        {
            var b = go.AddComponent<Button>();
            b.targetGraphic = go.AddComponent<Image>();
            if (onClick != null) b.onClick.AddListener(onClick);
            return b;
        }

        // A dialog under its window, made hidden (see-through, letting clicks pass) until Reveal shows it.
        public static GameObject Dialog(Transform parent, string name)
        {
            var go = Node(parent, name);
            go.AddComponent<Image>();
            var group = go.AddComponent<CanvasGroup>();
            group.alpha = 0f;
            group.blocksRaycasts = false;
            return go;
        }

        public static void Reveal(GameObject dialog)
        {
            var group = dialog.GetComponent<CanvasGroup>();
            group.alpha = 1f;
            group.blocksRaycasts = true;
            dialog.SetActive(true);
        }

        public static Toggle Toggle(Transform parent, string name, string label)
        {
            var t = Add<Toggle>(parent, name);
            t.targetGraphic = t.gameObject.AddComponent<Image>();
            Text(t.transform, "Label", label);
            return t;
        }
    }
}
