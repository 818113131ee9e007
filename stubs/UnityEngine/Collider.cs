// Stand-in for the Unity engine type UnityEngine.Collider (not the engine): bounds is the box of the
// object's world position and scale; Physics queries test against it.
namespace UnityEngine
{
    public class Collider : Component
    {
        public bool enabled { get; set; } = true;
        public Bounds bounds => new Bounds(transform.position, transform.lossyScale);
    }
}
