// Stand-in for the game's Door (not the game): a door, open or closed (s_state in its ZDO).
using UnityEngine;

public class Door : MonoBehaviour
{
    public ItemDrop m_keyItem;

    private ZNetView m_nview;

    private void Awake()
    {
        m_nview = GetComponent<ZNetView>();
    }
}
