// Stand-in for the Unity engine type UnityEngine.UI.Text (not the engine): only what the plug-in uses.
namespace UnityEngine.UI
{
    public class Text : MaskableGraphic
    {
        string m_Text = "";
        int m_FontSize = 14;

        public virtual string text
        {
            get { return m_Text; }
            set { value = value ?? ""; if (m_Text == value) return; m_Text = value; SetVerticesDirty(); }
        }
        public int fontSize { get { return m_FontSize; } set { if (m_FontSize == value) return; m_FontSize = value; SetVerticesDirty(); } }
        /// <summary>
        /// Only stored here; in Unity these setters mark vertices and layout dirty, and the text
        /// and fontSize setters mark layout too.
        /// </summary>
        public TextAnchor alignment { get; set; } = TextAnchor.UpperLeft;
        public HorizontalWrapMode horizontalOverflow { get; set; } = HorizontalWrapMode.Wrap;
        public VerticalWrapMode verticalOverflow { get; set; } = VerticalWrapMode.Truncate;
        public FontStyle fontStyle { get; set; } = FontStyle.Normal;
        public bool supportRichText { get; set; } = true;
        public float lineSpacing { get; set; } = 1f;
        public bool resizeTextForBestFit { get; set; }
        public int resizeTextMinSize { get; set; } = 10;
        public int resizeTextMaxSize { get; set; } = 40;
    }
}
