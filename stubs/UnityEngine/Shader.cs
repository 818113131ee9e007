// Stand-in for the Unity engine type UnityEngine.Shader (not the engine): a named shader as data.
// Every shader counts as included in the build, so Find hands out one Shader per name.
// PropertyToID numbers property names in the order they are first asked for.
using System.Collections.Generic;

namespace UnityEngine
{
    public sealed class Shader : Object
    {
        static readonly Dictionary<string, Shader> s_ByName = new Dictionary<string, Shader>();
        static readonly Dictionary<string, int> s_Ids = new Dictionary<string, int>();

        public static Shader Find(string name)
        {
            if (string.IsNullOrEmpty(name)) return null;
            if (!s_ByName.TryGetValue(name, out var s) || s == null) s_ByName[name] = s = new Shader { name = name };
            return s;
        }

        public static int PropertyToID(string name)
        {
            if (!s_Ids.TryGetValue(name, out int id)) s_Ids[name] = id = s_Ids.Count + 1;
            return id;
        }
    }
}
