// Stand-in for the game's ByUsagePieceList (not the game): the build menu tab that lists the
// available pieces by usage; tag i is the i-th usage flag, tag -1 is all pieces.
using System;
using System.Collections.Generic;

public class ByUsagePieceList : IPieceList
{
    static readonly Piece.UsageTagFlags[] s_tags = Array.FindAll((Piece.UsageTagFlags[])Enum.GetValues(typeof(Piece.UsageTagFlags)), f => f != Piece.UsageTagFlags.None);

    public string DisplayName => "$buildmenu_byusage";
    public bool ShowTags => true;

    public int GetTagById(int tagId) => tagId >= 0 && tagId < s_tags.Length ? (int)s_tags[tagId] : 0;

    public void GetAvailablePiecesWithTag(int tagId, PieceTable buildTool, List<Piece> pieces)
    {
        pieces.Clear();
        var flag = (Piece.UsageTagFlags)GetTagById(tagId);
        foreach (List<Piece> category in buildTool.m_availablePieces)
            foreach (Piece piece in category)
                if (tagId < 0 || (piece.m_usage & flag) != 0) pieces.Add(piece);
    }
}
