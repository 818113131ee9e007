// Stand-in for the Unity engine type UnityEngine.SystemInfo (not the engine): the graphics
// device's facts as plain data.
namespace UnityEngine
{
    public static class SystemInfo
    {
        public static bool graphicsUVStartsAtTop { get; set; }
    }
}
