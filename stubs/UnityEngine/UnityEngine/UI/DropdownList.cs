// Part of the stand-in for the Unity engine's dropdowns (not the engine): the list both Dropdown and TMP_Dropdown open.
namespace UnityEngine.UI
{
    internal static class DropdownList
    {
        // A copy of the template beside it, with the template's first toggle copied once per option (the original item
        // hidden); each copy shows its option through fill, is on for the current value, and a click on it calls pick.
        public static GameObject Build(RectTransform template, int count, int current,
            System.Action<Toggle, int> fill, System.Action<int> pick)
        {
            GameObject list = Object.Instantiate(template.gameObject);
            list.name = "Dropdown List";
            list.transform.SetParent(template.parent, false);
            list.SetActive(true);
            Toggle item = list.GetComponentInChildren<Toggle>(true);
            if (item == null) return list;
            item.gameObject.SetActive(false);
            for (int i = 0; i < count; i++)
            {
                Toggle t = Object.Instantiate(item.gameObject).GetComponent<Toggle>();
                t.transform.SetParent(item.transform.parent, false);
                t.gameObject.SetActive(true);
                fill(t, i);
                t.name = "Item " + i;
                t.isOn = i == current;
                int index = i;
                t.onValueChanged.AddListener(on => pick(index));
            }
            return list;
        }
    }
}
