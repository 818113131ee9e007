// Stand-in for the game's ConnectIcons (not the game): the status pictures of the server list
// (blank placeholders).
using UnityEngine;

public class ConnectIcons
{
    public Sprite m_unknown;
    public Sprite m_trying;
    public Sprite m_success;
    public Sprite m_failed;
}
