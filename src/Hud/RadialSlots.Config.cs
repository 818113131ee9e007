namespace LanlaNia.Hud;

using UnityEngine;

public static partial class RadialSlots {
	/// <summary>
	/// The group config for one slot kind, made once and kept in the given field; a config
	/// destroyed with its scene is made again.
	/// </summary>
	private static SlotRadialConfig Config(ref SlotRadialConfig? field, bool food) {
		if (!field) {
			field = ScriptableObject.CreateInstance<SlotRadialConfig>();
			field.name = food ? "LanlaNia_QuickSlots" : "LanlaNia_ActionSlots";
			field.Food = food;
		}
		return field;
	}
}
