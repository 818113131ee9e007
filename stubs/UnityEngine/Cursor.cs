// Stand-in for the Unity engine type UnityEngine.Cursor (not the engine): visibility and the cursor
// picture as data.
namespace UnityEngine
{
    public static class Cursor
    {
        internal static Texture2D s_Texture;
        internal static Vector2 s_Hotspot;

        public static bool visible { get; set; } = true;

        public static void SetCursor(Texture2D texture, Vector2 hotspot, CursorMode cursorMode)
        {
            s_Texture = texture;
            s_Hotspot = hotspot;
        }
    }
}
