// Stand-in for the input package type UnityEngine.InputSystem.InputAction (not the package): a named
// action with its bindings (paths such as "<Keyboard>/e"); rebinding sets an override path. Its state
// is read for a gamepad binding (see Gamepad).
namespace UnityEngine.InputSystem
{
    public sealed class InputAction
    {
        InputBinding[] m_Bindings = new InputBinding[0];

        public string name { get; }
        public Utilities.ReadOnlyArray<InputBinding> bindings => new Utilities.ReadOnlyArray<InputBinding>(m_Bindings);

        public InputAction(string name = null, string binding = null)
        {
            this.name = name;
            if (binding != null) m_Bindings = new[] { new InputBinding { path = binding } };
        }

        KeyCode Key => m_Bindings.Length > 0 ? Gamepad.KeyOf(m_Bindings[0].effectivePath) : KeyCode.None;
        public bool IsPressed() => Input.IsHeld(Key);
        public bool WasPressedThisFrame() => Input.WasDown(Key);
        public bool WasReleasedThisFrame() => Input.WasUp(Key);

        public void ApplyBindingOverride(int bindingIndex, string path) => m_Bindings[bindingIndex].overridePath = path;
    }
}
