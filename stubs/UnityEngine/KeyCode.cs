// Stand-in for the Unity engine type UnityEngine.KeyCode (not the engine): only what the plug-in uses.
namespace UnityEngine
{
    public enum KeyCode { None = 0 }
}
