// Stand-in for the game's EffectList (not the game): effect prefabs (sounds, particles) spawned together.
// The stand-in places the listed prefabs; none is listed in its data, since nothing is rendered or heard.
using UnityEngine;

[System.Serializable]
public class EffectList
{
    [System.Serializable]
    public class EffectData
    {
        public GameObject m_prefab;
        public bool m_enabled = true;
        public bool m_attach;
    }

    public EffectData[] m_effectPrefabs = new EffectData[0];


    public GameObject[] Create(Vector3 basePos, Quaternion baseRot, Transform baseParent = null, float scale = 1f, int variant = -1, ZDOID targetZDO = default(ZDOID))
    {
        GameObject[] made = new GameObject[m_effectPrefabs.Length];
        for (int i = 0; i < m_effectPrefabs.Length; i++)
        {
            EffectData e = m_effectPrefabs[i];
            if (!e.m_enabled || !e.m_prefab) continue;
            made[i] = Object.Instantiate(e.m_prefab, basePos, baseRot);
            if (e.m_attach && baseParent) made[i].transform.SetParent(baseParent);
        }
        return made;
    }
}
