// Stand-in for the input package type UnityEngine.InputSystem.Mouse (not the package): the one mouse,
// read from the engine stand-in's Input state (buttons Mouse0..Mouse2, movement, scroll).
using UnityEngine.InputSystem.Controls;

namespace UnityEngine.InputSystem
{
    public class Mouse
    {
        public static Mouse current { get; } = new Mouse();

        public Vector2Control delta { get; } = new Vector2Control(() => Input.s_MouseDelta);
        public Vector2Control scroll { get; } = new Vector2Control(() => Input.mouseScrollDelta);
        public ButtonControl leftButton { get; } = new ButtonControl(() => Input.IsHeld(KeyCode.Mouse0));
        public ButtonControl rightButton { get; } = new ButtonControl(() => Input.IsHeld(KeyCode.Mouse1));
        public ButtonControl middleButton { get; } = new ButtonControl(() => Input.IsHeld(KeyCode.Mouse2));
    }
}
