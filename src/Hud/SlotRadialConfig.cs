/*
 * Radial config that lists one element per quick or action slot, chosen by Food: empty slots
 * become empty elements, filled slots item elements, and the radial is built from the list.
 */
namespace LanlaNia.Hud;

using System.Collections.Generic;
using LanlaNia.Inv;
using Valheim.UI;
using UnityEngine;

public sealed class SlotRadialConfig : ScriptableObject, IRadialConfig {
	public bool Food;
	public string LocalizedName => Food ? Core.Loc.QuickSlots : Core.Loc.ActionSlots;
	public Sprite Sprite => Theme.Icons.Get(Food ? "fork" : "grab");

	public void InitRadialConfig(RadialBase radial) {
		var elements = new List<RadialMenuElement>(6);
		var player = Player.m_localPlayer;
		// Without a local player the radial is built with no elements.
		if (player) {
			var inventory = player.GetInventory();
			var count = Food ? Slots.QuickCount : Slots.ActionCount;
			for (var i = 0; i < count; i++) {
				var item = Food ? Slots.QuickItem(inventory, i) : Slots.ActionItem(inventory, i);
				if (item == null) {
					var empty = Instantiate(RadialData.SO.EmptyElement);
					empty.Init();
					elements.Add(empty);
				} else {
					var element = Instantiate(RadialData.SO.ItemElement);
					element.Init(item);
					// Item elements close the radial on interaction, and the advanced close
					// callback is cleared.
					element.CloseOnInteract = () => true;
					element.AdvancedCloseOnInteract = null;
					elements.Add(element);
				}
			}
		}
		radial.ConstructRadial(elements);
	}
}
