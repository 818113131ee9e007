using System.Collections.Generic;
using LanlaNia.Inv;
using UnityEngine;

namespace LanlaNia.Core;

// Reads a key through ZInput with CraftView.Probe raised for the duration of the read.
public static class RawKeys {
	private static KeyCode[] _all; // built once, then reused

	public static bool Down(KeyCode k) => Read(k, 0);
	public static bool Held(KeyCode k) => Read(k, 1);
	public static bool Up  (KeyCode k) => Read(k, 2);

	/// <summary>
	/// mode 0 is key down, 1 is held, anything else is key up. Probe is restored to its earlier
	/// value even when ZInput throws, and a throw reads as not pressed.
	/// </summary>
	private static bool Read(KeyCode k, int mode) {
		bool prev = CraftView.Probe;
		CraftView.Probe = true;
		try {
			return mode switch { 0 => ZInput.GetKeyDown(k, false), 1 => ZInput.GetKey(k, false), _ => ZInput.GetKeyUp(k, false) };
		} catch { return false; } finally { CraftView.Probe = prev; }
	}

	// Keyboard keys that can be bound: no Escape, no left/right mouse button, no joystick buttons,
	// and none that ZInput throws on.
	public static KeyCode[] Capturable(KeyCode[] skip) {
		// The first result is cached, so a different skip list on a later call has no effect.
		if (_all is not null) return _all;
		var seen = new List<KeyCode>(160);
		foreach (KeyCode k in System.Enum.GetValues(typeof(KeyCode))) {
			switch (k) { case KeyCode.None: case KeyCode.Escape: case KeyCode.Mouse0: case KeyCode.Mouse1:
				continue; }
			// Every KeyCode from JoystickButton0 upward is skipped, which also drops any value
			// that follows it in the enum.
			if (k >= KeyCode.JoystickButton0) continue;
			if (System.Array.IndexOf(skip, k) >= 0 || seen.Contains(k)) continue;
			// A key that ZInput throws on now would throw on every later read, so it is left out
			// of the bindable set.
			try { ZInput.GetKey(k, false); } catch { continue; }
			seen.Add(k);
		}
		return _all = seen.ToArray();
	}
}
