// Stand-in for the game's Valheim.SettingsGui.KeySetting (not the game): one rebindable button of
// the controls page, by its ZInput name.
namespace Valheim.SettingsGui
{
    public class KeySetting
    {
        public string m_keyName;
    }
}
