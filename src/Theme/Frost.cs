using UnityEngine;

namespace LanlaNia.Theme
{
    /// <summary>
    /// A blurred grab of the screen, to lay behind a prompt. <see cref="Request"/> asks for it,
    /// <see cref="Resolve"/> makes it on a later frame (so the prompt itself isn't in it) and
    /// says when it's ready; <see cref="Release"/> frees it.
    /// </summary>
    public sealed class Frost
    {
        /// <summary>Graphics APIs whose UV origin is the top read the grab upside down.</summary>
        public static bool Flip => SystemInfo.graphicsUVStartsAtTop;

        private RenderTexture _tex;
        private int _frame;

        public bool Pending { get; private set; }

        public Texture Texture => _tex;

        public void Request()
        {
            Release();
            Pending = true;
            _frame = Time.frameCount;
        }

        /// <summary>False while it waits a frame; true once the texture is there.</summary>
        public bool Resolve()
        {
            if (!Pending) return _tex != null;
            if (Time.frameCount <= _frame) return false;
            Pending = false;
            int w = Mathf.Max(1, Screen.width), h = Mathf.Max(1, Screen.height);
            var full = new RenderTexture(w, h, 0, RenderTextureFormat.ARGB32);
            ScreenCapture.CaptureScreenshotIntoRenderTexture(full);
            // Two bilinear halvings to an eighth of the screen; the image stretched back over
            // the box reads as frosted glass.
            var quarter = new RenderTexture(Mathf.Max(1, w / 4), Mathf.Max(1, h / 4), 0, RenderTextureFormat.ARGB32);
            _tex = new RenderTexture(Mathf.Max(1, w / 8), Mathf.Max(1, h / 8), 0, RenderTextureFormat.ARGB32);
            quarter.filterMode = FilterMode.Bilinear;
            _tex.filterMode = FilterMode.Bilinear;
            Graphics.Blit(full, quarter);
            Graphics.Blit(quarter, _tex);
            Free(full);
            Free(quarter);
            return true;
        }

        public void Release()
        {
            Pending = false;
            if (_tex == null) return;
            Free(_tex);
            _tex = null;
        }

        private static void Free(RenderTexture rt)
        {
            rt.Release();
            Object.Destroy(rt);
        }
    }
}
