// Stand-in for the game's KeySlider (not the game): a stepped world modifier of the server options
// (a slider with a label and a value label beside it); hovering shows its tooltip.
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

public class KeySlider : MonoBehaviour, IPointerEnterHandler
{
    public string m_toolTip = "";
    Slider m_slider;

    void Awake()
    {
        m_slider = gameObject.AddComponent<Slider>();
        m_slider.minValue = 0f;
        m_slider.maxValue = 4f;
        m_slider.wholeNumbers = true;
        m_slider.value = 2f;
    }

    public void OnPointerEnter(PointerEventData eventData) => GetComponentInParent<ServerOptionsGUI>().ShowTooltip(m_toolTip);
}
