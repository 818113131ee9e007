// Stand-in for the game's GuiBar (not the game): a bar that shows a value out of a maximum.
using UnityEngine;

public class GuiBar : MonoBehaviour
{
    public RectTransform m_bar;
    float m_value = 1f;
    float m_maxValue = 1f;

    void Awake()
    {
        if (!m_bar) m_bar = GuiParts.Rect(transform, "bar");
    }

    public void SetValue(float value)
    {
        m_value = value;
        if (m_bar) m_bar.localScale = new Vector3(m_maxValue > 0f ? Mathf.Clamp01(m_value / m_maxValue) : 0f, 1f, 1f);
    }

    public void SetMaxValue(float value)
    {
        m_maxValue = value;
        SetValue(m_value);
    }
}
