// Stand-in for the input package type UnityEngine.InputSystem.Gamepad (not the package): no pad is
// connected, so current is null; the controls are those the plug-in reads.
using UnityEngine.InputSystem.Controls;

namespace UnityEngine.InputSystem
{
    public class Gamepad
    {
        public static Gamepad current => null;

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
