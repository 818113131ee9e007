// Stand-in for the Unity engine type UnityEngine.AnimatorUpdateMode (not the engine): only what the plug-in uses, with the engine's values.
namespace UnityEngine
{
    public enum AnimatorUpdateMode { Normal = 0 }
}
