// Stand-in for the Unity engine type UnityEngine.InputSystem.Utilities.ReadOnlyArray (not the engine): only what the plug-in uses.
namespace UnityEngine.InputSystem.Utilities
{
    public struct ReadOnlyArray<T> { }
}
