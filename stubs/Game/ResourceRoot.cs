// Stand-in for the game's ResourceRoot (not the game): a source (such as a root) holding a level of a
// resource that collectors drain and that refills over time.
using UnityEngine;

public class ResourceRoot : MonoBehaviour
{
    public float m_maxLevel = 100f;
    public float m_regenPerSec = 1f;

    private ZNetView m_nview;

    private void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        if (m_nview && m_nview.IsValid() && m_nview.GetZDO().GetFloat(ZDOVars.s_level, -1f) < 0f)
            m_nview.GetZDO().Set(ZDOVars.s_level, m_maxLevel);
    }

    private void Update()
    {
        if (m_nview && m_nview.IsValid() && m_nview.IsOwner())
            m_nview.GetZDO().Set(ZDOVars.s_level, Mathf.Min(m_maxLevel, GetLevel() + m_regenPerSec * Time.deltaTime));
    }

    public float GetLevel() => m_nview && m_nview.IsValid() ? m_nview.GetZDO().GetFloat(ZDOVars.s_level, m_maxLevel) : m_maxLevel;

    public bool CanDrain(float amount) => GetLevel() >= amount;

    public bool Drain(float amount)
    {
        if (!CanDrain(amount)) return false;
        m_nview.GetZDO().Set(ZDOVars.s_level, GetLevel() - amount);
        return true;
    }
}
