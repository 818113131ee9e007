// Stand-in for the game's StationExtension (not the game): a piece that raises a nearby crafting
// station's level.
using UnityEngine;

public class StationExtension : MonoBehaviour
{
    public CraftingStation m_craftingStation;
    public float m_maxStationDistance = 5f;
    public bool m_stack;

    private Piece m_piece;

    private void Awake()
    {
        m_piece = GetComponent<Piece>();
        CraftingStation station = CraftingStation.FindClosestStationInRange(m_craftingStation ? m_craftingStation.m_name : "", transform.position, m_maxStationDistance);
        if (station) station.AddExtension(this);
    }
}
