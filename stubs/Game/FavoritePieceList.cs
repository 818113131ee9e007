// Stand-in for the game's FavoritePieceList (not the game): the build menu's favourites tab. The
// player marks pieces as favourites and sorts them into named tags of his own.
using System.Collections.Generic;

public class FavoritePieceList : IPieceList
{
    readonly List<string> m_tagNames = new List<string>();
    readonly Dictionary<string, HashSet<int>> m_pieceTags = new Dictionary<string, HashSet<int>>();

    public string DisplayName => "$buildmenu_favorites";
    public bool ShowTags => false;
    public int TagCount => m_tagNames.Count;

    public static bool ValidateTagName(string name) => !string.IsNullOrWhiteSpace(name) && name.Trim().Length <= 32;

    public void AddTag(string name)
    {
        if (ValidateTagName(name)) m_tagNames.Add(name.Trim());
    }

    public void RemoveTag(int tagId)
    {
        if (tagId < 0 || tagId >= m_tagNames.Count) return;
        m_tagNames.RemoveAt(tagId);
        foreach (HashSet<int> tags in m_pieceTags.Values)
        {
            var moved = new List<int>();
            foreach (int t in tags) if (t != tagId) moved.Add(t > tagId ? t - 1 : t);
            tags.Clear();
            tags.UnionWith(moved);
        }
    }

    public string GetTagDisplayName(int tagId) => tagId >= 0 && tagId < m_tagNames.Count ? m_tagNames[tagId] : "";

    HashSet<int> GetTags(string pieceName) => m_pieceTags.TryGetValue(pieceName, out HashSet<int> tags) ? tags : new HashSet<int>();

    public bool IsFavorite(string pieceName) => m_pieceTags.ContainsKey(pieceName);

    public void AddFavorite(string pieceName)
    {
        if (!m_pieceTags.ContainsKey(pieceName)) m_pieceTags[pieceName] = new HashSet<int>();
    }

    public void RemoveFavorite(string pieceName) => m_pieceTags.Remove(pieceName);

    public void AddPieceTag(string pieceName, int tagId)
    {
        AddFavorite(pieceName);
        if (tagId >= 0 && tagId < m_tagNames.Count) m_pieceTags[pieceName].Add(tagId);
    }

    public void RemovePieceTag(string pieceName, int tagId)
    {
        if (m_pieceTags.TryGetValue(pieceName, out HashSet<int> tags)) tags.Remove(tagId);
    }

    public void GetAvailablePiecesWithTag(int tagId, PieceTable buildTool, List<Piece> pieces)
    {
        pieces.Clear();
        foreach (List<Piece> category in buildTool.m_availablePieces)
            foreach (Piece piece in category)
                if (m_pieceTags.TryGetValue(piece.name, out HashSet<int> tags) && (tagId < 0 || tags.Contains(tagId))) pieces.Add(piece);
    }
}
