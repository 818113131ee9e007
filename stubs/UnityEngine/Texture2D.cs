// Stand-in for the Unity engine type UnityEngine.Texture2D (not the engine): only what the plug-in uses.
namespace UnityEngine
{
    public class Texture2D : Texture { }
}
