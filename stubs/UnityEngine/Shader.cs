// Stand-in for the Unity engine type UnityEngine.Shader (not the engine): only what the plug-in uses.
namespace UnityEngine
{
    public class Shader : Object { }
}
