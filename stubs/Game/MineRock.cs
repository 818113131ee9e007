// Stand-in for the game's MineRock (not the game): a rock of several hit areas, each with its own health
// ("Health<i>" in its ZDO).
using UnityEngine;

public class MineRock : MonoBehaviour
{
    public float m_health = 2f;
    public DropTable m_dropItems = new DropTable();

    private ZNetView m_nview;
    private Collider[] m_hitAreas = new Collider[0];

    private void Start()
    {
        m_nview = GetComponentInParent<ZNetView>();
        m_hitAreas = GetComponentsInChildren<Collider>();
    }
}
