// Stand-in for the Unity engine type UnityEngine.Coroutine (not the engine): a running IEnumerator.
// It runs to its first yield at once; yielding null or WaitForSeconds resumes it after Update
// of a later frame, WaitForEndOfFrame at the end of the frame, a nested IEnumerator runs inside
// it and a yielded Coroutine is waited for. Frames.Tick drives the resumes.
using System;
using System.Collections;
using System.Collections.Generic;

namespace UnityEngine
{
    public sealed class Coroutine : YieldInstruction
    {
        enum Wait { None, NextFrame, Seconds, EndOfFrame, Other }

        internal static readonly List<Coroutine> s_Running = new List<Coroutine>();

        internal readonly MonoBehaviour m_Owner;
        internal readonly IEnumerator m_Root;
        readonly Stack<IEnumerator> m_Stack = new Stack<IEnumerator>();
        Wait m_Wait;
        int m_YieldFrame;
        float m_ResumeAt;
        Coroutine m_Waiter;
        internal bool m_Done;

        internal Coroutine(MonoBehaviour owner, IEnumerator routine)
        {
            m_Owner = owner;
            m_Root = routine;
            m_Stack.Push(routine);
            s_Running.Add(this);
        }

        internal void Step()
        {
            m_Wait = Wait.None;
            while (!m_Done)
            {
                if (m_Stack.Count == 0) { Finish(); return; }
                var e = m_Stack.Peek();
                bool moved;
                try { moved = e.MoveNext(); }
                catch (Exception ex)
                {
                    Debug.LogException(ex, m_Owner);
                    Finish();
                    return;
                }
                if (!moved) { m_Stack.Pop(); continue; }
                object y = e.Current;
                m_YieldFrame = Time.frameCount;
                if (y is IEnumerator inner) { m_Stack.Push(inner); continue; }
                if (y is Coroutine other)
                {
                    if (other.m_Done) continue;
                    other.m_Waiter = this;
                    m_Wait = Wait.Other;
                    return;
                }
                if (y is WaitForSeconds ws) { m_Wait = Wait.Seconds; m_ResumeAt = Time.time + ws.m_Seconds; return; }
                if (y is WaitForEndOfFrame) { m_Wait = Wait.EndOfFrame; return; }
                m_Wait = Wait.NextFrame;
                return;
            }
        }

        void Finish()
        {
            if (m_Done) return;
            m_Done = true;
            s_Running.Remove(this);
            m_Owner.m_Coroutines?.Remove(this);
            var w = m_Waiter;
            m_Waiter = null;
            if (w != null && !w.m_Done) w.Step();
        }

        internal void Stop() => Finish();

        // After Update: null and WaitForSeconds yields from an earlier frame.
        internal static void RunAfterUpdate()
        {
            foreach (var co in s_Running.ToArray())
            {
                if (co.m_Done || co.m_YieldFrame >= Time.frameCount) continue;
                if (co.m_Wait == Wait.NextFrame || co.m_Wait == Wait.Seconds && Time.time >= co.m_ResumeAt) co.Step();
            }
        }

        // End of frame: WaitForEndOfFrame yields made before this point.
        internal static void RunEndOfFrame()
        {
            foreach (var co in s_Running.ToArray())
                if (!co.m_Done && co.m_Wait == Wait.EndOfFrame) co.Step();
        }
    }
}
