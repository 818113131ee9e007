// Stand-in for the Unity engine types UnityEngine.Events.UnityEvent and UnityEvent<T0> (not the
// engine): Invoke calls every listener added, in order.
namespace UnityEngine.Events
{
    public class UnityEvent : UnityEventBase
    {
        public void AddListener(UnityAction call) => Add(call);
        public void RemoveListener(UnityAction call) => Remove(call);
        public void Invoke()
        {
            foreach (UnityAction a in Snapshot()) a();
        }
    }

    public class UnityEvent<T0> : UnityEventBase
    {
        public void AddListener(UnityAction<T0> call) => Add(call);
        public void RemoveListener(UnityAction<T0> call) => Remove(call);
        public void Invoke(T0 arg0)
        {
            foreach (UnityAction<T0> a in Snapshot()) a(arg0);
        }
    }
}
