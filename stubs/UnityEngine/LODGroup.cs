// Stand-in for the Unity engine type UnityEngine.LODGroup (not the engine): the forced level as data.
namespace UnityEngine
{
    public class LODGroup : Component
    {
        internal int m_ForcedLOD = -1;

        public void ForceLOD(int index) => m_ForcedLOD = index;
    }
}
