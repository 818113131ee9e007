// Stand-in for the Unity engine type UnityEngine.LineAlignment (not the engine): only what the plug-in uses, with the engine's values.
namespace UnityEngine
{
    public enum LineAlignment { View = 0, TransformZ = 1 }
}
