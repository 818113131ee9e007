// Stand-in for the Unity engine type UnityEngine.ColorSpace (not the engine): only what the plug-in uses, with the engine's values.
namespace UnityEngine
{
    public enum ColorSpace { Gamma = 0, Linear = 1 }
}
