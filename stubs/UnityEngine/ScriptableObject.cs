// Stand-in for the Unity engine type UnityEngine.ScriptableObject (not the engine): only what the plug-in uses.
namespace UnityEngine
{
    public class ScriptableObject : Object
    {
        public static T CreateInstance<T>() where T : ScriptableObject => System.Activator.CreateInstance<T>();
    }
}
