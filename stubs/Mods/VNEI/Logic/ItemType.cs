// Stand-in for VNEI's item kinds (not the mod).
namespace VNEI.Logic
{
    public enum ItemType { Undefined = 0, Item = 1, Piece = 2 }
}
