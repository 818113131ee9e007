/*
 * Measures idle time: reading Idle polls keyboard, mouse and gamepad at most once per frame,
 * restarts the clock on any activity, and returns unscaled seconds since then.
 */
using UnityEngine;
using UnityEngine.InputSystem;

namespace LanlaNia.Core;

public static class Afk
{
    public static float Idle { get { Poll(); return Time.unscaledTime - _at; } }

    private static int _frame = -1;
    private static float _at;

    private static void Poll()
    {
        // Several reads in one frame share one poll.
        if (_frame == Time.frameCount) return;
        _frame = Time.frameCount;
        // Keyboard, mouse and gamepad, each read through the new input system.
        bool any = false; var k = Keyboard.current; var m = Mouse.current; var g = Gamepad.current;
        if (k != null && k.anyKey.isPressed) any = true;
        if (!any && m != null)
        {
            var d = m.delta.ReadValue(); var s = m.scroll.ReadValue();
            // Mouse movement under 0.5 per frame (0.25 squared) is not counted.
            any = d.sqrMagnitude > 0.25f || s.sqrMagnitude > 0f || m.leftButton.isPressed || m.rightButton.isPressed || m.middleButton.isPressed;
        }
        // Sticks must pass 0.2 deflection and triggers 0.1.
        if (!any && g != null) any = g.leftStick.ReadValue().sqrMagnitude > 0.04f || g.rightStick.ReadValue().sqrMagnitude > 0.04f
            || g.leftTrigger.ReadValue() > 0.1f || g.rightTrigger.ReadValue() > 0.1f
            || g.buttonSouth.isPressed || g.buttonEast.isPressed || g.buttonWest.isPressed || g.buttonNorth.isPressed
            || g.leftShoulder.isPressed || g.rightShoulder.isPressed || g.dpad.ReadValue().sqrMagnitude > 0f;
        // Zero means never polled, so idle time starts at the first read.
        if (any || _at == 0f) _at = Time.unscaledTime;
    }
}
