// Stand-in for the Unity engine type UnityEngine.GameObject (not the engine): only what the plug-in uses.
// Components live in a list whose first entry is the Transform (a RectTransform once one is added).
// AddComponent honours [RequireComponent] and runs Awake/OnEnable at once on an active object;
// SetActive and re-parenting run Awake/OnEnable or OnDisable down the hierarchy.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public sealed class GameObject : Object
    {
        internal readonly List<Component> m_Components = new List<Component>();
        internal Transform m_Transform;
        bool m_ActiveSelf = true;

        /// <summary>
        /// Any int is kept as it is; Unity's layer property accepts only 0 to 31 and logs an error
        /// for other values.
        /// </summary>
        public int layer;

        public GameObject() : this("New Game Object") { }
        public GameObject(string name)
        {
            this.name = name;
            m_Transform = new Transform();
            m_Transform.m_GameObject = this;
            m_Components.Add(m_Transform);
        }
        public GameObject(string name, params Type[] components) : this(name)
        {
            foreach (var t in components) AddComponent(t);
        }

        // Clone of src without children; the components are copied by Object.Instantiate.
        internal GameObject(GameObject src, Dictionary<Object, Object> map)
        {
            name = src.name;
            m_ActiveSelf = src.m_ActiveSelf;
            layer = src.layer;
            foreach (var c in src.m_Components)
            {
                var n = CloneComponent(c, this);
                m_Components.Add(n);
                map[c] = n;
                if (n is Transform t) m_Transform = t;
            }
        }

        public Transform transform => m_Transform;
        public GameObject gameObject => this;
        public bool activeSelf => m_ActiveSelf;
        public bool activeInHierarchy
        {
            get
            {
                if (!m_ActiveSelf || m_Destroyed) return false;
                var p = m_Transform.m_Parent;
                return p == null || p.m_GameObject.activeInHierarchy;
            }
        }

        public void SetActive(bool value)
        {
            if (m_ActiveSelf == value || m_Destroyed) return;
            bool was = activeInHierarchy;
            m_ActiveSelf = value;
            if (was != activeInHierarchy) PropagateActive(!was);
        }

        // Sends Awake/OnEnable (now active) or OnDisable (now inactive) to the behaviours of this
        // object and of the children whose state followed it.
        internal void PropagateActive(bool nowActive)
        {
            if (m_Destroyed || activeInHierarchy != nowActive) return;
            foreach (var c in m_Components.ToArray())
            {
                if (!(c is MonoBehaviour mb) || mb.m_Destroyed) continue;
                if (nowActive) { if (activeInHierarchy) mb.Activate(); }
                else mb.Deactivate();
            }
            foreach (var child in m_Transform.m_Children.ToArray())
                if (child.m_GameObject.m_ActiveSelf) child.m_GameObject.PropagateActive(nowActive);
        }

        // A new clone: Awake/OnEnable for everything active in it.
        internal void ActivateNew()
        {
            if (activeInHierarchy) PropagateActive(true);
        }

        internal void DestroyHierarchy()
        {
            if (m_Destroyed) return;
            var all = new List<GameObject>();
            Collect(all);
            foreach (var g in all)
                foreach (var c in g.m_Components.ToArray())
                    if (c is MonoBehaviour mb) mb.Deactivate();
            foreach (var g in all)
            {
                foreach (var c in g.m_Components.ToArray())
                {
                    if (c is MonoBehaviour mb) mb.SendDestroy();
                    c.MarkDestroyed();
                }
                g.MarkDestroyed();
            }
            var p = m_Transform.m_Parent;
            if (p != null) { p.m_Children.Remove(m_Transform); m_Transform.m_Parent = null; }
        }

        void Collect(List<GameObject> all)
        {
            all.Add(this);
            foreach (var c in m_Transform.m_Children) c.m_GameObject.Collect(all);
        }

        // --- Components ------------------------------------------------------------------

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));
        public Component AddComponent(Type componentType)
        {
            // On a destroyed object this returns null without a message; Unity throws a
            // MissingReferenceException instead.
            if (m_Destroyed) return null;
            if (typeof(Transform).IsAssignableFrom(componentType))
            {
                if (componentType == typeof(RectTransform) && !(m_Transform is RectTransform)) return ToRectTransform();
                return m_Transform;
            }
            // Only [RequireComponent] is looked at here; [DisallowMultipleComponent] is not
            // checked, so a second copy is always added, where Unity refuses it.
            foreach (RequireComponent rc in componentType.GetCustomAttributes(typeof(RequireComponent), true))
                foreach (var req in new[] { rc.m_Type0, rc.m_Type1, rc.m_Type2 })
                    if (req != null && GetComponent(req) == null) AddComponent(req);
            var comp = (Component)Activator.CreateInstance(componentType, true);
            comp.m_GameObject = this;
            m_Components.Add(comp);
            if (comp is MonoBehaviour mb)
            {
                MonoBehaviour.s_All.Add(mb);
                if (activeInHierarchy) mb.Activate();
            }
            return comp;
        }

        // The plain Transform gives way to a RectTransform in the same place of the hierarchy.
        RectTransform ToRectTransform()
        {
            var old = m_Transform;
            var rt = new RectTransform();
            rt.m_GameObject = this;
            rt.m_LocalPosition = old.m_LocalPosition;
            rt.m_LocalRotation = old.m_LocalRotation;
            rt.m_LocalScale = old.m_LocalScale;
            rt.m_Parent = old.m_Parent;
            rt.m_Children = old.m_Children;
            foreach (var c in rt.m_Children) c.m_Parent = rt;
            if (rt.m_Parent != null) rt.m_Parent.m_Children[rt.m_Parent.m_Children.IndexOf(old)] = rt;
            m_Components[m_Components.IndexOf(old)] = rt;
            m_Transform = rt;
            old.MarkDestroyed();
            return rt;
        }

        public Component GetComponent(Type type)
        {
            foreach (var c in m_Components) if (type.IsInstanceOfType(c) && !c.m_Destroyed) return c;
            return null;
        }
        public T GetComponent<T>() => GetComponent(typeof(T)) is T t ? t : default;
        public Component GetComponent(string type)
        {
            foreach (var c in m_Components) if (c.GetType().Name == type && !c.m_Destroyed) return c;
            return null;
        }
        public bool TryGetComponent<T>(out T component)
        {
            component = GetComponent<T>();
            return component != null;
        }
        public T[] GetComponents<T>()
        {
            var list = new List<T>();
            GetComponents(list);
            return list.ToArray();
        }
        public void GetComponents<T>(List<T> results)
        {
            results.Clear();
            foreach (var c in m_Components) if (c is T t && !c.m_Destroyed) results.Add(t);
        }
        public void GetComponents(Type type, List<Component> results)
        {
            results.Clear();
            results.AddRange(GetComponents(type));
        }
        public Component[] GetComponents(Type type)
        {
            var list = new List<Component>();
            foreach (var c in m_Components) if (type.IsInstanceOfType(c) && !c.m_Destroyed) list.Add(c);
            return list.ToArray();
        }

        public T GetComponentInChildren<T>() => GetComponentInChildren<T>(false);
        public T GetComponentInChildren<T>(bool includeInactive) => GetComponentInChildren(typeof(T), includeInactive) is T t ? t : default;
        public Component GetComponentInChildren(Type type, bool includeInactive = false)
        {
            if (!includeInactive && !activeInHierarchy) return null;
            var c = GetComponent(type);
            if (c != null) return c;
            foreach (var child in m_Transform.m_Children)
            {
                c = child.m_GameObject.GetComponentInChildren(type, includeInactive);
                if (c != null) return c;
            }
            return null;
        }

        public T[] GetComponentsInChildren<T>() => GetComponentsInChildren<T>(false);
        public Component[] GetComponentsInChildren(Type type, bool includeInactive = false)
        {
            var list = new List<Component>();
            CollectInChildren(includeInactive, list);
            return list.FindAll(type.IsInstanceOfType).ToArray();
        }
        public T[] GetComponentsInChildren<T>(bool includeInactive)
        {
            var list = new List<T>();
            GetComponentsInChildren(includeInactive, list);
            return list.ToArray();
        }
        public void GetComponentsInChildren<T>(List<T> results) => GetComponentsInChildren(false, results);
        public void GetComponentsInChildren<T>(bool includeInactive, List<T> results)
        {
            results.Clear();
            CollectInChildren(includeInactive, results);
        }
        void CollectInChildren<T>(bool includeInactive, List<T> results)
        {
            if (!includeInactive && !activeInHierarchy) return;
            foreach (var c in m_Components) if (c is T t && !c.m_Destroyed) results.Add(t);
            foreach (var child in m_Transform.m_Children) child.m_GameObject.CollectInChildren(includeInactive, results);
        }

        public T GetComponentInParent<T>() => GetComponentInParent<T>(false);
        public T GetComponentInParent<T>(bool includeInactive) => GetComponentInParent(typeof(T), includeInactive) is T t ? t : default;
        public Component GetComponentInParent(Type type, bool includeInactive = false)
        {
            for (var t = m_Transform; t != null; t = t.m_Parent)
            {
                if (!includeInactive && !t.m_GameObject.activeInHierarchy) continue;
                var c = t.m_GameObject.GetComponent(type);
                if (c != null) return c;
            }
            return null;
        }

        // Finds an active object by name, or by a path "a/b" ("/a/b" from a root).
        public static GameObject Find(string name)
        {
            if (string.IsNullOrEmpty(name)) return null;
            bool rooted = name[0] == '/';
            string path = rooted ? name.Substring(1) : name;
            int slash = path.IndexOf('/');
            string first = slash < 0 ? path : path.Substring(0, slash);
            foreach (var g in FindAll<GameObject>(typeof(GameObject), false))
            {
                if (g.name != first || rooted && g.m_Transform.m_Parent != null) continue;
                var t = slash < 0 ? g.m_Transform : g.m_Transform.Find(path.Substring(slash + 1));
                if (t != null && t.m_GameObject.activeInHierarchy) return t.m_GameObject;
            }
            return null;
        }
    }
}
