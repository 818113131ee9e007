// Stand-in for the game's Valheim.UI.ValheimRadialConfig (not the game): only what the plug-in uses.
namespace Valheim.UI
{
    public class ValheimRadialConfig { }
}
