// Stand-in for VNEI's item kinds (not the mod).
namespace VNEI.Logic
{
    public enum ItemType { Undefined = 0, Piece = 2, Item = 3, Food = 4, Armor = 5, Weapon = 6 }
}
