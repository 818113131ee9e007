// Stand-in for the input package type UnityEngine.InputSystem.Controls.AxisControl (not the package):
// a one-axis value.
using System;

namespace UnityEngine.InputSystem.Controls
{
    public class AxisControl
    {
        readonly Func<float> m_Value;

        internal AxisControl(Func<float> value) { m_Value = value; }

        public float ReadValue() => m_Value();
    }
}
