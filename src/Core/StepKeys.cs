/*
 * Turns the held modifier keys into a step multiplier. Mult gives 10 for Shift, 5 for Ctrl and 1
 * otherwise, and Shift wins when both are held; Craft swaps which key gives 10 and which gives 5.
 */
using UnityEngine;

namespace LanlaNia.Core;

public static class StepKeys
{
    public static int Mult => ZInput.GetKey(KeyCode.LeftShift) || ZInput.GetKey(KeyCode.RightShift) ? 10
        : ZInput.GetKey(KeyCode.LeftControl) || ZInput.GetKey(KeyCode.RightControl) ? 5 : 1;

    public static int Craft => ZInput.GetKey(KeyCode.LeftControl) || ZInput.GetKey(KeyCode.RightControl) ? 10
        : ZInput.GetKey(KeyCode.LeftShift) || ZInput.GetKey(KeyCode.RightShift) ? 5 : 1;
}
