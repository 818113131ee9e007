// Stand-in for the Unity engine type UnityEngine.RenderTexture (not the engine): a render target's
// size and settings as data; nothing is drawn into it.
namespace UnityEngine
{
    public class RenderTexture : Texture
    {
        public int depth { get; set; }
        public RenderTextureFormat format { get; set; }
        public int antiAliasing { get; set; } = 1;

        public RenderTexture(int width, int height, int depth, RenderTextureFormat format)
        {
            m_Width = width;
            m_Height = height;
            this.depth = depth;
            this.format = format;
        }

        public bool Create() => true;
        public void Release() { }
    }
}
