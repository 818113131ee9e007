// Stand-in for the Unity engine type UnityEngine.Mesh (not the engine): a named mesh, no geometry.
namespace UnityEngine
{
    public sealed class Mesh : Object { }
}
