// Stand-in for the Unity engine type UnityEngine.UI.Image (not the engine): only what the plug-in uses.
namespace UnityEngine.UI
{
    public class Image : MaskableGraphic
    {
        public enum Type { Simple = 0, Sliced = 1, Tiled = 2, Filled = 3 }
        public enum FillMethod { Horizontal = 0, Vertical = 1, Radial180 = 3, Radial360 = 4 }
        public enum OriginVertical { Bottom = 0, Top = 1 }
        public enum Origin360 { Bottom = 0, Right = 1, Top = 2, Left = 3 }

        Sprite m_Sprite;
        Type m_Type = Type.Simple;
        float m_FillAmount = 1f;

        public Sprite sprite { get { return m_Sprite; } set { if (m_Sprite == value) return; m_Sprite = value; SetVerticesDirty(); } }
        public Type type { get { return m_Type; } set { if (m_Type == value) return; m_Type = value; SetVerticesDirty(); } }
        public float fillAmount
        {
            get { return m_FillAmount; }
            set { value = Mathf.Clamp01(value); if (m_FillAmount == value) return; m_FillAmount = value; SetVerticesDirty(); }
        }
        /// <summary>
        /// Only stored here; in Unity these setters mark the vertices dirty, and a new fillMethod
        /// resets fillOrigin to zero.
        /// </summary>
        public FillMethod fillMethod { get; set; } = FillMethod.Radial360;
        public int fillOrigin { get; set; }
        public bool fillClockwise { get; set; } = true;
        public bool preserveAspect { get; set; }
        public float pixelsPerUnitMultiplier { get; set; } = 1f;
    }
}
