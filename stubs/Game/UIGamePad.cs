// Stand-in for the game's UIGamePad (not the game): lets a gamepad button press the button on its
// object while a gamepad is in use and the object is shown.
using UnityEngine;
using UnityEngine.UI;

public class UIGamePad : MonoBehaviour
{
    public string m_zinputKey = "";
    Button m_button;

    void Awake() => m_button = GetComponent<Button>();

    void Update()
    {
        if (!m_button || !m_button.interactable || string.IsNullOrEmpty(m_zinputKey) || !ZInput.IsGamepadActive()) return;
        if (ZInput.GetButtonDown(m_zinputKey)) m_button.onClick.Invoke();
    }
}
