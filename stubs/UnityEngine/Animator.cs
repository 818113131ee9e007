// Stand-in for the Unity engine type UnityEngine.Animator (not the engine): its parameters and
// settings as data; nothing is animated.
using System.Collections.Generic;

namespace UnityEngine
{
    public class Animator : Behaviour
    {
        readonly Dictionary<int, bool> m_Bools = new Dictionary<int, bool>();

        public float speed { get; set; } = 1f;
        public AnimatorCullingMode cullingMode { get; set; }
        public AnimatorUpdateMode updateMode { get; set; }

        public static int StringToHash(string name)
        {
            uint h = 2166136261;
            foreach (char c in name) h = (h ^ c) * 16777619;
            return (int)h;
        }

        public bool GetBool(int id) => m_Bools.TryGetValue(id, out bool b) && b;
        public bool GetBool(string name) => GetBool(StringToHash(name));
        public void SetBool(int id, bool value) => m_Bools[id] = value;
        public void SetBool(string name, bool value) => SetBool(StringToHash(name), value);
    }
}
