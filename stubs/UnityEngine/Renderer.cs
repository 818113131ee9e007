// Stand-in for the Unity engine type UnityEngine.Renderer (not the engine): its settings as data.
// bounds is the box of the object's world position and scale; nothing is drawn.
using UnityEngine.Rendering;

namespace UnityEngine
{
    public class Renderer : Component
    {
        Material[] m_Shared = new Material[0];
        bool m_Instanced;
        MaterialPropertyBlock m_Block;

        public bool enabled { get; set; } = true;
        public ShadowCastingMode shadowCastingMode { get; set; } = ShadowCastingMode.On;
        public bool receiveShadows { get; set; } = true;
        public Bounds bounds => new Bounds(transform.position, transform.lossyScale);

        public Material sharedMaterial
        {
            get => m_Shared.Length > 0 ? m_Shared[0] : null;
            set { m_Shared = new[] { value }; m_Instanced = false; }
        }

        // The first read makes this renderer's own copies of its shared materials.
        public Material[] materials
        {
            get
            {
                if (!m_Instanced)
                {
                    for (int i = 0; i < m_Shared.Length; i++) if (m_Shared[i] != null) m_Shared[i] = new Material(m_Shared[i]);
                    m_Instanced = true;
                }
                return (Material[])m_Shared.Clone();
            }
            set { m_Shared = (Material[])value.Clone(); m_Instanced = true; }
        }
        public Material material
        {
            get { var m = materials; return m.Length > 0 ? m[0] : null; }
            set { m_Shared = new[] { value }; m_Instanced = true; }
        }

        public void GetPropertyBlock(MaterialPropertyBlock properties)
        {
            properties.m_Colors.Clear();
            if (m_Block != null) foreach (var kv in m_Block.m_Colors) properties.m_Colors[kv.Key] = kv.Value;
        }
        public void SetPropertyBlock(MaterialPropertyBlock properties)
        {
            m_Block = new MaterialPropertyBlock();
            if (properties != null) foreach (var kv in properties.m_Colors) m_Block.m_Colors[kv.Key] = kv.Value;
        }
    }
}
