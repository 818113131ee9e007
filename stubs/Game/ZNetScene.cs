// Stand-in for the game's ZNetScene (not the game): the network prefabs by name and hash, and the live
// objects by ZDO.
using System.Collections.Generic;
using UnityEngine;

public class ZNetScene : MonoBehaviour
{
    public static ZNetScene instance;

    public List<GameObject> m_prefabs = new List<GameObject>();
    public List<GameObject> m_nonNetViewPrefabs = new List<GameObject>();

    private readonly Dictionary<int, GameObject> m_namedPrefabs = new Dictionary<int, GameObject>();
    private readonly Dictionary<ZDO, ZNetView> m_instances = new Dictionary<ZDO, ZNetView>();

    private void Awake()
    {
        instance = this;
        foreach (GameObject go in m_prefabs)
            if (go) m_namedPrefabs[go.name.GetStableHashCode()] = go;
        foreach (GameObject go in m_nonNetViewPrefabs)
            if (go) m_namedPrefabs[go.name.GetStableHashCode()] = go;
    }

    // Leaving the world removes its objects, as unloading the game's scene does.
    private void OnDestroy()
    {
        foreach (ZNetView view in new List<ZNetView>(m_instances.Values))
            if (view) Object.Destroy(view.gameObject);
        m_instances.Clear();
        if (instance == this) instance = null;
    }

    public GameObject GetPrefab(string name) => GetPrefab(name.GetStableHashCode());
    public GameObject GetPrefab(int hash) => m_namedPrefabs.TryGetValue(hash, out GameObject go) ? go : null;

    public List<string> GetPrefabNames()
    {
        List<string> names = new List<string>();
        foreach (GameObject go in m_namedPrefabs.Values) names.Add(go.name);
        return names;
    }

    public void AddInstance(ZDO zdo, ZNetView nview) => m_instances[zdo] = nview;
    public void RemoveInstance(ZDO zdo) => m_instances.Remove(zdo);

    internal IEnumerable<ZNetView> Instances() => m_instances.Values;

    public ZNetView FindInstance(ZDO zdo) => zdo != null && m_instances.TryGetValue(zdo, out ZNetView v) ? v : null;

    public GameObject FindInstance(ZDOID id)
    {
        ZDO zdo = ZDOMan.instance != null ? ZDOMan.instance.GetZDO(id) : null;
        ZNetView v = FindInstance(zdo);
        return v ? v.gameObject : null;
    }

    public int NrOfInstances() => m_instances.Count;

    // Removes an object and its ZDO from the world.
    public void Destroy(GameObject go)
    {
        ZNetView nview = go.GetComponent<ZNetView>();
        if (nview && nview.GetZDO() != null)
        {
            ZDO zdo = nview.GetZDO();
            RemoveInstance(zdo);
            nview.ResetZDO();
            // Here the ZDO is destroyed whether or not this side owns it. The game's
            // ZNetScene.Destroy destroys the ZDO only when this side is its owner, and otherwise
            // only drops the object.
            if (ZDOMan.instance != null) ZDOMan.instance.DestroyZDO(zdo);
        }
        Object.Destroy(go);
    }
}
