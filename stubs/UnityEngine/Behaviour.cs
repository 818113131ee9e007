// Stand-in for the Unity engine type UnityEngine.Behaviour (not the engine): only what the plug-in uses.
namespace UnityEngine
{
    public class Behaviour : Component { }
}
