// Stand-in for the game's AccessibilitySettings (not the game): the accessibility page of the
// settings window with the GUI scale slider (percent); a change rescales the GUI at once, Back
// puts back the scale the page opened with.
using TMPro;
using UnityEngine;
using UnityEngine.UI;

public class AccessibilitySettings : MonoBehaviour
{
    Slider m_guiScaleSlider;
    TMP_Text m_guiScaleText;
    float m_openScale;

    void Awake()
    {
        m_guiScaleSlider = GuiParts.Add<Slider>(transform, "GuiScale");
        m_guiScaleSlider.minValue = 50f;
        m_guiScaleSlider.maxValue = 150f;
        m_guiScaleSlider.wholeNumbers = true;
        m_guiScaleText = GuiParts.Text(m_guiScaleSlider.transform, "Value");
        m_openScale = GuiScaler.m_largeGuiScale;
        m_guiScaleSlider.value = m_openScale * 100f;
        m_guiScaleText.text = m_guiScaleSlider.value + "%";
        m_guiScaleSlider.onValueChanged.AddListener(_ => OnUIScaleChanged());
    }

    void OnUIScaleChanged()
    {
        m_guiScaleText.text = m_guiScaleSlider.value + "%";
        GuiScaler.SetScale(m_guiScaleSlider.value / 100f);
    }

    public void OnBack() => GuiScaler.SetScale(m_openScale);
}
