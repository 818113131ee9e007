// Stand-in for the mod loader's BepInEx.Configuration.KeyboardShortcut (not the loader): a main key plus
// modifier keys, read from the engine stand-in's UnityEngine.Input; printed and parsed as "Main + Mod + Mod".
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace BepInEx.Configuration
{
    public struct KeyboardShortcut : IEquatable<KeyboardShortcut>
    {
        public static readonly KeyboardShortcut Empty = new KeyboardShortcut();

        // Any other key held blocks a shortcut; mouse buttons don't (firing while pressing a shortcut).
        static readonly KeyCode[] BlockKeys = ((KeyCode[])Enum.GetValues(typeof(KeyCode)))
            .Where(k => k != KeyCode.None && !k.ToString().StartsWith("Mouse", StringComparison.Ordinal)).Distinct().ToArray();

        // The main key first, then the modifiers (read by name with reflection).
        readonly KeyCode[] _allKeys;

        public KeyboardShortcut(KeyCode mainKey, params KeyCode[] modifiers)
        {
            if (mainKey == KeyCode.None && modifiers.Any()) throw new ArgumentException("Can't set mainKey to KeyCode.None if there are any modifiers");
            _allKeys = new[] { mainKey }.Concat(modifiers.Where(k => k != mainKey).Distinct().OrderBy(k => (int)k)).ToArray();
        }

        public KeyCode MainKey => _allKeys != null && _allKeys.Length > 0 ? _allKeys[0] : KeyCode.None;
        public IEnumerable<KeyCode> Modifiers => _allKeys != null ? _allKeys.Skip(1) : Enumerable.Empty<KeyCode>();

        /// <summary>
        /// These read UnityEngine.Input directly, while BepInEx reads keys through its
        /// UnityInput.Current.
        /// </summary>
        public bool IsDown() { KeyCode k = MainKey; return k != KeyCode.None && Input.GetKeyDown(k) && ModifierKeyTest(); }
        public bool IsPressed() { KeyCode k = MainKey; return k != KeyCode.None && Input.GetKey(k) && ModifierKeyTest(); }
        public bool IsUp() { KeyCode k = MainKey; return k != KeyCode.None && Input.GetKeyUp(k) && ModifierKeyTest(); }

        bool ModifierKeyTest()
        {
            KeyCode[] all = _allKeys;
            foreach (KeyCode k in all.Skip(1)) if (!Input.GetKey(k)) return false;
            foreach (KeyCode k in BlockKeys) if (Array.IndexOf(all, k) < 0 && Input.GetKey(k)) return false;
            return true;
        }

        internal string Serialize() => MainKey == KeyCode.None ? "" : string.Join(" + ", _allKeys.Select(k => k.ToString()));

        public static KeyboardShortcut Deserialize(string str)
        {
            try
            {
                KeyCode[] parts = str.Split(new[] { ' ', '+', ',', ';', '|' }, StringSplitOptions.RemoveEmptyEntries)
                    .Select(x => (KeyCode)Enum.Parse(typeof(KeyCode), x)).ToArray();
                return parts.Length == 0 ? Empty : new KeyboardShortcut(parts[0], parts.Skip(1).ToArray());
            }
            catch (Exception e)
            {
                Logging.Logger.Write(Logging.LogLevel.Error, "BepInEx", "Failed to read keybind from settings: " + e.Message);
                return Empty;
            }
        }

        public override string ToString() => MainKey == KeyCode.None ? "Not set" : Serialize();

        public bool Equals(KeyboardShortcut other) => MainKey == other.MainKey && Modifiers.SequenceEqual(other.Modifiers);
        public override bool Equals(object obj) => obj is KeyboardShortcut k && Equals(k);
        public override int GetHashCode() => MainKey == KeyCode.None ? 0 : _allKeys.Aggregate(_allKeys.Length, (h, k) => h * 31 + (int)k);
    }
}
