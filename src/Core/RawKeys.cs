/*
 * Reads single keys through ZInput while CraftView.Probe is held true, then restores its earlier
 * value, and builds a list of the key codes that can be bound. Key reads that throw count as not
 * pressed.
 */
using System;
using System.Collections.Generic;
using LanlaNia.Inv;
using UnityEngine;

namespace LanlaNia.Core;

public static class RawKeys
{
    private static KeyCode[] _all;

    public static bool Down(KeyCode k) => Read(k, 0);
    public static bool Held(KeyCode k) => Read(k, 1);
    public static bool Up(KeyCode k) => Read(k, 2);

    /// <summary>
    /// mode 0 reads the press edge, 1 reads the held state, and 2 reads the release edge.
    /// </summary>
    private static bool Read(KeyCode k, int mode)
    {
        bool was = CraftView.Probe;
        CraftView.Probe = true;
        try
        {
            return mode == 0 ? ZInput.GetKeyDown(k, false) : mode == 1 ? ZInput.GetKey(k, false) : ZInput.GetKeyUp(k, false);
        }
        catch
        {
            return false;
        }
        finally
        {
            // Puts back the earlier Probe value, not false, so a read made while Probe is already
            // set leaves it set.
            CraftView.Probe = was;
        }
    }

    /// <summary>
    /// Only the first call builds the list and fixes its contents; the skip set passed on later
    /// calls has no effect.
    /// </summary>
    public static KeyCode[] Capturable(KeyCode[] skip)
    {
        if (_all != null) return _all;
        var seen = new List<KeyCode>(160);
        foreach (var k in (KeyCode[])Enum.GetValues(typeof(KeyCode)))
        {
            switch (k)
            {
                case KeyCode.None: case KeyCode.Escape: case KeyCode.Mouse0: case KeyCode.Mouse1:
                    continue;
            }
            // In Unity's KeyCode, the joystick codes start at 330, so this drops all joystick
            // buttons.
            if ((int)k >= 330) continue;
            if (Array.IndexOf(skip, k) >= 0 || seen.Contains(k)) continue;
            // Any code that ZInput cannot read without throwing is left out.
            try { ZInput.GetKey(k, false); } catch { continue; }
            seen.Add(k);
        }
        return _all = seen.ToArray();
    }
}
