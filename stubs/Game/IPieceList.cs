// Stand-in for the game's IPieceList (not the game): one tab of the build menu, a way of listing
// the pieces a build tool offers, optionally split by tags.
using System.Collections.Generic;

public interface IPieceList
{
    string DisplayName { get; }
    bool ShowTags { get; }
    void GetAvailablePiecesWithTag(int tagId, PieceTable buildTool, List<Piece> pieces);
}
