// Stand-in for the Unity engine type UnityEngine.UI.Graphic (not the engine): only what the plug-in uses.
// Holds the colour and raycast flag; SetVerticesDirty marks the mesh stale and a rebuild (Canvas.ForceUpdateCanvases)
// runs OnPopulateMesh into a VertexHelper that keeps the vertices and indices. Nothing is drawn.
using System.Collections.Generic;

namespace UnityEngine.UI
{
    [RequireComponent(typeof(RectTransform))]
    [RequireComponent(typeof(CanvasRenderer))]
    public abstract class Graphic : UnityEngine.EventSystems.UIBehaviour
    {
        internal static readonly HashSet<Graphic> Dirty = new HashSet<Graphic>();

        protected Color m_Color = Color.white;
        protected Material m_Material;
        bool m_RaycastTarget = true;
        RectTransform m_RectTransform;
        CanvasRenderer m_CanvasRenderer;

        // The mesh of the last rebuild.
        internal VertexHelper m_Mesh = new VertexHelper();

        public virtual Color color
        {
            get { return m_Color; }
            set { if (m_Color == value) return; m_Color = value; SetVerticesDirty(); }
        }

        public virtual Material material { get { return m_Material; } set { m_Material = value; } }

        public virtual bool raycastTarget { get { return m_RaycastTarget; } set { m_RaycastTarget = value; } }

        public RectTransform rectTransform
        {
            get { if (m_RectTransform == null) m_RectTransform = GetComponent<RectTransform>(); return m_RectTransform; }
        }

        public CanvasRenderer canvasRenderer
        {
            get { if (m_CanvasRenderer == null) m_CanvasRenderer = GetComponent<CanvasRenderer>(); return m_CanvasRenderer; }
        }

        // The nearest enabled canvas above (or on) this object.
        public Canvas canvas
        {
            get
            {
                for (Transform t = transform; t != null; t = t.parent)
                {
                    Canvas c = t.GetComponent<Canvas>();
                    if (c != null && c.isActiveAndEnabled) return c;
                }
                return null;
            }
        }

        public virtual void SetVerticesDirty() { Dirty.Add(this); }

        public Rect GetPixelAdjustedRect() { return rectTransform.rect; }

        // One quad over the rect in the graphic's colour.
        protected virtual void OnPopulateMesh(VertexHelper vh)
        {
            Rect r = GetPixelAdjustedRect();
            Color32 c = color;
            vh.Clear();
            vh.AddVert(new Vector3(r.xMin, r.yMin), c, Vector2.zero);
            vh.AddVert(new Vector3(r.xMin, r.yMax), c, new Vector2(0f, 1f));
            vh.AddVert(new Vector3(r.xMax, r.yMax), c, new Vector2(1f, 1f));
            vh.AddVert(new Vector3(r.xMax, r.yMin), c, new Vector2(1f, 0f));
            vh.AddTriangle(0, 1, 2);
            vh.AddTriangle(2, 3, 0);
        }

        internal virtual void UpdateGeometry()
        {
            Dirty.Remove(this);
            if (rectTransform == null) return;
            m_Mesh.Clear();
            OnPopulateMesh(m_Mesh);
        }

        internal override void ResetForClone()
        {
            base.ResetForClone();
            m_Mesh = new VertexHelper();
        }

        protected override void OnEnable()
        {
            base.OnEnable();
            SetVerticesDirty();
        }

        protected override void OnDestroy()
        {
            Dirty.Remove(this);
            base.OnDestroy();
        }
    }
}
