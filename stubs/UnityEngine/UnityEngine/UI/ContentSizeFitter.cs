// Stand-in for the Unity engine type UnityEngine.UI.ContentSizeFitter (not the engine): only what the plug-in uses.
// Sizes its rect to its preferred size on the fitted axes when its layout runs (LayoutPass).
namespace UnityEngine.UI
{
    public class ContentSizeFitter : UnityEngine.EventSystems.UIBehaviour
    {
        public enum FitMode { Unconstrained = 0, PreferredSize = 2 }

        public FitMode horizontalFit { get; set; }
        public FitMode verticalFit { get; set; }

        protected virtual void LateUpdate() { LayoutPass.RunFor(transform); }
    }
}
