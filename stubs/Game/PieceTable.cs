// Stand-in for the game's PieceTable (not the game): the pieces a build tool offers, and of those the
// ones the player can build now, by category.
using System.Collections.Generic;
using UnityEngine;

public class PieceTable : MonoBehaviour
{
    public List<GameObject> m_pieces = new List<GameObject>();
    public bool m_useCategories = true;
    public bool m_hideAdvancedMenu;
    public List<List<Piece>> m_availablePieces = new List<List<Piece>>();
    public Piece.PieceCategory m_selectedCategory;
    public Vector2Int[] m_selectedPiece = new Vector2Int[(int)Piece.PieceCategory.Max];

    // Rebuilds the available lists: pieces whose recipe the player knows (or all when building is free).
    public void UpdateAvailable(HashSet<string> knownRecipies, Player player, bool hideUnavailable, bool noPlacementCost)
    {
        m_availablePieces.Clear();
        for (int i = 0; i < (int)Piece.PieceCategory.Max; i++) m_availablePieces.Add(new List<Piece>());
        foreach (GameObject go in m_pieces)
        {
            Piece piece = go ? go.GetComponent<Piece>() : null;
            if (!piece || !piece.m_enabled) continue;
            if (!noPlacementCost && !knownRecipies.Contains(piece.m_name)) continue;
            if (hideUnavailable && !noPlacementCost && !player.HaveRequirements(piece, Player.RequirementMode.CanAlmostBuild)) continue;
            int cat = (int)piece.m_category;
            if (!m_useCategories || cat < 0 || cat >= m_availablePieces.Count) cat = 0;
            m_availablePieces[cat].Add(piece);
        }
    }

    public int GetAvailablePiecesInCategory(Piece.PieceCategory category)
    {
        int c = (int)category;
        return c >= 0 && c < m_availablePieces.Count ? m_availablePieces[c].Count : 0;
    }

    public List<Piece> GetPiecesInSelectedCategory()
    {
        int c = (int)m_selectedCategory;
        return c >= 0 && c < m_availablePieces.Count ? m_availablePieces[c] : new List<Piece>();
    }

    public Piece GetSelectedPiece()
    {
        List<Piece> list = GetPiecesInSelectedCategory();
        Vector2Int sel = m_selectedPiece[(int)m_selectedCategory];
        int i = sel.y * 13 + sel.x;
        return i >= 0 && i < list.Count ? list[i] : null;
    }

    public Vector2Int GetSelectedIndex() => m_selectedPiece[(int)m_selectedCategory];

}
