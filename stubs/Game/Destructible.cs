// Stand-in for the game's Destructible (not the game): something with health that breaks when hit.
using UnityEngine;

public class Destructible : MonoBehaviour
{
    public float m_health = 1f;

    private ZNetView m_nview;

    private void Awake()
    {
        m_nview = GetComponent<ZNetView>();
    }
}
