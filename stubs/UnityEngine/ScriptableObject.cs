// Stand-in for the Unity engine type UnityEngine.ScriptableObject (not the engine): only what the plug-in uses.
namespace UnityEngine
{
    public class ScriptableObject : Object { }
}
