// Stand-in for the game's KeyToggle (not the game): an on/off world modifier of the server options;
// hovering shows its tooltip.
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

public class KeyToggle : MonoBehaviour, IPointerEnterHandler
{
    public string m_toolTip = "";
    Toggle m_toggle;

    void Awake()
    {
        m_toggle = gameObject.AddComponent<Toggle>();
        GuiParts.Text(transform, "Label", name);
    }

    public void OnPointerEnter(PointerEventData eventData) => GetComponentInParent<ServerOptionsGUI>().ShowTooltip(m_toolTip);
}
