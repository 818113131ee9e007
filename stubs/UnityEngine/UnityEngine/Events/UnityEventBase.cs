// Stand-in for the Unity engine type UnityEngine.Events.UnityEventBase (not the engine): the listener
// list shared by UnityEvent and UnityEvent<T0>. Only runtime listeners exist; a copy made by
// Object.Instantiate starts empty, as the engine does not copy runtime listeners.
using System;
using System.Collections.Generic;

namespace UnityEngine.Events
{
    public abstract class UnityEventBase
    {
        internal readonly List<Delegate> m_Calls = new List<Delegate>();

        public void RemoveAllListeners() => m_Calls.Clear();
        public int GetPersistentEventCount() => 0;

        internal UnityEventBase CloneEmpty() => (UnityEventBase)Activator.CreateInstance(GetType(), true);

        internal Delegate[] Snapshot() => m_Calls.ToArray();
    }
}
