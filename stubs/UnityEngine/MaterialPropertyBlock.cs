// Stand-in for the Unity engine type UnityEngine.MaterialPropertyBlock (not the engine): per-renderer
// property overrides as data.
using System.Collections.Generic;

namespace UnityEngine
{
    public sealed class MaterialPropertyBlock
    {
        internal Dictionary<int, Color> m_Colors = new Dictionary<int, Color>();

        public void SetColor(int nameID, Color value) => m_Colors[nameID] = value;
        public void SetColor(string name, Color value) => SetColor(Shader.PropertyToID(name), value);
    }
}
