// Stand-in for the game's Valheim.UI.IRadialConfig (not the game): only what the plug-in uses.
namespace Valheim.UI
{
    public interface IRadialConfig { }
}
