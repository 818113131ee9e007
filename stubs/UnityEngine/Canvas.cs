// Stand-in for the Unity engine type UnityEngine.Canvas (not the engine): only what the plug-in uses.
// A root canvas in screen-space overlay is scaled by its scale factor (a root RectTransform covers the screen, so its
// rect is the screen size over that factor). ForceUpdateCanvases runs the UI layouts and rebuilds the graphics whose
// meshes went stale.
namespace UnityEngine
{
    [RequireComponent(typeof(RectTransform))]
    public class Canvas : Behaviour
    {
        RenderMode m_RenderMode = RenderMode.ScreenSpaceOverlay;
        float m_ScaleFactor = 1f;

        public RenderMode renderMode { get { return m_RenderMode; } set { m_RenderMode = value; Drive(); } }
        public float scaleFactor { get { return m_ScaleFactor; } set { m_ScaleFactor = Mathf.Max(0.0001f, value); Drive(); } }
        public float referencePixelsPerUnit { get; set; } = 100f;
        public int sortingOrder { get; set; }
        public bool overrideSorting { get; set; }
        public Camera worldCamera { get; set; }

        public bool isRootCanvas { get { return rootCanvas == this; } }

        // The topmost canvas at or above this one.
        public Canvas rootCanvas
        {
            get
            {
                Canvas root = this;
                for (Transform t = transform.parent; t != null; t = t.parent)
                {
                    Canvas c = t.GetComponent<Canvas>();
                    if (c != null) root = c;
                }
                return root;
            }
        }

        // A root RectTransform covers the screen divided by its scale, so a root overlay canvas takes its scale factor as
        // its scale.
        internal void Drive()
        {
            if (m_RenderMode != RenderMode.ScreenSpaceOverlay || !isRootCanvas) return;
            transform.localScale = new Vector3(m_ScaleFactor, m_ScaleFactor, m_ScaleFactor);
        }

        public static void ForceUpdateCanvases()
        {
            foreach (Canvas c in FindObjectsByType(typeof(Canvas), FindObjectsSortMode.None)) c.Drive();
            UI.LayoutPass.RunAll();
            foreach (UI.Graphic g in new System.Collections.Generic.List<UI.Graphic>(UI.Graphic.Dirty))
                if (g != null) g.UpdateGeometry();
        }
    }
}
