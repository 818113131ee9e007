// Stand-in for the game's Fermenter (not the game): turns a mead base into mead over its fermentation
// time; the content (s_content) and start time (s_startTime, ticks) live in its ZDO.
using System;
using UnityEngine;

public class Fermenter : MonoBehaviour, Hoverable
{
    public string m_name = "Fermentation barrel";
    public float m_fermentationDuration = 2400f;

    private ZNetView m_nview;

    private void Awake()
    {
        m_nview = GetComponent<ZNetView>();
    }

    public bool IsDone()
    {
        if (!m_nview || !m_nview.IsValid()) return false;
        long start = m_nview.GetZDO().GetLong(ZDOVars.s_startTime);
        DateTime now = ZNet.instance ? ZNet.instance.GetTime() : DateTime.Now;
        return start != 0L && (now - new DateTime(start)).TotalSeconds >= m_fermentationDuration;
    }

    public string GetHoverName() => m_name;
    public string GetHoverText() => Localization.instance.Localize(m_name + (IsDone() ? " ( $piece_fermenter_ready )" : ""));
}
