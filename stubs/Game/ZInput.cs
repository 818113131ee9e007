// Stand-in for the game's ZInput (not the game): named buttons read from the engine stand-in's keys. Each
// keyboard/mouse button is bound to a KeyCode, each gamepad button to a pad control path (table below),
// which the engine stand-in reads from its joystick keys (JoystickButton0..19). Update polls every
// button once a frame; GetButton/GetButtonDown/GetButtonUp read the polled state. The gamepad is the
// active device from a pad press until the next key press or mouse input.
// Initialize makes the instance and a small object that calls Update each frame.
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.InputSystem;

public class ZInput
{
    public static ZInput instance;
    public static event Action OnInputLayoutChanged;
    public static InputLayout InputLayout { get; private set; } = InputLayout.Default;
    public static bool SwapTriggers { get; private set; }
    public static GamepadGlyphs CurrentGlyph { get; private set; } = GamepadGlyphs.Auto;

    static bool s_gamepadActive;

    // Per pad control ('_' for '/'), its sprite in each glyph family.
    private static Dictionary<string, Dictionary<string, string>> s_gamepadSpriteMap = new Dictionary<string, Dictionary<string, string>>
    {
        { "buttonSouth", new Dictionary<string, string> { { "xbox", "xbox_a" }, { "ps", "ps_cross" } } },
        { "buttonEast", new Dictionary<string, string> { { "xbox", "xbox_b" }, { "ps", "ps_circle" } } },
        { "buttonWest", new Dictionary<string, string> { { "xbox", "xbox_x" }, { "ps", "ps_square" } } },
        { "buttonNorth", new Dictionary<string, string> { { "xbox", "xbox_y" }, { "ps", "ps_triangle" } } },
        { "leftShoulder", new Dictionary<string, string> { { "xbox", "xbox_lb" }, { "ps", "ps_l1" } } },
        { "rightShoulder", new Dictionary<string, string> { { "xbox", "xbox_rb" }, { "ps", "ps_r1" } } },
        { "leftTrigger", new Dictionary<string, string> { { "xbox", "xbox_lt" }, { "ps", "ps_l2" } } },
        { "rightTrigger", new Dictionary<string, string> { { "xbox", "xbox_rt" }, { "ps", "ps_r2" } } },
    };

    // The keyboard and mouse binding of each button.
    private static readonly (string name, KeyCode key)[] s_defaults =
    {
        ("Attack", KeyCode.Mouse0), ("SecondaryAttack", KeyCode.Mouse2), ("Block", KeyCode.Mouse1), ("Use", KeyCode.E),
        ("Hide", KeyCode.R), ("Jump", KeyCode.Space), ("Crouch", KeyCode.LeftControl), ("Run", KeyCode.LeftShift),
        ("ToggleWalk", KeyCode.C), ("AutoRun", KeyCode.Q), ("Sit", KeyCode.X), ("GP", KeyCode.F), ("AltPlace", KeyCode.LeftShift),
        ("Forward", KeyCode.W), ("Backward", KeyCode.S), ("Left", KeyCode.A), ("Right", KeyCode.D),
        ("Inventory", KeyCode.Tab), ("Map", KeyCode.M), ("MapZoomOut", KeyCode.Comma), ("MapZoomIn", KeyCode.Period),
        ("BuildPrev", KeyCode.Q), ("BuildNext", KeyCode.E), ("BuildMenu", KeyCode.Mouse1), ("Remove", KeyCode.Mouse2),
        ("Menu", KeyCode.Escape), ("Chat", KeyCode.Return), ("Hotbar1", KeyCode.Alpha1), ("Hotbar2", KeyCode.Alpha2),
        ("Hotbar3", KeyCode.Alpha3), ("Hotbar4", KeyCode.Alpha4), ("Hotbar5", KeyCode.Alpha5), ("Hotbar6", KeyCode.Alpha6),
        ("Hotbar7", KeyCode.Alpha7), ("Hotbar8", KeyCode.Alpha8),
    };

