// Stand-in for the game's UIGroupHandler (not the game): one gamepad navigation group of a screen;
// its outline (a child of its own) shows while the group is active and a gamepad is in use.
using UnityEngine;

public class UIGroupHandler : MonoBehaviour
{
    public GameObject m_enableWhenActiveAndGamepad;
    bool m_active;

    public bool IsActive => m_active;

    void Awake()
    {
        if (!m_enableWhenActiveAndGamepad) m_enableWhenActiveAndGamepad = GuiParts.Node(transform, "selected_frame", false);
    }

    public void SetActive(bool active) => m_active = active;

    void Update()
    {
        if (m_enableWhenActiveAndGamepad)
            m_enableWhenActiveAndGamepad.SetActive(m_active && ZInput.IsGamepadActive());
    }
}
