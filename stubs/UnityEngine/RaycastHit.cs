// Stand-in for the Unity engine type UnityEngine.RaycastHit (not the engine): one ray hit of Physics.
namespace UnityEngine
{
    public struct RaycastHit
    {
        internal Collider m_Collider;
        internal Vector3 m_Point;
        internal float m_Distance;

        public Collider collider => m_Collider;
        public Vector3 point => m_Point;
        public float distance => m_Distance;
    }
}
