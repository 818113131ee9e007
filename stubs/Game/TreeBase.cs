// Stand-in for the game's TreeBase (not the game): a standing tree with health (s_health in its ZDO).
using UnityEngine;

public class TreeBase : MonoBehaviour
{
    public float m_health = 1f;

    private ZNetView m_nview;

    private void Awake()
    {
        m_nview = GetComponent<ZNetView>();
    }
}
