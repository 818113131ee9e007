// Stand-in for the Unity engine type UnityEngine.Object (not the engine): only what the plug-in uses.
// Every Object is registered while alive (FindAnyObjectByType, FindObjectsByType, Resources.FindObjectsOfTypeAll).
// A destroyed Object compares equal to null and tests false (the engine's null rule).
// Destroy is carried out at the end of the current Frames.Tick; DestroyImmediate at once.
// Instantiate clones a GameObject hierarchy: component fields are copied shallowly, fields
// that point at an Object inside the source hierarchy are pointed into the clone, arrays and
// List<T>, Dictionary and HashSet are copied, and UnityEvents start empty (runtime listeners are not copied).
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using UnityEngine.Events;

namespace UnityEngine
{
    public class Object
    {
        static int s_NextId;
        internal static readonly List<Object> s_Live = new List<Object>();
        static readonly List<KeyValuePair<Object, float>> s_PendingDestroy = new List<KeyValuePair<Object, float>>();
        static readonly Dictionary<Type, FieldInfo[]> s_Fields = new Dictionary<Type, FieldInfo[]>();

        internal int m_InstanceID;
        internal bool m_Destroyed;
        string m_Name = "";

        public Object()
        {
            m_InstanceID = ++s_NextId;
            s_Live.Add(this);
        }

        public virtual string name { get => m_Name; set => m_Name = value ?? ""; }

        public int GetInstanceID() => m_InstanceID;
        public override int GetHashCode() => m_InstanceID;
        public override bool Equals(object other)
        {
            if (other != null && !(other is Object)) return false;
            return this == (Object)other;
        }
        public override string ToString() => IsNull(this) ? "null" : name + " (" + GetType().FullName + ")";

        internal static bool IsNull(Object o) => ReferenceEquals(o, null) || o.m_Destroyed;

        public static bool operator ==(Object x, Object y)
        {
            bool xn = IsNull(x), yn = IsNull(y);
            if (xn || yn) return xn && yn;
            return ReferenceEquals(x, y);
        }
        public static bool operator !=(Object x, Object y) => !(x == y);
        public static implicit operator bool(Object exists) => !IsNull(exists);

        // --- Destroy ---------------------------------------------------------------------

        public static void Destroy(Object obj) => Destroy(obj, 0f);
        public static void Destroy(Object obj, float t)
        {
            if (IsNull(obj)) return;
            s_PendingDestroy.Add(new KeyValuePair<Object, float>(obj, Time.time + t));
        }

        public static void DestroyImmediate(Object obj) => DestroyNow(obj);
        /// <summary>
        /// allowDestroyingAssets is ignored and the object is always destroyed; Unity refuses to
        /// destroy an asset unless it is true.
        /// </summary>
        public static void DestroyImmediate(Object obj, bool allowDestroyingAssets) => DestroyNow(obj);

        /// <summary>
        /// Unity moves a root GameObject into a separate scene here; in this stub the object stays
        /// where it is.
        /// </summary>
        public static void DontDestroyOnLoad(Object target)
        {
            // One scene only: nothing is unloaded, so there is nothing to keep.
        }

        // Carries out the destroys that are due; called by Frames.Tick.
        internal static void ProcessPendingDestroys()
        {
            if (s_PendingDestroy.Count == 0) return;
            var due = new List<Object>();
            for (int i = 0; i < s_PendingDestroy.Count; i++)
            {
                if (s_PendingDestroy[i].Value <= Time.time)
                {
                    due.Add(s_PendingDestroy[i].Key);
                    s_PendingDestroy.RemoveAt(i--);
                }
            }
            foreach (var o in due) DestroyNow(o);
        }

        internal static void DestroyNow(Object obj)
        {
            if (IsNull(obj)) return;
            if (obj is GameObject go) go.DestroyHierarchy();
            else if (obj is Transform t)
                Debug.LogError("Destroying the transform component is not permitted. Destroy the GameObject instead: " + t.name);
            else if (obj is Component c) c.DestroyComponent();
            else obj.MarkDestroyed();
        }

        // The registry drops destroyed objects when it is next searched or at the next frame.
        internal void MarkDestroyed() => m_Destroyed = true;

        internal static void Compact() => s_Live.RemoveAll(o => o.m_Destroyed);

        // --- Find ------------------------------------------------------------------------

        internal static List<T> FindAll<T>(Type type, bool includeInactive) where T : class
        {
            var list = new List<T>();
            Compact();
            foreach (var o in s_Live.ToArray())
            {
                if (o.m_Destroyed || !type.IsInstanceOfType(o)) continue;
                if (!includeInactive)
                {
                    if (o is GameObject g && !g.activeInHierarchy) continue;
                    if (o is Component c && !c.gameObject.activeInHierarchy) continue;
                }
                if (o is T t) list.Add(t);
            }
            return list;
        }

        public static T FindAnyObjectByType<T>() where T : Object
        {
            var l = FindAll<T>(typeof(T), false);
            return l.Count > 0 ? l[0] : null;
        }
        /// <summary>
        /// sortMode is ignored, so results come in registration order; Unity sorts them by instance
        /// ID when asked to.
        /// </summary>
        public static Object[] FindObjectsByType(Type type, FindObjectsSortMode sortMode) => FindAll<Object>(type, false).ToArray();

