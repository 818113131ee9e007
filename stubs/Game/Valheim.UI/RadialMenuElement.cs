// Stand-in for the game's Valheim.UI.RadialMenuElement (not the game): only what the plug-in uses.
namespace Valheim.UI
{
    public class RadialMenuElement : UnityEngine.MonoBehaviour { }
}
