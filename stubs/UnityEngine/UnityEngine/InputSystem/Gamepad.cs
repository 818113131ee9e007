// Stand-in for the input package type UnityEngine.InputSystem.Gamepad (not the package): the one pad,
// whose controls (those the plug-in reads) and binding paths ("<Gamepad>/buttonSouth") read the
// joystick key of the control's index below (JoystickButton0..19), which the host or a test presses
// with Input.Press. The sticks and the d-pad are read as four buttons each; the right stick rests.
using UnityEngine.InputSystem.Controls;

namespace UnityEngine.InputSystem
{
    public class Gamepad
    {
        public static Gamepad current { get; } = new Gamepad();

        static readonly string[] s_Controls =
        {
            "buttonSouth", "buttonEast", "buttonWest", "buttonNorth", "leftShoulder", "rightShoulder", "select", "start",
            "leftStickPress", "rightStickPress", "leftTrigger", "rightTrigger", "dpad/up", "dpad/down", "dpad/left", "dpad/right",
            "leftStick/up", "leftStick/down", "leftStick/left", "leftStick/right",
        };

        internal static KeyCode KeyOf(string path)
        {
            if (path == null || !path.StartsWith("<Gamepad>/")) return KeyCode.None;
            int i = System.Array.IndexOf(s_Controls, path.Substring(10));
            return i < 0 ? KeyCode.None : KeyCode.JoystickButton0 + i;
        }

        static bool Held(string control) => Input.IsHeld(KeyOf("<Gamepad>/" + control));
        static float Axis(string control) => Held(control) ? 1f : 0f;
        static Vector2 Dir(string c) => new Vector2(Axis(c + "/right") - Axis(c + "/left"), Axis(c + "/up") - Axis(c + "/down"));

        public Vector2Control leftStick { get; } = new Vector2Control(() => Dir("leftStick"));
        public Vector2Control rightStick { get; } = new Vector2Control(() => Vector2.zero);
        public Vector2Control dpad { get; } = new Vector2Control(() => Dir("dpad"));
        public AxisControl leftTrigger { get; } = new AxisControl(() => Axis("leftTrigger"));
        public AxisControl rightTrigger { get; } = new AxisControl(() => Axis("rightTrigger"));
        public ButtonControl buttonSouth { get; } = new ButtonControl(() => Held("buttonSouth"));
        public ButtonControl buttonEast { get; } = new ButtonControl(() => Held("buttonEast"));
        public ButtonControl buttonWest { get; } = new ButtonControl(() => Held("buttonWest"));
        public ButtonControl buttonNorth { get; } = new ButtonControl(() => Held("buttonNorth"));
        public ButtonControl leftShoulder { get; } = new ButtonControl(() => Held("leftShoulder"));
        public ButtonControl rightShoulder { get; } = new ButtonControl(() => Held("rightShoulder"));
    }
}
