// Stand-in for the game's TreeLog (not the game): a felled log with health (s_health in its ZDO).
using UnityEngine;

public class TreeLog : MonoBehaviour
{
    public float m_health = 60f;

    private ZNetView m_nview;

    private void Awake()
    {
        m_nview = GetComponent<ZNetView>();
    }
}
