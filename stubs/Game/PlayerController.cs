// Stand-in for the game's PlayerController (not the game): turns the movement, attack, block, jump, crouch
// and run buttons into the local player's controls while the player takes input (none while it doesn't).
// Not rebuilt: physics; the player moves on a plane.
using UnityEngine;

public class PlayerController : MonoBehaviour
{
    private Player m_character;

    private void Awake()
    {
        m_character = GetComponent<Player>();
    }

    private void Update()
    {
        if (!m_character) return;
        if (!TakeInput())
        {
            m_character.SetControls(Vector3.zero, false, false, false, false, false);
            return;
        }
        Vector3 move = Vector3.zero;
        Vector3 right = m_character.transform.rotation * new Vector3(1f, 0f, 0f);
        if (ZInput.GetButton("Forward")) move += m_character.transform.forward;
        if (ZInput.GetButton("Backward")) move -= m_character.transform.forward;
        if (ZInput.GetButton("Left")) move -= right;
        if (ZInput.GetButton("Right")) move += right;
        m_character.SetControls(move.normalized, ZInput.GetButtonDown("Attack"), ZInput.GetButton("Block"), ZInput.GetButtonDown("Jump"),
            ZInput.GetButtonDown("Crouch"), ZInput.GetButton("Run"));
    }

    private bool TakeInput()
    {
        return m_character && m_character == Player.m_localPlayer && !InventoryGui.IsVisible() && !Menu.IsVisible() &&
               !Console.IsVisible() && !TextInput.IsVisible() && (!Chat.instance || !Chat.instance.HasFocus()) && !Minimap.IsOpen() &&
               !StoreGui.IsVisible() && !PlayerCustomizaton.IsBarberGuiVisible();
    }
}
