// Stand-in for the game's ZoneSystem (not the game): the world's zones (64 m squares), its global keys and
// the placed locations. Not rebuilt: zone generation.
using System.Collections.Generic;
using UnityEngine;

public class ZoneSystem : MonoBehaviour
{
    public static ZoneSystem instance;
    public const float c_ZoneSize = 64f;

    public struct SectorIndex : System.IEquatable<SectorIndex>
    {
        public int x;
        public int y;
        public SectorIndex(int x, int y) { this.x = x; this.y = y; }
        public static SectorIndex Of(Vector3 point) => new SectorIndex(Mathf.FloorToInt(point.x / c_ZoneSize), Mathf.FloorToInt(point.z / c_ZoneSize));
        public bool Equals(SectorIndex o) => x == o.x && y == o.y;
        public override bool Equals(object o) => o is SectorIndex s && Equals(s);
        public override int GetHashCode() => x * 7919 ^ y;
    }

    public class ZoneLocation
    {
        public string m_prefabName = "";
        public Heightmap.Biome m_biome = Heightmap.Biome.Meadows;
    }

    public struct LocationInstance
    {
        public ZoneLocation m_location;
        public Vector3 m_position;
        public bool m_placed;
    }

    public Dictionary<Vector2i, LocationInstance> m_locationInstances = new Dictionary<Vector2i, LocationInstance>();

    /// <summary>
    /// Nothing in this class ever adds to this set, so both GetGlobalKey overloads always give
    /// false here. The game's ZoneSystem adds keys to it through SetGlobalKey.
    /// </summary>
    private readonly HashSet<string> m_globalKeys = new HashSet<string>();

    private void Awake() => instance = this;

    private void OnDestroy()
    {
        if (instance == this) instance = null;
    }

    public static Vector2i GetZone(Vector3 point) => new Vector2i(Mathf.FloorToInt((point.x + c_ZoneSize / 2f) / c_ZoneSize), Mathf.FloorToInt((point.z + c_ZoneSize / 2f) / c_ZoneSize));

    public void RegisterLocation(string prefabName, Vector3 position)
    {
        m_locationInstances[GetZone(position)] = new LocationInstance { m_location = new ZoneLocation { m_prefabName = prefabName }, m_position = position, m_placed = true };
    }

    public bool GetGlobalKey(GlobalKeys key) => m_globalKeys.Contains(key.ToString().ToLowerInvariant());
    public bool GetGlobalKey(string name) => m_globalKeys.Contains(name.ToLowerInvariant());
}
