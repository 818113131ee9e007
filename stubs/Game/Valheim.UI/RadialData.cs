// Stand-in for the game's Valheim.UI.RadialData (not the game): only what the plug-in uses.
namespace Valheim.UI
{
    public class RadialData { }
}
