// Stand-in for the Unity engine type UnityEngine.Input (not the engine): the legacy key and mouse
// queries, read from a state that the host or a test sets through the stand-in-only members
// Press, Release, MoveMouse, Scroll and Type. A key pressed or released shows its Down/Up edge
// until the end of the next Frames.Tick. The UnityEngine.InputSystem devices read the same state.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public static class Input
    {
        static readonly HashSet<KeyCode> s_Held = new HashSet<KeyCode>();
        static readonly HashSet<KeyCode> s_Down = new HashSet<KeyCode>();
        static readonly HashSet<KeyCode> s_Up = new HashSet<KeyCode>();
        static Vector3 s_MousePosition;
        internal static Vector2 s_MouseDelta;
        static Vector2 s_Scroll;
        static string s_Typed = "";

        // --- Stand-in only ---------------------------------------------------------------

        public static void Press(KeyCode key)
        {
            if (s_Held.Add(key)) s_Down.Add(key);
        }
        public static void Release(KeyCode key)
        {
            if (s_Held.Remove(key)) s_Up.Add(key);
        }
        public static void MoveMouse(Vector2 screenPosition)
        {
            s_MouseDelta += screenPosition - (Vector2)s_MousePosition;
            s_MousePosition = screenPosition;
        }
        public static void Scroll(Vector2 delta) => s_Scroll += delta;
        public static void Type(string text) => s_Typed += text;

        internal static void EndFrame()
        {
            s_Down.Clear();
            s_Up.Clear();
            s_MouseDelta = Vector2.zero;
            s_Scroll = Vector2.zero;
            s_Typed = "";
        }

        // --- Engine queries --------------------------------------------------------------

        public static bool GetKey(KeyCode key) => s_Held.Contains(key);
        public static bool GetKeyDown(KeyCode key) => s_Down.Contains(key);
        public static bool GetKeyUp(KeyCode key) => s_Up.Contains(key);
        public static bool GetKey(string name) => GetKey(KeyFromName(name));
        public static bool GetKeyDown(string name) => GetKeyDown(KeyFromName(name));
        public static bool GetKeyUp(string name) => GetKeyUp(KeyFromName(name));

        public static bool GetMouseButton(int button) => IsHeld(KeyCode.Mouse0 + button);
        public static bool GetMouseButtonDown(int button) => s_Down.Contains(KeyCode.Mouse0 + button);
        public static bool GetMouseButtonUp(int button) => s_Up.Contains(KeyCode.Mouse0 + button);

        // The raw state, for the InputSystem devices: the plug-in's patches on GetKey leave it be.
        internal static bool IsHeld(KeyCode key) => s_Held.Contains(key);
        internal static bool WasDown(KeyCode key) => s_Down.Contains(key);
        internal static bool WasUp(KeyCode key) => s_Up.Contains(key);

        public static Vector3 mousePosition => s_MousePosition;
        public static Vector2 mouseScrollDelta => s_Scroll;
        public static bool anyKey => s_Held.Count > 0;
        public static string inputString => s_Typed;

        // Key names as the engine writes them ("a", "left shift", "1", "mouse 0", "[1]", "enter").
        static KeyCode KeyFromName(string name)
        {
            string n = (name ?? "").Trim().ToLowerInvariant();
            if (n.Length == 1 && n[0] >= '0' && n[0] <= '9') return KeyCode.Alpha0 + (n[0] - '0');
            if (n.Length == 3 && n[0] == '[' && n[2] == ']' && n[1] >= '0' && n[1] <= '9') return KeyCode.Keypad0 + (n[1] - '0');
            if (n == "enter") return KeyCode.KeypadEnter;
            if (Enum.TryParse(n.Replace(" ", ""), true, out KeyCode k) && !int.TryParse(n, out _)) return k;
            throw new ArgumentException("Input Key named: " + name + " is unknown");
        }
    }
}
