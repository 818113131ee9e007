// Stand-in for the Unity engine type UnityEngine.ScreenCapture (not the engine): nothing is
// rendered, so there is no screen to copy into the target.
namespace UnityEngine
{
    public static class ScreenCapture
    {
        public static void CaptureScreenshotIntoRenderTexture(RenderTexture renderTexture) { }
    }
}
