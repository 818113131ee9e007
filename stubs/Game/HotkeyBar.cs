// Stand-in for the game's HotkeyBar (not the game): the hotbar of the HUD, showing the items of the
// first inventory row under their number keys.
using System.Collections.Generic;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

public class HotkeyBar : MonoBehaviour
{
    readonly List<GameObject> m_elements = new List<GameObject>();

    void Awake()
    {
        for (int i = 0; i < 8; i++)
        {
            GameObject e = GuiParts.Node(transform, "ElementPrefab" + i);
            GuiParts.Add<Image>(e.transform, "icon");
            GuiParts.Text(e.transform, "amount");
            GuiParts.Text(e.transform, "binding", (i + 1).ToString());
            m_elements.Add(e);
        }
    }

    void Update()
    {
        Player player = Player.m_localPlayer;
        for (int i = 0; i < m_elements.Count; i++)
        {
            ItemDrop.ItemData item = player ? player.GetInventory().GetItemAt(i, 0) : null;
            Image icon = m_elements[i].transform.Find("icon").GetComponent<Image>();
            icon.enabled = item != null;
            icon.sprite = item != null ? item.GetIcon() : null;
            m_elements[i].transform.Find("amount").GetComponent<TMP_Text>().text = item != null && item.m_shared.m_maxStackSize > 1 ? item.m_stack.ToString() : "";
        }
    }
}
