// Stand-in for the input package type UnityEngine.InputSystem.Keyboard (not the package): the one
// keyboard, read from the engine stand-in's Input key state.
using UnityEngine.InputSystem.Controls;

namespace UnityEngine.InputSystem
{
    public class Keyboard
    {
        public static Keyboard current { get; } = new Keyboard();

        // Any key that is not a mouse or joystick button.
        public ButtonControl anyKey { get; } = new ButtonControl(() =>
        {
            foreach (KeyCode k in System.Enum.GetValues(typeof(KeyCode)))
                if (k != KeyCode.None && k < KeyCode.Mouse0 && Input.IsHeld(k)) return true;
            return false;
        });
    }
}
