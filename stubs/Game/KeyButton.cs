// Stand-in for the game's KeyButton (not the game): a preset button of the server options; hovering
// shows its tooltip, a click applies its preset.
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

public class KeyButton : MonoBehaviour, IPointerEnterHandler
{
    public WorldPresets m_preset;
    public string m_toolTip = "";
    Button m_button;

    void Awake()
    {
        m_button = gameObject.AddComponent<Button>();
        GuiParts.Text(transform, "Label", "$menu_preset_" + m_preset.ToString().ToLowerInvariant());
        m_button.onClick.AddListener(() => GetComponentInParent<ServerOptionsGUI>().SetPreset(m_preset));
    }

    public void OnPointerEnter(PointerEventData eventData) => GetComponentInParent<ServerOptionsGUI>().ShowTooltip(m_toolTip);
}
