// Stand-in for the Unity engine delegates UnityEngine.Events.UnityAction and UnityAction<T0> (not the engine).
namespace UnityEngine.Events
{
    public delegate void UnityAction();
    public delegate void UnityAction<T0>(T0 arg0);
}
