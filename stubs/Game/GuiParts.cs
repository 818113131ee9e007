// Stand-in only, no game type: builds the child objects that the game's screens carry in their
// prefabs (plain GameObjects with a RectTransform under a parent), so each screen can make them in Awake.
using UnityEngine;

internal static class GuiParts
{
    public static GameObject Node(Transform parent, string name, bool active = true)
    {
        var go = new GameObject(name);
        go.AddComponent<RectTransform>();
        if (!active) go.SetActive(false);
        if (parent) go.transform.SetParent(parent, false);
        return go;
    }

    public static RectTransform Rect(Transform parent, string name, bool active = true) => (RectTransform)Node(parent, name, active).transform;

    public static T Add<T>(Transform parent, string name, bool active = true) where T : Component => Node(parent, name, active).AddComponent<T>();

    public static TMPro.TextMeshProUGUI Text(Transform parent, string name, string text = "")
    {
        var t = Add<TMPro.TextMeshProUGUI>(parent, name);
        t.text = text;
        return t;
    }

    public static UnityEngine.UI.Button Button(Transform parent, string name, UnityEngine.Events.UnityAction onClick)
    {
        var b = Add<UnityEngine.UI.Button>(parent, name);
        b.targetGraphic = b.gameObject.AddComponent<UnityEngine.UI.Image>();
        Text(b.transform, "Text", name);
        if (onClick != null) b.onClick.AddListener(onClick);
        return b;
    }

    // Fills its parent, as a full-screen panel does.
    public static RectTransform Stretch(RectTransform rt)
    {
        rt.anchorMin = Vector2.zero;
        rt.anchorMax = Vector2.one;
        rt.sizeDelta = Vector2.zero;
        rt.anchoredPosition = Vector2.zero;
        return rt;
    }

    // A screen of the game's GUI: it fills the canvas before it wakes, as the game's screen prefabs do.
    public static T FullScreen<T>(Transform gui, string name) where T : Component
    {
        GameObject go = Node(gui, name);
        Stretch((RectTransform)go.transform);
        return go.AddComponent<T>();
    }

    // A blank placeholder for a piece of the game's art, under the name the game gives it.
    public static UnityEngine.UI.Image Art(GameObject go, string sprite)
    {
        var img = go.GetComponent<UnityEngine.UI.Image>() ?? go.AddComponent<UnityEngine.UI.Image>();
        img.sprite = Sprite.Create(new Texture2D(32, 32), new Rect(0f, 0f, 32f, 32f), new Vector2(0.5f, 0.5f));
        img.sprite.name = sprite;
        return img;
    }

    // A prefab stands outside every scene: inactive, so nothing on it wakes until it is cloned.
    public static GameObject Prefab(string name)
    {
        var go = Node(null, name, false);
        Object.DontDestroyOnLoad(go);
        return go;
    }
}