    // The gamepad binding of each pad button: the control it reads.
    private static readonly (string name, string control)[] s_joyButtons =
    {
        ("JoyButtonA", "buttonSouth"), ("JoyButtonB", "buttonEast"), ("JoyButtonX", "buttonWest"), ("JoyButtonY", "buttonNorth"),
        ("JoyLBumper", "leftShoulder"), ("JoyRBumper", "rightShoulder"), ("JoyLTrigger", "leftTrigger"), ("JoyRTrigger", "rightTrigger"),
        ("JoyLStick", "leftStickPress"), ("JoyRStick", "rightStickPress"), ("JoyBack", "select"), ("JoyStart", "start"),
        ("JoyMenu", "start"), ("JoyDPadUp", "dpad/up"), ("JoyDPadDown", "dpad/down"), ("JoyDPadLeft", "dpad/left"),
        ("JoyDPadRight", "dpad/right"), ("JoyLStickUp", "leftStick/up"), ("JoyLStickDown", "leftStick/down"),
        ("JoyLStickLeft", "leftStick/left"), ("JoyLStickRight", "leftStick/right"), ("JoyUse", "buttonWest"),
        ("JoyInventory", "buttonNorth"), ("JoyAltKeys", "leftTrigger"), ("JoyChat", "select"), ("JoyTabLeft", "leftShoulder"),
        ("JoyTabRight", "rightShoulder"), ("JoyHotbarUse", "dpad/up"), ("JoyHotbarLeft", "dpad/left"),
        ("JoyHotbarRight", "dpad/right"), ("JoyGP", "dpad/down"), ("JoyMapZoomIn", "rightTrigger"),
        ("JoyMapZoomOut", "leftTrigger"), ("OpenRadial", "rightShoulder"),
    };

    public class ButtonDef
    {
        public string Name;
        public KeyCode m_key;
        public KeyCode Source;
        public string DisplayNameOverride;
        public InputAction ButtonAction;
        public bool m_gamepad;
        public bool Pressed;
        public bool Held;
        public bool Released;
        public float m_pressedTimer;

        public ButtonDef(string name, KeyCode key, string padPath = null)
        {
            Name = name;
            m_key = key;
            Source = key;
            m_gamepad = padPath != null;
            ButtonAction = new InputAction(name, padPath ?? KeyCodeToPath(key));
        }

        // The binding's control path, "<Keyboard>/e"; effective: with a rebinding applied.
        public string GetActionPath(bool effective)
        {
            if (ButtonAction == null || ButtonAction.bindings.Count == 0) return null;
            InputBinding b = ButtonAction.bindings[0];
            return effective ? b.effectivePath : b.path;
        }

        public void ResetState()
        {
            Pressed = false;
            Held = false;
            Released = false;
        }

        public void Poll(float dt)
        {
            Pressed = m_gamepad ? ButtonAction.WasPressedThisFrame() : UnityEngine.Input.GetKeyDown(m_key);
            Released = m_gamepad ? ButtonAction.WasReleasedThisFrame() : UnityEngine.Input.GetKeyUp(m_key);
            Held = m_gamepad ? ButtonAction.IsPressed() : UnityEngine.Input.GetKey(m_key);
            m_pressedTimer = Held ? m_pressedTimer + dt : 0f;
        }
    }

    private sealed class Driver : MonoBehaviour
    {
        private void Update() => instance?.Update(Time.unscaledDeltaTime);
    }

    private Dictionary<string, ButtonDef> m_buttons = new Dictionary<string, ButtonDef>();

    public static void Initialize()
    {
        if (instance != null) return;
        instance = new ZInput();
        GameObject go = new GameObject("_ZInput");
        UnityEngine.Object.DontDestroyOnLoad(go);
        go.AddComponent<Driver>();
    }

    private ZInput() => Reset();

    public void Reset()
    {
        m_buttons.Clear();
        foreach ((string name, KeyCode key) in s_defaults) m_buttons[name] = new ButtonDef(name, key);
        foreach ((string name, string control) in s_joyButtons) m_buttons[name] = new ButtonDef(name, KeyCode.None, "<Gamepad>/" + control);
    }

    public void Update(float dt)
    {
        bool pad = false;
        foreach (ButtonDef b in m_buttons.Values)
        {
            b.Poll(dt);
            pad |= b.m_gamepad && b.Held;
        }
        // A pad press makes the pad the device in use; a key press or mouse input makes it the keyboard and mouse.
        Mouse m = Mouse.current;
        if (pad) s_gamepadActive = true;
        else if (Keyboard.current.anyKey.isPressed || m.delta.ReadValue() != Vector2.zero || m.scroll.ReadValue() != Vector2.zero
            || m.leftButton.isPressed || m.rightButton.isPressed || m.middleButton.isPressed) s_gamepadActive = false;
    }

    public ButtonDef GetButtonDef(string name) => m_buttons.TryGetValue(name, out ButtonDef b) ? b : null;

    public static bool GetButton(string name) => instance != null && instance.GetButtonDef(name) is ButtonDef b && b.Held;
    public static bool GetButtonDown(string name) => instance != null && instance.GetButtonDef(name) is ButtonDef b && b.Pressed;
    public static bool GetButtonUp(string name) => instance != null && instance.GetButtonDef(name) is ButtonDef b && b.Released;

