// Stand-in for the Unity engine type UnityEngine.Material (not the engine): a shader and the property
// values set on it (by Shader.PropertyToID id). HasProperty is true for a property this material holds.
using System.Collections.Generic;

namespace UnityEngine
{
    public class Material : Object
    {
        static readonly int MainTex = Shader.PropertyToID("_MainTex");
        static readonly int ColorId = Shader.PropertyToID("_Color");

        Dictionary<int, float> m_Floats = new Dictionary<int, float>();
        Dictionary<int, Color> m_Colors = new Dictionary<int, Color>();
        Dictionary<int, Texture> m_Textures = new Dictionary<int, Texture>();
        HashSet<string> m_Keywords = new HashSet<string>();

        public Shader shader { get; set; }
        public Vector2 mainTextureOffset { get; set; }
        public Vector2 mainTextureScale { get; set; } = Vector2.one;

        public Material(Shader shader)
        {
            this.shader = shader;
            name = shader != null ? shader.name : "";
        }

        public Material(Material source)
        {
            shader = source.shader;
            name = source.name;
            mainTextureOffset = source.mainTextureOffset;
            mainTextureScale = source.mainTextureScale;
            m_Floats = new Dictionary<int, float>(source.m_Floats);
            m_Colors = new Dictionary<int, Color>(source.m_Colors);
            m_Textures = new Dictionary<int, Texture>(source.m_Textures);
            m_Keywords = new HashSet<string>(source.m_Keywords);
        }

        public Color color { get => GetColor(ColorId); set => SetColor(ColorId, value); }
        public Texture mainTexture { get => m_Textures.TryGetValue(MainTex, out var t) ? t : null; set => m_Textures[MainTex] = value; }

        /// <summary>
        /// A property that the shader declares but that was never set on this material gives false
        /// here; Unity answers from the shader's properties.
        /// </summary>
        public bool HasProperty(int nameID) => m_Floats.ContainsKey(nameID) || m_Colors.ContainsKey(nameID) || m_Textures.ContainsKey(nameID);
        public bool HasProperty(string name) => HasProperty(Shader.PropertyToID(name));

        public void SetFloat(int nameID, float value) => m_Floats[nameID] = value;
        public void SetFloat(string name, float value) => SetFloat(Shader.PropertyToID(name), value);
        public void SetColor(int nameID, Color value) => m_Colors[nameID] = value;
        public void SetColor(string name, Color value) => SetColor(Shader.PropertyToID(name), value);
        public Color GetColor(int nameID) => m_Colors.TryGetValue(nameID, out var c) ? c : Color.clear;
        public Color GetColor(string name) => GetColor(Shader.PropertyToID(name));
        public void SetTexture(int nameID, Texture value) => m_Textures[nameID] = value;
        public void SetTexture(string name, Texture value) => SetTexture(Shader.PropertyToID(name), value);
        public Texture GetTexture(int nameID) => m_Textures.TryGetValue(nameID, out var t) ? t : null;

        public void EnableKeyword(string keyword) => m_Keywords.Add(keyword);
    }
}
