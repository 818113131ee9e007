// Stand-in for the game's Splatform.PlatformUserID (not the game): only what the plug-in uses.
namespace Splatform
{
    public struct PlatformUserID { }
}
