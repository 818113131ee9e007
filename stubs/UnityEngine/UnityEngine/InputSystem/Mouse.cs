// Stand-in for the Unity engine type UnityEngine.InputSystem.Mouse (not the engine): only what the plug-in uses.
namespace UnityEngine.InputSystem
{
    public class Mouse { }
}
