// Stand-in for the Unity engine type TMPro.FastAction<A> (not the engine): only what the plug-in uses.
// A list of callbacks, each added once, called in order.
using System;
using System.Collections.Generic;

namespace TMPro
{
    public class FastAction<A>
    {
        readonly List<Action<A>> delegates = new List<Action<A>>();

        public void Add(Action<A> rhs)
        {
            if (!delegates.Contains(rhs)) delegates.Add(rhs);
        }

        public void Call(A a)
        {
            foreach (Action<A> d in delegates.ToArray()) d(a);
        }
    }
}
