// Stand-in for the game's VariantDialog (not the game): lists the style variants of an item to
// craft; a click hands the chosen index to m_selected.
using System;
using UnityEngine;
using UnityEngine.UI;

public class VariantDialog : MonoBehaviour
{
    public Transform m_variantList;
    public Action<int> m_selected;
    readonly System.Collections.Generic.List<GameObject> m_elements = new System.Collections.Generic.List<GameObject>();

    void Awake()
    {
        if (!m_variantList) m_variantList = GuiParts.Rect(transform, "VariantList");
    }

    public void Setup(ItemDrop.ItemData item)
    {
        gameObject.SetActive(true);
        foreach (GameObject go in m_elements) Destroy(go);
        m_elements.Clear();
        for (int i = 0; i < item.m_shared.m_variants; i++)
        {
            int index = i;
            Button b = GuiParts.Button(m_variantList, "variant" + i, () => OnClicked(index));
            ((Image)b.targetGraphic).sprite = item.m_shared.m_icons[i];
            m_elements.Add(b.gameObject);
        }
    }

    public void OnClose() => gameObject.SetActive(false);

    void OnClicked(int index)
    {
        gameObject.SetActive(false);
        m_selected?.Invoke(index);
    }
}