    public static void ResetButtonStatus(string name) => instance?.GetButtonDef(name)?.ResetState();

    public static bool GetKey(KeyCode key, bool logWarning = true) => UnityEngine.Input.GetKey(key);
    public static bool GetKeyDown(KeyCode key, bool logWarning = true) => UnityEngine.Input.GetKeyDown(key);
    public static bool GetKeyUp(KeyCode key, bool logWarning = true) => UnityEngine.Input.GetKeyUp(key);

    public static bool GetMouseButton(int button) => UnityEngine.Input.GetMouseButton(button);
    public static bool GetMouseButtonDown(int button) => UnityEngine.Input.GetMouseButtonDown(button);
    public static bool GetMouseButtonUp(int button) => UnityEngine.Input.GetMouseButtonUp(button);
    public static float GetMouseScrollWheel() => UnityEngine.Input.mouseScrollDelta.y;
    public static Vector3 pointerPosition => UnityEngine.Input.mousePosition;

    public static bool IsGamepadActive() => s_gamepadActive;
    public static bool IsMouseActive() => !s_gamepadActive;
    /// <summary>
    /// This always gives 0 in this stub, while the game reads the vertical axis of the gamepad's
    /// right stick.
    /// </summary>
    public static float GetJoyRightStickY(bool smooth = true) => 0f;
    /// <summary>
    /// This always answers Xbox in this stub, whatever pad is connected, while the game reports the
    /// glyph family of the connected pad.
    /// </summary>
    public static GamepadGlyphs ConnectedGamepadTypeGlyphs() => GamepadGlyphs.Xbox;

    // The input system's path of a key: "<Keyboard>/e", "<Mouse>/leftButton".
    public static string KeyCodeToPath(KeyCode kc, bool emptyStringOnMissing = false)
    {
        switch (kc)
        {
            case KeyCode.None: return emptyStringOnMissing ? "" : null;
            case KeyCode.Mouse0: return "<Mouse>/leftButton";
            case KeyCode.Mouse1: return "<Mouse>/rightButton";
            case KeyCode.Mouse2: return "<Mouse>/middleButton";
            case KeyCode.Mouse3: return "<Mouse>/forwardButton";
            case KeyCode.Mouse4: return "<Mouse>/backButton";
            case KeyCode.Return: return "<Keyboard>/enter";
            case KeyCode.Escape: return "<Keyboard>/escape";
            case KeyCode.Space: return "<Keyboard>/space";
            case KeyCode.Tab: return "<Keyboard>/tab";
            case KeyCode.LeftShift: return "<Keyboard>/leftShift";
            case KeyCode.RightShift: return "<Keyboard>/rightShift";
            case KeyCode.LeftControl: return "<Keyboard>/leftCtrl";
            case KeyCode.RightControl: return "<Keyboard>/rightCtrl";
            case KeyCode.LeftAlt: return "<Keyboard>/leftAlt";
            case KeyCode.RightAlt: return "<Keyboard>/rightAlt";
            case KeyCode.Comma: return "<Keyboard>/comma";
            case KeyCode.Period: return "<Keyboard>/period";
        }
        if (kc >= KeyCode.A && kc <= KeyCode.Z) return "<Keyboard>/" + (char)('a' + (kc - KeyCode.A));
        if (kc >= KeyCode.Alpha0 && kc <= KeyCode.Alpha9) return "<Keyboard>/" + (char)('0' + (kc - KeyCode.Alpha0));
        if (kc >= KeyCode.F1 && kc <= KeyCode.F12) return "<Keyboard>/f" + (1 + (kc - KeyCode.F1));
        string s = kc.ToString();
        return "<Keyboard>/" + char.ToLowerInvariant(s[0]) + s.Substring(1);
    }

    // The label of the key a button is bound to: "E", "Tab", "Mouse 1".
    public string GetBoundKeyString(string name, bool emptyIfNotFound = false)
    {
        ButtonDef b = GetButtonDef(name);
        if (b == null || b.m_key == KeyCode.None) return emptyIfNotFound ? "" : "MISSING KEY BINDING \"" + name + "\"";
        if (!string.IsNullOrEmpty(b.DisplayNameOverride)) return b.DisplayNameOverride;
        KeyCode k = b.m_key;
        if (k >= KeyCode.Alpha0 && k <= KeyCode.Alpha9) return ((char)('0' + (k - KeyCode.Alpha0))).ToString();
        if (k >= KeyCode.Mouse0 && k <= KeyCode.Mouse6) return "Mouse " + (1 + (k - KeyCode.Mouse0));
        return k.ToString();
    }
}
