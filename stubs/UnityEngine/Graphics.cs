// Stand-in for the Unity engine type UnityEngine.Graphics (not the engine): nothing is drawn, so a
// blit leaves the target as it was.
namespace UnityEngine
{
    public static class Graphics
    {
        public static void Blit(Texture source, RenderTexture dest) { }
    }
}
