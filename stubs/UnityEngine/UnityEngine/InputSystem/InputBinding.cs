// Stand-in for the Unity engine type UnityEngine.InputSystem.InputBinding (not the engine): only what the plug-in uses.
namespace UnityEngine.InputSystem
{
    public struct InputBinding { }
}
