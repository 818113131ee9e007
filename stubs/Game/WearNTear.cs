// Stand-in for the game's WearNTear (not the game): a building piece's health (s_health in its ZDO).
using UnityEngine;

public class WearNTear : MonoBehaviour
{
    public float m_health = 100f;

    private ZNetView m_nview;

    private void Awake()
    {
        m_nview = GetComponent<ZNetView>();
    }

    public float GetHealthPercentage()
    {
        if (!m_nview || !m_nview.IsValid()) return 1f;
        return Mathf.Clamp01(m_nview.GetZDO().GetFloat(ZDOVars.s_health, m_health) / m_health);
    }
}
