// Stand-in for the Unity engine type UnityEngine.UI.CanvasScaler (not the engine): only what the plug-in uses.
// Every frame it sets its canvas's scale factor (fixed, or from the screen against the reference resolution, matched
// between width and height on a log scale) and reference pixels per unit.
namespace UnityEngine.UI
{
    public class CanvasScaler : UnityEngine.EventSystems.UIBehaviour
    {
        public enum ScaleMode { ConstantPixelSize = 0, ScaleWithScreenSize = 1 }

        public ScaleMode uiScaleMode { get; set; } = ScaleMode.ConstantPixelSize;
        public float scaleFactor { get; set; } = 1f;
        public float referencePixelsPerUnit { get; set; } = 100f;
        public Vector2 referenceResolution { get; set; } = new Vector2(800f, 600f);
        public float matchWidthOrHeight { get; set; }

        protected override void OnEnable()
        {
            base.OnEnable();
            Handle();
        }

        protected virtual void Update() { Handle(); }

        void Handle()
        {
            Canvas canvas = GetComponent<Canvas>();
            if (canvas == null || !canvas.isRootCanvas) return;
            float scale = scaleFactor;
            if (uiScaleMode == ScaleMode.ScaleWithScreenSize)
            {
                float logW = Mathf.Log(Screen.width / referenceResolution.x, 2f);
                float logH = Mathf.Log(Screen.height / referenceResolution.y, 2f);
                scale = Mathf.Pow(2f, Mathf.Lerp(logW, logH, matchWidthOrHeight));
            }
            if (canvas.scaleFactor != scale) canvas.scaleFactor = scale;
            else canvas.Drive();
            canvas.referencePixelsPerUnit = referencePixelsPerUnit;
        }
    }
}
