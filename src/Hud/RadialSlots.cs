/*
 * Harmony postfix on the game's hotbar radial group builder that appends one extra group for quick
 * slots and one for action slots, each only when that slot count is above zero.
 */
namespace LanlaNia.Hud;

using System.Collections.Generic;
using Core;
using HarmonyLib;
using Inv;
using Valheim.UI;

[HarmonyPatch]
public static partial class RadialSlots {
	private static SlotRadialConfig? _food;
	private static SlotRadialConfig? _action;

	[HarmonyPatch(typeof(ValheimRadialConfig), "AddHotbarGroup")]
	[HarmonyPostfix]
	private static void AfterHotbar(ValheimRadialConfig __instance, RadialBase radial, List<RadialMenuElement> elements) {
		// Nothing is added while the plugin is inactive, the option is off or no local player
		// exists.
		if (!Plugin.Active || !Plugin.RadialSlots.Value || !Player.m_localPlayer) return;
		if (Slots.QuickCount > 0) Add(__instance, radial, elements, Config(ref _food, true));
		if (Slots.ActionCount > 0) Add(__instance, radial, elements, Config(ref _action, false));
	}

	private static void Add(ValheimRadialConfig main, RadialBase radial, List<RadialMenuElement> elements, SlotRadialConfig cfg) {
		// A clone of the shared group template is initialised with the slot config and placed
		// after the hotbar group.
		var group = UnityEngine.Object.Instantiate(RadialData.SO.GroupElement);
		group.Init(cfg, main, radial);
		elements.Add(group);
	}
}
