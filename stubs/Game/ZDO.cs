// Stand-in for the game's ZDO (not the game): the saved state of one network object. Values are kept by
// hashed key (a string key is hashed with GetStableHashCode); the owner is a session id.
using System.Collections.Generic;
using UnityEngine;

public class ZDO
{
    public ZDOID m_uid = ZDOID.None;
    public long m_owner;
    public int m_prefab;
    public Vector3 m_position;
    public int m_sector = -1;

    private readonly Dictionary<int, float> m_floats = new Dictionary<int, float>();
    private readonly Dictionary<int, int> m_ints = new Dictionary<int, int>();
    private readonly Dictionary<int, long> m_longs = new Dictionary<int, long>();
    private readonly Dictionary<int, string> m_strings = new Dictionary<int, string>();
    private readonly Dictionary<ZDOExtraData.ConnectionType, ZDOID> m_connections = new Dictionary<ZDOExtraData.ConnectionType, ZDOID>();

    public uint DataRevision;

    public bool IsValid() => ZDOMan.instance != null && ZDOMan.instance.GetZDO(m_uid) == this;

    public bool IsOwner() => m_owner == ZDOMan.GetSessionID();
    public bool HasOwner() => m_owner != 0L;
    public long GetOwner() => m_owner;
    public void SetOwner(long uid) { if (m_owner != uid) { m_owner = uid; DataRevision++; } }

    public Vector3 GetPosition() => m_position;
    public void SetPosition(Vector3 pos)
    {
        m_position = pos;
        if (ZDOMan.instance != null) ZDOMan.instance.Relocate(this);
    }
    public int GetPrefab() => m_prefab;

    private void Changed() => DataRevision++;

    public void Set(string name, float value) => Set(name.GetStableHashCode(), value);
    public void Set(int hash, float value) { m_floats[hash] = value; Changed(); }
    public void Set(string name, int value) => Set(name.GetStableHashCode(), value);
    public void Set(int hash, int value) { m_ints[hash] = value; Changed(); }
    public void Set(string name, bool value) => Set(name.GetStableHashCode(), value ? 1 : 0);
    public void Set(int hash, bool value) => Set(hash, value ? 1 : 0);
    public void Set(string name, long value) => Set(name.GetStableHashCode(), value);
    public void Set(int hash, long value) { m_longs[hash] = value; Changed(); }
    public void Set(string name, string value) => Set(name.GetStableHashCode(), value);
    public void Set(int hash, string value) { m_strings[hash] = value; Changed(); }
    public void Set(string name, ZDOID id)
    {
        // An id is kept as two longs under "<name>_u" and "<name>_i".
        Set((name + "_u").GetStableHashCode(), id.UserID);
        Set((name + "_i").GetStableHashCode(), (long)id.ID);
    }

    public float GetFloat(string name, float defaultValue = 0f) => GetFloat(name.GetStableHashCode(), defaultValue);
    public float GetFloat(int hash, float defaultValue = 0f) => m_floats.TryGetValue(hash, out float v) ? v : defaultValue;
    public int GetInt(string name, int defaultValue = 0) => GetInt(name.GetStableHashCode(), defaultValue);
    public int GetInt(int hash, int defaultValue = 0) => m_ints.TryGetValue(hash, out int v) ? v : defaultValue;
    public bool GetBool(string name, bool defaultValue = false) => GetBool(name.GetStableHashCode(), defaultValue);
    public bool GetBool(int hash, bool defaultValue = false) => m_ints.TryGetValue(hash, out int v) ? v != 0 : defaultValue;
    public long GetLong(string name, long defaultValue = 0L) => GetLong(name.GetStableHashCode(), defaultValue);
    public long GetLong(int hash, long defaultValue = 0L) => m_longs.TryGetValue(hash, out long v) ? v : defaultValue;
    public string GetString(string name, string defaultValue = "") => GetString(name.GetStableHashCode(), defaultValue);
    public string GetString(int hash, string defaultValue = "") => m_strings.TryGetValue(hash, out string v) ? v : defaultValue;

    public ZDOID GetZDOID(string name)
    {
        long user = GetLong((name + "_u").GetStableHashCode());
        long id = GetLong((name + "_i").GetStableHashCode());
        return user == 0L || id == 0L ? ZDOID.None : new ZDOID(user, (uint)id);
    }

    /// <summary>
    /// Nothing in this stub ever adds to m_connections, so this always gives ZDOID.None, while the
    /// game returns the id that a connection of this type was set to.
    /// </summary>
    public ZDOID GetConnectionZDOID(ZDOExtraData.ConnectionType type)
        => m_connections.TryGetValue(type, out ZDOID id) ? id : ZDOID.None;

    public override string ToString() => m_uid.ToString();
}
