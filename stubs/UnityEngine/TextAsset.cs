// Stand-in for the Unity engine type UnityEngine.TextAsset (not the engine): a text file asset.
// (added by game-world until the engine stand-in has it)
namespace UnityEngine
{
    public class TextAsset : Object
    {
        public TextAsset(string text) { this.text = text ?? ""; }
        public string text { get; }
    }
}
