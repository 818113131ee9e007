// Stand-in for the Unity engine type UnityEngine.InputSystem.LowLevel.InputState (not the engine): only what the plug-in uses.
namespace UnityEngine.InputSystem.LowLevel
{
    public static class InputState { }
}
