// Stand-in for the game's PlayerController (not the game): turns the movement buttons into the local
// player's movement while the player takes input. Not rebuilt: physics; the player moves on a plane.
using UnityEngine;

public class PlayerController : MonoBehaviour
{
    public float m_speed = 4f;

    private Player m_character;

    private void Awake()
    {
        m_character = GetComponent<Player>();
    }

    private void Update()
    {
        if (!TakeInput()) return;
        Vector3 move = Vector3.zero;
        Vector3 right = m_character.transform.rotation * new Vector3(1f, 0f, 0f);
        if (ZInput.GetButton("Forward")) move += m_character.transform.forward;
        if (ZInput.GetButton("Backward")) move -= m_character.transform.forward;
        if (ZInput.GetButton("Left")) move -= right;
        if (ZInput.GetButton("Right")) move += right;
        if (move.sqrMagnitude > 0f) m_character.transform.position += move.normalized * m_speed * Time.deltaTime;
    }

    private bool TakeInput()
    {
        return m_character && m_character == Player.m_localPlayer && !InventoryGui.IsVisible() && !Menu.IsVisible() &&
               !Console.IsVisible() && !TextInput.IsVisible() && (!Chat.instance || !Chat.instance.HasFocus()) && !Minimap.IsOpen();
    }
}
