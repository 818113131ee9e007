// Stand-in for the Unity engine type UnityEngine.Font (not the engine): only what the plug-in uses.
// A font by name (an OS font or a font file's path); its glyphs are never read.
namespace UnityEngine
{
    public class Font : Object
    {
        public Font() { }
        public Font(string name) { this.name = name; }
    }
}
