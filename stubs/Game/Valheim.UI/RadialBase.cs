// Stand-in for the game's Valheim.UI.RadialBase (not the game): only what the plug-in uses.
namespace Valheim.UI
{
    public class RadialBase : UnityEngine.MonoBehaviour { }
}
