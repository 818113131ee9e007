// Stand-in for the game's MineRock5 (not the game): a large rock of many areas; its areas' health is kept in
// its ZDO (s_health) as a saved ZPackage in Base64.
using UnityEngine;

public class MineRock5 : MonoBehaviour
{
    public float m_health = 2f;
    public DropTable m_dropItems = new DropTable();

    private ZNetView m_nview;

    private void Awake()
    {
        m_nview = GetComponent<ZNetView>();
    }
}
