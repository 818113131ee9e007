// Stand-in for the Unity engine type UnityEngine.UI.SpriteState (not the engine): only what the plug-in uses.
namespace UnityEngine.UI
{
    public struct SpriteState
    {
        public Sprite highlightedSprite { get; set; }
        public Sprite pressedSprite { get; set; }
        public Sprite selectedSprite { get; set; }
        public Sprite disabledSprite { get; set; }
    }
}
