// Stand-in for the game's SapCollector (not the game): draws sap from a root over time; its level
// (s_level), the time worked on the next unit (s_product) and the last update (s_lastTime) live in its ZDO.
using System;
using UnityEngine;

public class SapCollector : MonoBehaviour, Hoverable
{
    public string m_name = "$piece_sapcollector";
    public float m_secPerUnit = 600f;
    public int m_maxLevel = 10;

    private ZNetView m_nview;
    private ResourceRoot m_root;

    private void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        m_root = GetComponentInParent<ResourceRoot>();
    }

    private void Update()
    {
        if (!m_nview || !m_nview.IsValid() || !m_nview.IsOwner()) return;
        ZDO zdo = m_nview.GetZDO();
        DateTime now = ZNet.instance ? ZNet.instance.GetTime() : DateTime.Now;
        long last = zdo.GetLong(ZDOVars.s_lastTime);
        zdo.Set(ZDOVars.s_lastTime, now.Ticks);
        int level = zdo.GetInt(ZDOVars.s_level);
        if (last == 0L || level >= m_maxLevel || !m_root || !m_root.CanDrain(1f)) return;
        float product = zdo.GetFloat(ZDOVars.s_product) + (float)(now - new DateTime(last)).TotalSeconds;
        if (product >= m_secPerUnit && m_root.Drain(1f))
        {
            product -= m_secPerUnit;
            zdo.Set(ZDOVars.s_level, level + 1);
        }
        zdo.Set(ZDOVars.s_product, product);
    }

    public string GetHoverName() => m_name;

    public string GetHoverText()
    {
        int level = m_nview && m_nview.IsValid() ? m_nview.GetZDO().GetInt(ZDOVars.s_level) : 0;
        return Localization.instance.Localize(m_name + " ( " + level + "/" + m_maxLevel + " )");
    }
}
