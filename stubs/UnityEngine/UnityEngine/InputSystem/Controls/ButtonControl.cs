// Stand-in for the input package type UnityEngine.InputSystem.Controls.ButtonControl (not the
// package): a button whose state is read from the engine stand-in's Input state.
using System;

namespace UnityEngine.InputSystem.Controls
{
    public class ButtonControl
    {
        readonly Func<bool> m_Pressed;

        internal ButtonControl(Func<bool> pressed) { m_Pressed = pressed; }

        public bool isPressed => m_Pressed();
    }
}
