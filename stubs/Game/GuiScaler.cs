// Stand-in for the game's GuiScaler (not the game): keeps its canvas at the GUI scale chosen in the
// settings; SetScale changes the scale of every canvas that has one.
using System.Collections.Generic;
using UnityEngine;

public class GuiScaler : MonoBehaviour
{
    public static float m_largeGuiScale = 1f;
    static readonly List<GuiScaler> m_scalers = new List<GuiScaler>();
    Canvas m_canvas;

    void Awake()
    {
        m_canvas = GetComponent<Canvas>();
        m_scalers.Add(this);
        UpdateScale();
    }

    void OnDestroy() => m_scalers.Remove(this);

    public static void SetScale(float scale)
    {
        m_largeGuiScale = scale;
        foreach (GuiScaler s in m_scalers) s.UpdateScale();
    }

    void UpdateScale()
    {
        if (m_canvas) m_canvas.scaleFactor = m_largeGuiScale;
    }
}
