// Stand-in for the game's Location (not the game): a placed location (dungeon, camp) with its radius.
using UnityEngine;

public class Location : MonoBehaviour
{
    public bool m_hasInterior;
    public float m_exteriorRadius = 20f;

    private void Awake()
    {
        if (ZoneSystem.instance) ZoneSystem.instance.RegisterLocation(Utils.GetPrefabName(gameObject), transform.position);
    }
}
