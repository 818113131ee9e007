// Stand-in for the game's Valheim.SettingsGui.Settings (not the game): only what the plug-in uses.
namespace Valheim.SettingsGui
{
    public class Settings : UnityEngine.MonoBehaviour { }
}
