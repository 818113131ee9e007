// Stand-in for the Unity engine type UnityEngine.Resources (not the engine): FindObjectsOfTypeAll
// lists every live Object of the type, active or not.
namespace UnityEngine
{
    public static class Resources
    {
        public static T[] FindObjectsOfTypeAll<T>() where T : Object => Object.FindAll<T>(typeof(T), true).ToArray();
    }
}
