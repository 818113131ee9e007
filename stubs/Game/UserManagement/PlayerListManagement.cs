// Stand-in for the game's UserManagement.PlayerListManagement (not the game): only what the plug-in uses.
namespace UserManagement
{
    public class PlayerListManagement { }
}
