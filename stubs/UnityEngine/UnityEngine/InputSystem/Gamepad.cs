// Stand-in for the input package type UnityEngine.InputSystem.Gamepad (not the package): no pad device
// is made, so current is null; the controls are those the plug-in reads. A binding path on a pad
// control ("<Gamepad>/buttonSouth") reads the joystick key of the same index (JoystickButton0..19)
// that the host or a test presses with Input.Press.
using UnityEngine.InputSystem.Controls;

namespace UnityEngine.InputSystem
{
    public class Gamepad
    {
        public static Gamepad current => null;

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

        public Vector2Control leftStick { get; } = new Vector2Control(() => Vector2.zero);
        public Vector2Control rightStick { get; } = new Vector2Control(() => Vector2.zero);
        public Vector2Control dpad { get; } = new Vector2Control(() => Vector2.zero);
        public AxisControl leftTrigger { get; } = new AxisControl(() => 0f);
        public AxisControl rightTrigger { get; } = new AxisControl(() => 0f);
        public ButtonControl buttonSouth { get; } = new ButtonControl(() => false);
        public ButtonControl buttonEast { get; } = new ButtonControl(() => false);
        public ButtonControl buttonWest { get; } = new ButtonControl(() => false);
        public ButtonControl buttonNorth { get; } = new ButtonControl(() => false);
        public ButtonControl leftShoulder { get; } = new ButtonControl(() => false);
        public ButtonControl rightShoulder { get; } = new ButtonControl(() => false);
    }
}