        // --- Instantiate -----------------------------------------------------------------

        public static T Instantiate<T>(T original) where T : Object => (T)Clone(original, null, false);
        public static T Instantiate<T>(T original, Transform parent) where T : Object => (T)Clone(original, parent, false);
        public static T Instantiate<T>(T original, Transform parent, bool worldPositionStays) where T : Object =>
            (T)Clone(original, parent, worldPositionStays);
        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation) where T : Object =>
            Instantiate(original, position, rotation, null);
        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation, Transform parent) where T : Object
        {
            var o = Clone(original, parent, false, false);
            Transform t = o is GameObject g ? g.transform : o is Component c ? c.transform : null;
            if (t != null) { t.position = position; t.rotation = rotation; }
            if (o is GameObject go2) go2.ActivateNew(); else if (o is Component c2) c2.gameObject.ActivateNew();
            return (T)o;
        }

        static Object Clone(Object original, Transform parent, bool worldPositionStays, bool activate = true)
        {
            if (IsNull(original)) throw new ArgumentException("The Object you want to instantiate is null.");
            GameObject src = original as GameObject ?? (original as Component)?.gameObject;
            if (src == null)
            {
                var copy = (Object)original.MemberwiseClone();
                copy.m_InstanceID = ++s_NextId;
                copy.m_Name = original.m_Name + "(Clone)";
                Remap(copy, new Dictionary<Object, Object>());
                s_Live.Add(copy);
                return copy;
            }
            var map = new Dictionary<Object, Object>(ReferenceEqualityComparer.Instance);
            GameObject root = CloneTree(src, null, map);
            root.name = src.name + "(Clone)";
            foreach (var kv in map) if (kv.Value is Component c && !(c is Transform)) Remap(c, map);
            if (parent != null) root.transform.SetParent(parent, worldPositionStays);
            if (activate) root.ActivateNew();
            return original is GameObject ? root : map[original];
        }

        static GameObject CloneTree(GameObject src, Transform parent, Dictionary<Object, Object> map)
        {
            var go = new GameObject(src, map);
            map[src] = go;
            foreach (Transform child in src.transform)
            {
                var cg = CloneTree(child.gameObject, go.transform, map);
                cg.transform.m_Parent = go.transform;
                go.transform.m_Children.Add(cg.transform);
            }
            return go;
        }

        internal static Component CloneComponent(Component c, GameObject owner)
        {
            var n = (Component)c.MemberwiseClone();
            n.m_InstanceID = ++s_NextId;
            n.m_Destroyed = false;
            n.m_GameObject = owner;
            n.ResetForClone();
            s_Live.Add(n);
            return n;
        }

        static FieldInfo[] FieldsOf(Type type)
        {
            if (s_Fields.TryGetValue(type, out var f)) return f;
            var list = new List<FieldInfo>();
            for (Type t = type; t != null && t != typeof(Object); t = t.BaseType)
            {
                if (t.Assembly == typeof(Object).Assembly && (t == typeof(Component) || t == typeof(Behaviour) || t == typeof(MonoBehaviour)
                    || t == typeof(Transform) || t == typeof(RectTransform))) continue;
                foreach (var fi in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                    if (!fi.FieldType.IsValueType && fi.FieldType != typeof(string)) list.Add(fi);
            }
            return s_Fields[type] = list.ToArray();
        }

        static object RemapValue(object v, Dictionary<Object, Object> map)
        {
            if (v is Object o) return map.TryGetValue(o, out var n) ? n : o;
            if (v is UnityEventBase e) return e.CloneEmpty();
            if (v is Array a && !(v is string))
            {
                var copy = (Array)a.Clone();
                if (!a.GetType().GetElementType().IsValueType)
                    for (int i = 0; i < copy.Length; i++) if (copy.GetValue(i) is Object eo && map.TryGetValue(eo, out var en)) copy.SetValue(en, i);
                return copy;
            }
            Type g = v.GetType().IsGenericType ? v.GetType().GetGenericTypeDefinition() : null;
            if (g == typeof(List<>))
            {
                var copy = (IList)Activator.CreateInstance(v.GetType(), v);
                for (int i = 0; i < copy.Count; i++) if (copy[i] is Object eo && map.TryGetValue(eo, out var en)) copy[i] = en;
                return copy;
            }
            if (g == typeof(Dictionary<,>) || g == typeof(HashSet<>)) return Activator.CreateInstance(v.GetType(), v);
            return v;
        }

        /// <summary>
        /// Unity clones through serialization instead: fields it does not serialize are not copied,
        /// and serializable class instances become separate copies; here every other reference
        /// field stays shared with the source.
        /// </summary>
        static void Remap(Object c, Dictionary<Object, Object> map)
        {
            foreach (var fi in FieldsOf(c.GetType()))
            {
                object v = fi.GetValue(c);
                if (v == null) continue;
                object n = RemapValue(v, map);
                if (!ReferenceEquals(n, v)) fi.SetValue(c, n);
            }
        }
    }
}
