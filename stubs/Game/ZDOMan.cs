// Stand-in for the game's ZDOMan (not the game): the table of network objects of the world, by id and by
// map sector. One table serves the whole process (host and any in-process client share the world).
using System.Collections.Generic;
using UnityEngine;

public class ZDOMan
{
    public static ZDOMan instance;
    public const int SectorSize = 64;
    public const int SectorsPerSide = 64;

    private long m_sessionID;
    private uint m_nextUid = 1;
    private readonly Dictionary<ZDOID, ZDO> m_objectsByID = new Dictionary<ZDOID, ZDO>();
    private List<ZDO>[] m_objectsBySector = new List<ZDO>[SectorsPerSide * SectorsPerSide];
    private readonly Dictionary<ZoneSystem.SectorIndex, List<ZDO>> m_portalObjects = new Dictionary<ZoneSystem.SectorIndex, List<ZDO>>();
    private int m_zdosSent, m_zdosRecv;
    private readonly List<ZDO> m_clientChangeQueue = new List<ZDO>();

    public ZDOMan(long sessionID)
    {
        m_sessionID = sessionID;
        instance = this;
    }

    public static long GetSessionID() => instance != null ? instance.m_sessionID : 0L;

    public ZDO CreateNewZDO(Vector3 position, int prefabHash)
    {
        ZDO zdo = ZDOPool.Create();
        zdo.m_uid = new ZDOID(m_sessionID, m_nextUid++);
        zdo.m_owner = m_sessionID;
        zdo.m_prefab = prefabHash;
        m_objectsByID[zdo.m_uid] = zdo;
        zdo.m_position = position;
        Relocate(zdo);
        return zdo;
    }

    public ZDO GetZDO(ZDOID id)
    {
        if (id == ZDOID.None) return null;
        return m_objectsByID.TryGetValue(id, out ZDO zdo) ? zdo : null;
    }

    public void DestroyZDO(ZDO zdo)
    {
        if (zdo == null || !m_objectsByID.Remove(zdo.m_uid)) return;
        if (zdo.m_sector >= 0) m_objectsBySector[zdo.m_sector]?.Remove(zdo);
        RemovePortal(zdo);
        ZDOPool.Release(zdo);
    }

    public int NrOfObjects() => m_objectsByID.Count;

    /// <summary>
    /// Nothing in this stub ever changes these two counters, so both always come out as 0, while
    /// the game reports its averaged network traffic in ZDOs.
    /// </summary>
    public void GetAverageStats(out float sentZdos, out float recvZdos)
    {
        sentZdos = m_zdosSent;
        recvZdos = m_zdosRecv;
    }

    /// <summary>
    /// Nothing in this stub ever adds to this queue, so the count is always 0.
    /// </summary>
    public int GetClientChangeQueue() => m_clientChangeQueue.Count;

    public Dictionary<ZoneSystem.SectorIndex, List<ZDO>> GetPortals() => m_portalObjects;

    public void AddPortal(ZDO zdo)
    {
        ZoneSystem.SectorIndex key = ZoneSystem.SectorIndex.Of(zdo.GetPosition());
        if (!m_portalObjects.TryGetValue(key, out List<ZDO> list)) m_portalObjects[key] = list = new List<ZDO>();
        if (!list.Contains(zdo)) list.Add(zdo);
    }

    private void RemovePortal(ZDO zdo)
    {
        foreach (List<ZDO> list in m_portalObjects.Values) list.Remove(zdo);
    }

    // Keeps a ZDO in the list of the sector its position falls in.
    internal void Relocate(ZDO zdo)
    {
        if (!m_objectsByID.ContainsKey(zdo.m_uid)) return;
        int half = SectorsPerSide / 2;
        int sx = Mathf.Clamp(Mathf.FloorToInt(zdo.m_position.x / SectorSize) + half, 0, SectorsPerSide - 1);
        int sy = Mathf.Clamp(Mathf.FloorToInt(zdo.m_position.z / SectorSize) + half, 0, SectorsPerSide - 1);
        int index = sy * SectorsPerSide + sx;
        if (index == zdo.m_sector) return;
        if (zdo.m_sector >= 0) m_objectsBySector[zdo.m_sector]?.Remove(zdo);
        (m_objectsBySector[index] ??= new List<ZDO>()).Add(zdo);
        zdo.m_sector = index;
    }
}
