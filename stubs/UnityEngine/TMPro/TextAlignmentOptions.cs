// Stand-in for the Unity engine type TMPro.TextAlignmentOptions (not the engine): only what the plug-in uses.
// Values are a horizontal bit (1 left, 2 center, 4 right) joined with a vertical bit (256 top, 512 middle,
// 1024 bottom, 4096 midline); the geometry-aligned horizontal is 32.
namespace TMPro
{
    public enum TextAlignmentOptions
    {
        TopLeft = 257, Top = 258, TopRight = 260, TopGeoAligned = 288,
        Left = 513, Center = 514, Right = 516,
        BottomLeft = 1025, Bottom = 1026, BottomRight = 1028,
        MidlineLeft = 4097, Midline = 4098, MidlineRight = 4100
    }
}
