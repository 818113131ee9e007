// Stand-in for the Unity engine type UnityEngine.MonoBehaviour (not the engine): only what the plug-in uses.
// The engine messages (Awake, OnEnable, Start, Update, LateUpdate, OnDisable, OnDestroy) are
// found by name, public or not, on the class or its bases, and called by reflection; an
// exception in one is logged and the frame goes on. Start, Update and LateUpdate are driven by
// Frames.Tick.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;

namespace UnityEngine
{
    /// <summary>
    /// Per-instance flags pair the messages: m_Awoken keeps Awake from repeating and lets OnDestroy
    /// follow only an Awake, m_EnableCalled lets OnDisable follow only an OnEnable, and
    /// ResetForClone clears them so a copy gets its own messages. Message lookups are cached per
    /// concrete type in s_Methods, and a message that returns an IEnumerator is started as a
    /// coroutine.
    /// </summary>
    public class MonoBehaviour : Behaviour
    {
        internal enum Msg { Awake, OnEnable, Start, Update, LateUpdate, OnDisable, OnDestroy }
        static readonly string[] s_Names = Enum.GetNames(typeof(Msg));
        static readonly Dictionary<Type, MethodInfo[]> s_Methods = new Dictionary<Type, MethodInfo[]>();
        internal static readonly List<MonoBehaviour> s_All = new List<MonoBehaviour>();

        internal bool m_Awoken, m_EnableCalled, m_Started;
        internal List<Coroutine> m_Coroutines;

        static MethodInfo[] MethodsOf(Type type)
        {
            if (s_Methods.TryGetValue(type, out var m)) return m;
            m = new MethodInfo[s_Names.Length];
            for (int i = 0; i < s_Names.Length; i++)
                for (Type t = type; t != null && t != typeof(MonoBehaviour) && m[i] == null; t = t.BaseType)
                    m[i] = t.GetMethod(s_Names[i], BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly,
                        null, Type.EmptyTypes, null);
            return s_Methods[type] = m;
        }

        internal bool Has(Msg msg) => MethodsOf(GetType())[(int)msg] != null;

        internal void Send(Msg msg)
        {
            var m = MethodsOf(GetType())[(int)msg];
            if (m == null) return;
            try
            {
                object r = m.Invoke(this, null);
                if (r is IEnumerator e) StartCoroutine(e);
            }
            catch (TargetInvocationException ex) { Debug.LogException(ex.InnerException ?? ex, this); }
        }

        internal void Activate()
        {
            if (m_Destroyed) return;
            if (!m_Awoken) { m_Awoken = true; Send(Msg.Awake); }
            if (m_Enabled && !m_EnableCalled && !m_Destroyed && m_GameObject.activeInHierarchy) { m_EnableCalled = true; Send(Msg.OnEnable); }
        }

        internal void Deactivate()
        {
            if (m_EnableCalled) { m_EnableCalled = false; Send(Msg.OnDisable); }
            StopAllCoroutines();
        }

        internal void SendDestroy()
        {
            StopAllCoroutines();
            if (m_Awoken) { m_Awoken = false; Send(Msg.OnDestroy); }
        }

        internal override void OnEnabledChanged()
        {
            if (m_GameObject == null || !m_GameObject.activeInHierarchy) return;
            if (m_Enabled) Activate();
            else if (m_EnableCalled) { m_EnableCalled = false; Send(Msg.OnDisable); }
        }

        internal override void ResetForClone()
        {
            m_Awoken = m_EnableCalled = m_Started = false;
            m_Coroutines = null;
            s_All.Add(this);
        }

        internal override void DestroyComponent()
        {
            if (m_EnableCalled) { m_EnableCalled = false; Send(Msg.OnDisable); }
            SendDestroy();
            base.DestroyComponent();
        }

        // --- Coroutines ------------------------------------------------------------------

        public Coroutine StartCoroutine(IEnumerator routine)
        {
            if (routine == null) throw new NullReferenceException("routine is null");
            if (m_Destroyed || !m_GameObject.activeInHierarchy)
            {
                Debug.LogError("Coroutine couldn't be started because the the game object '" + name + "' is inactive!");
                return null;
            }
            var co = new Coroutine(this, routine);
            (m_Coroutines ??= new List<Coroutine>()).Add(co);
            co.Step();
            return co;
        }

        public void StopCoroutine(Coroutine routine)
        {
            if (routine != null && routine.m_Owner == this) routine.Stop();
        }

        public void StopCoroutine(IEnumerator routine)
        {
            if (m_Coroutines == null || routine == null) return;
            foreach (var co in m_Coroutines.ToArray()) if (co.m_Root == routine) co.Stop();
        }

        public void StopAllCoroutines()
        {
            if (m_Coroutines == null) return;
            foreach (var co in m_Coroutines.ToArray()) co.Stop();
        }
    }
}
