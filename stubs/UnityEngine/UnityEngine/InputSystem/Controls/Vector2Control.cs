// Stand-in for the input package type UnityEngine.InputSystem.Controls.Vector2Control (not the
// package): a two-axis value read from the engine stand-in's Input state.
using System;

namespace UnityEngine.InputSystem.Controls
{
    public class Vector2Control
    {
        readonly Func<Vector2> m_Value;

        internal Vector2Control(Func<Vector2> value) { m_Value = value; }

        public Vector2 ReadValue() => m_Value();
    }
}
