// Stand-in for the Unity engine type UnityEngine.GUIUtility (not the engine): the clipboard is kept in memory.
namespace UnityEngine
{
    public static class GUIUtility
    {
        public static string systemCopyBuffer { get; set; } = "";
    }
}
