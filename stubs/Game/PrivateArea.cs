// Stand-in for the game's PrivateArea (not the game): a ward that keeps others out of its radius.
using System.Collections.Generic;
using UnityEngine;

public class PrivateArea : MonoBehaviour
{
    private static readonly List<PrivateArea> m_allAreas = new List<PrivateArea>();

    public float m_radius = 32f;

    private ZNetView m_nview;

    private void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        m_allAreas.Add(this);
    }

    private void OnDestroy() => m_allAreas.Remove(this);

    private bool IsEnabled() => m_nview && m_nview.IsValid() && m_nview.GetZDO().GetBool("enabled", true);

    private bool IsPermitted(long playerID) => m_nview && m_nview.IsValid() && m_nview.GetZDO().GetLong(ZDOVars.s_creator) == playerID;

    // Access is refused inside an active ward the local player did not place.
    public static bool CheckAccess(Vector3 point, float radius = 0f, bool flash = true, bool wardCheck = false)
    {
        long me = Player.m_localPlayer ? Player.m_localPlayer.GetPlayerID() : 0L;
        foreach (PrivateArea area in m_allAreas)
            if (area && area.IsEnabled() && Vector3.Distance(area.transform.position, point) < area.m_radius + radius && !area.IsPermitted(me))
                return false;
        return true;
    }
}
