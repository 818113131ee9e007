// Stand-in for the Unity engine type UnityEngine.UI.MaskableGraphic (not the engine): only what the plug-in uses.
namespace UnityEngine.UI
{
    public abstract class MaskableGraphic : Graphic
    {
        bool m_Maskable = true;
        public bool maskable { get { return m_Maskable; } set { m_Maskable = value; } }
    }
}
