// Stand-in for the game's Valheim.SettingsGui.KeyboardMouseSettings (not the game): the controls
// page of the settings window, one key setting per bindable game button.
using System.Collections.Generic;
using UnityEngine;

namespace Valheim.SettingsGui
{
    public class KeyboardMouseSettings : MonoBehaviour
    {
        static readonly string[] s_keyNames = { "Attack", "Block", "Use", "Jump", "Crouch", "Run", "Inventory", "Map", "BuildMenu", "Chat" };
        List<KeySetting> m_keys = new List<KeySetting>();

        void Awake()
        {
            foreach (string name in s_keyNames) m_keys.Add(new KeySetting { m_keyName = name });
        }
    }
}
