using UnityEngine;

namespace LanlaNia.Core;

// Step multipliers: Shift gives ×10 and Ctrl ×5; for crafting it is the other way round.
public static class StepKeys {
	/// <summary>
	/// Shift is tested first, so holding both Shift and Ctrl gives 10 here.
	/// </summary>
	public static int Mult => ZInput.GetKey(KeyCode.LeftShift, true) || ZInput.GetKey(KeyCode.RightShift, true) ? 10
		: ZInput.GetKey(KeyCode.LeftControl, true) || ZInput.GetKey(KeyCode.RightControl, true) ? 5 : 1;

	/// <summary>
	/// Ctrl is tested first, so holding both gives 10 for crafting too; with neither held the step
	/// is 1.
	/// </summary>
	public static int Craft => ZInput.GetKey(KeyCode.LeftControl, true) || ZInput.GetKey(KeyCode.RightControl, true) ? 10
		: ZInput.GetKey(KeyCode.LeftShift, true) || ZInput.GetKey(KeyCode.RightShift, true) ? 5 : 1;
}
