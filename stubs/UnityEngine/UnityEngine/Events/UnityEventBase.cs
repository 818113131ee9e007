// Stand-in for the Unity engine type UnityEngine.Events.UnityEventBase (not the engine): the listener
// list shared by UnityEvent and UnityEvent<T0>. Only runtime listeners exist; a copy made by
// Object.Instantiate starts empty, as the engine does not copy runtime listeners. The list is held
// as the engine holds it (m_Calls.m_RuntimeCalls[i].Delegate), which callers read by reflection.
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine.Events
{
    public abstract class UnityEventBase
    {
        internal sealed class InvokableCallList { internal readonly List<InvokableCall> m_RuntimeCalls = new List<InvokableCall>(); }
        internal sealed class InvokableCall { internal Delegate Delegate; }

        internal readonly InvokableCallList m_Calls = new InvokableCallList();

        public void RemoveAllListeners() => m_Calls.m_RuntimeCalls.Clear();

        internal void Add(Delegate call) => m_Calls.m_RuntimeCalls.Add(new InvokableCall { Delegate = call });
        internal void Remove(Delegate call)
        {
            int i = m_Calls.m_RuntimeCalls.FindIndex(c => Equals(c.Delegate, call));
            if (i >= 0) m_Calls.m_RuntimeCalls.RemoveAt(i);
        }

        internal UnityEventBase CloneEmpty() => (UnityEventBase)Activator.CreateInstance(GetType(), true);

        internal Delegate[] Snapshot() => m_Calls.m_RuntimeCalls.Select(c => c.Delegate).ToArray();
    }
}
