// Stand-in for Jotunn's Jotunn.Managers.GUIManager (not the library): the two canvases other mods put
// their windows on, the game's sprites it hands out by name (blank placeholders), and the windows,
// buttons, toggles, fields and dropdowns it makes and styles in the game's look.
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;

namespace Jotunn.Managers
{
    public class GUIManager
    {
        public static GUIManager Instance { get; } = new GUIManager();

        public static GameObject CustomGUIFront { get; private set; }
        public static GameObject CustomGUIBack { get; private set; }

        private readonly Dictionary<string, Sprite> _sprites = new Dictionary<string, Sprite>();

        // The game's orange of labels and marks.
        private static readonly Color Orange = new Color(1f, 0.631f, 0.235f, 1f);

        internal void Init()
        {
            foreach (string name in new[] { "woodpanel_trophys", "button", "checkbox", "checkbox_marker", "text_field" })
            {
                Sprite s = Sprite.Create(new Texture2D(64, 64), new Rect(0f, 0f, 64f, 64f), new Vector2(0.5f, 0.5f), 100f, 0, SpriteMeshType.Tight, new Vector4(8f, 8f, 8f, 8f));
                s.name = name;
                _sprites[name] = s;
            }
            CustomGUIBack = Root("CustomGUIBack", 1);
            CustomGUIFront = Root("CustomGUIFront", 2);
        }

        private static GameObject Root(string name, int order)
        {
            var go = new GameObject(name, typeof(RectTransform));
            Canvas canvas = go.AddComponent<Canvas>();
            canvas.renderMode = RenderMode.ScreenSpaceOverlay;
            canvas.sortingOrder = order;
            go.AddComponent<GraphicRaycaster>();
            Object.DontDestroyOnLoad(go);
            return go;
        }

        /// <summary>
        /// Only the five blank sprites made by Init can be found here. Any other name, or any name
        /// asked for before Init runs, gives null. Jotunn's GUIManager instead looks the name up
        /// among the sprites the game itself has loaded.
        /// </summary>
        public Sprite GetSprite(string spriteName) => _sprites.TryGetValue(spriteName, out Sprite s) ? s : null;

        private static GameObject Node(string name, Transform parent, float width, float height)
        {
            var go = new GameObject(name, typeof(RectTransform));
            var rt = (RectTransform)go.transform;
            rt.SetParent(parent, false);
            rt.sizeDelta = new Vector2(width, height);
            return go;
        }

        private static Text Label(Transform parent, string name, string text, int fontSize)
        {
            Text t = Node(name, parent, 0f, 0f).AddComponent<Text>();
            t.text = text;
            t.fontSize = fontSize;
            t.color = Orange;
            return t;
        }

        // ---- styles ------------------------------------------------------------------------

        public void ApplyWoodpanelStyle(Transform woodpanel)
        {
            Image img = woodpanel.GetComponent<Image>();
            if (!img) return;
            img.sprite = GetSprite("woodpanel_trophys");
            img.type = Image.Type.Sliced;
            img.color = Color.white;
        }

        public void ApplyButtonStyle(Button button, int fontSize = 16)
        {
            if (button.image)
            {
                button.image.sprite = GetSprite("button");
                button.image.type = Image.Type.Sliced;
            }
            button.transition = Selectable.Transition.ColorTint;
            foreach (Text t in button.GetComponentsInChildren<Text>(true))
            {
                t.fontSize = fontSize;
                t.color = Orange;
                if (!t.GetComponent<Outline>()) t.gameObject.AddComponent<Outline>();
            }
        }

        public void ApplyToogleStyle(Toggle toggle)
        {
            if (toggle.targetGraphic is Image box) { box.sprite = GetSprite("checkbox"); box.type = Image.Type.Sliced; }
            if (toggle.graphic is Image mark) { mark.sprite = GetSprite("checkbox_marker"); mark.color = Orange; }
        }

        public void ApplyInputFieldStyle(InputField field, int fontSize = 16)
        {
            if (field.targetGraphic is Image img) { img.sprite = GetSprite("text_field"); img.type = Image.Type.Sliced; }
            foreach (Text t in field.GetComponentsInChildren<Text>(true)) t.fontSize = fontSize;
        }

        public void ApplyDropdownStyle(Dropdown dropdown, int fontSize = 16)
        {
            if (dropdown.TryGetComponent(out Image img)) { img.sprite = GetSprite("text_field"); img.type = Image.Type.Sliced; }
            if (dropdown.captionText) { dropdown.captionText.fontSize = fontSize; dropdown.captionText.color = Color.white; }
            if (dropdown.template && dropdown.template.TryGetComponent(out Image tpl)) { tpl.sprite = GetSprite("woodpanel_trophys"); tpl.type = Image.Type.Sliced; }
        }

        // ---- made here ---------------------------------------------------------------------

        public GameObject CreateWoodpanel(Transform parent, Vector2 position, float width, float height)
        {
            GameObject go = Node("Woodpanel", parent, width, height);
            ((RectTransform)go.transform).anchoredPosition = position;
            go.AddComponent<Image>();
            ApplyWoodpanelStyle(go.transform);
            return go;
        }

        public GameObject CreateButton(string text, Transform parent, Vector2 position, float width, float height)
        {
            GameObject go = Node("Button", parent, width, height);
            ((RectTransform)go.transform).anchoredPosition = position;
            Button b = go.AddComponent<Button>();
            b.image = go.AddComponent<Image>();
            Label(go.transform, "Text", text, 16);
            ApplyButtonStyle(b);
            return go;
        }

        public GameObject CreateToggle(Transform parent, float width, float height)
        {
            GameObject go = Node("Toggle", parent, width, height);
            Toggle t = go.AddComponent<Toggle>();
            GameObject bg = Node("Background", go.transform, height, height);
            t.targetGraphic = bg.AddComponent<Image>();
            t.graphic = Node("Checkmark", bg.transform, height, height).AddComponent<Image>();
            ApplyToogleStyle(t);
            return go;
        }

        public GameObject CreateInputField(Transform parent, Vector2 position, string placeholderText, int fontSize, float width, float height)
        {
            GameObject go = Node("InputField", parent, width, height);
            ((RectTransform)go.transform).anchoredPosition = position;
            InputField f = go.AddComponent<InputField>();
            f.targetGraphic = go.AddComponent<Image>();
            Label(go.transform, "Placeholder", placeholderText, fontSize);
            ApplyInputFieldStyle(f, fontSize);
            return go;
        }

        public GameObject CreateDropDown(Transform parent, int fontSize, float width, float height)
        {
            GameObject go = Node("Dropdown", parent, width, height);
            go.AddComponent<Image>();
            Dropdown d = go.AddComponent<Dropdown>();
            d.captionText = Label(go.transform, "Label", "", fontSize);
            Node("Arrow", go.transform, height, height).AddComponent<Image>();
            GameObject template = Node("Template", go.transform, width, height * 4f);
            template.AddComponent<Image>();
            GameObject item = Node("Item", template.transform, width, height);
            Toggle toggle = item.AddComponent<Toggle>();
            toggle.targetGraphic = Node("Item Background", item.transform, width, height).AddComponent<Image>();
            toggle.graphic = Node("Item Checkmark", item.transform, height, height).AddComponent<Image>();
            Label(item.transform, "Item Label", "", fontSize);
            template.SetActive(false);
            d.template = (RectTransform)template.transform;
            ApplyDropdownStyle(d, fontSize);
            return go;
        }
    }
}
