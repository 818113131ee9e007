// Stand-in for the game's Plant (not the game): a sapling or crop that grows into its grown prefab after
// its grow time; the planting time (ticks) lives in its ZDO.
using System;
using UnityEngine;

public class Plant : MonoBehaviour, Hoverable
{
    private enum Status { Healthy, NoSun, NoSpace, WrongBiome, NotCultivated }

    public string m_name = "Plant";
    public float m_growTime = 10f;
    public float m_growTimeMax = 2000f;
    public GameObject[] m_grownPrefabs = new GameObject[0];

    private ZNetView m_nview;
    private Status m_status = Status.Healthy;

    private void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        if (m_nview && m_nview.IsValid() && m_nview.IsOwner() && m_nview.GetZDO().GetLong("plantTime") == 0L)
            m_nview.GetZDO().Set("plantTime", Now().Ticks);
    }

    private void Update()
    {
        if (!m_nview || !m_nview.IsValid() || !m_nview.IsOwner() || m_status != Status.Healthy) return;
        if (TimeSincePlanted() < GetGrowTime() || m_grownPrefabs.Length == 0) return;
        Instantiate(m_grownPrefabs[0], transform.position, transform.rotation);
        ZNetScene.instance.Destroy(gameObject);
    }

    private static DateTime Now() => ZNet.instance ? ZNet.instance.GetTime() : DateTime.Now;

    // Each plant's grow time lies between the two bounds, fixed by its id.
    private float GetGrowTime()
    {
        float t = m_nview && m_nview.IsValid() ? (m_nview.GetZDO().m_uid.ID % 100) / 100f : 0f;
        return Mathf.Lerp(m_growTime, m_growTimeMax, t);
    }

    private double TimeSincePlanted()
    {
        long planted = m_nview && m_nview.IsValid() ? m_nview.GetZDO().GetLong("plantTime") : 0L;
        return planted == 0L ? 0.0 : (Now() - new DateTime(planted)).TotalSeconds;
    }

    public string GetHoverName() => m_name;

    public string GetHoverText()
    {
        string state = m_status == Status.Healthy ? "$piece_plant_healthy" : "$piece_plant_" + m_status.ToString().ToLowerInvariant();
        return Localization.instance.Localize(m_name + " ( " + state + " )");
    }
}
