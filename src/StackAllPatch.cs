using BepInEx.Configuration;
using HarmonyLib;
using LanlaNia.Core;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using UnityEngine;

// Stack all through the keep filter.
[HarmonyPatch(typeof(Inventory), "StackAll")]
public static class StackAllPatch
{
	/// <summary>
	/// Reads the inventory's private item list directly so the copy below sees the same items
	/// vanilla would enumerate.
	/// </summary>
	static readonly AccessTools.FieldRef<Inventory, List<ItemDrop.ItemData>> Items =
		AccessTools.FieldRefAccess<Inventory, List<ItemDrop.ItemData>>("m_inventory");
	/// <summary>
	/// Lists are returned cleared, so a popped list always starts empty.
	/// </summary>
	static readonly Stack<List<ItemDrop.ItemData>> Pool =
		new Stack<List<ItemDrop.ItemData>>(2);
	static readonly Action<Inventory> Changed = BindChanged();

	static Action<Inventory> BindChanged()
	{
		// Use the vanilla routine; bind its real overload, whatever
		// shape it takes on this build.
		var m =
			AccessTools.Method(typeof(Inventory), "Changed");
		if (m == null)
		{
			// Without a Changed method, raising m_onChanged directly keeps listeners informed.
			return i =>
			{
				i.m_onChanged?.Invoke();
			};
		}
		var ps = m.GetParameters();
		if (ps.Length == 0)
		{
			return AccessTools.MethodDelegate<Action<Inventory>>(m);
		}
		if (ps.Length == 2 && ps[0].ParameterType == typeof(bool)
			&& ps[1].ParameterType == typeof(bool))
		{
			var d =
				AccessTools.MethodDelegate<Action<Inventory, bool, bool>>(m);
			return i =>
			{
				d(i, false, false);
			};
		}
		// Unknown overloads get each parameter's default, or zero/null, so the call never throws
		// on arity.
		var args = new object[ps.Length];
		for (var q = 0; q < ps.Length; q++)
		{
			args[q] = ps[q].HasDefaultValue
				? ps[q].DefaultValue
				: ps[q].ParameterType.IsValueType
					? Activator.CreateInstance(ps[q].ParameterType)
					: null;
		}
		return i =>
		{
			m.Invoke(i, args);
		};
	}

	[HarmonyPriority(Priority.Last)]
	static bool Prefix(Inventory __instance, Inventory fromInventory,
		bool message, ref int __result)
	{
		var p = Player.m_localPlayer;
		if (!LanlaNia.Plugin.Active || !p || fromInventory != p.GetInventory()
			|| !LanlaNia.Inv.Slots.Ready(fromInventory))
		{
			return true;
		}
		// Vanilla works on a copy: pulling an item out of the source would modify
		// the list it enumerates, and the shifting indices could stack the wrong
		// one. Same invariant, one pooled list instead of a fresh one per run.
		var src = Items(fromInventory);
		var copy = Pool.Count > 0
			? Pool.Pop()
			: new List<ItemDrop.ItemData>(64);
		copy.AddRange(src);
		// Counted before moving, since both the message and the result use the
		// difference.
		var before = __instance.CountItems(null, -1, true);
		for (var i = 0; i < copy.Count; i++)
		{
			var item = copy[i];
			// Kept items stay in the bag even when the container already holds their kind.
			if (LanlaNia.Inv.Transfer.Keep(fromInventory, item))
			{
				continue;
			}
			// Vanilla's own equipped / target-match checks, plus our own policy.
			if (!p.IsItemEquiped(item)
				&& __instance.ContainsItemByName(item.m_shared.m_name)
				&& __instance.AddItem(item))
			{
				fromInventory.RemoveItem(item);
			}
		}
		copy.Clear();
		Pool.Push(copy);
		// Net growth of the container, e.g. 40 items before and 55 after gives 15.
		var moved = __instance.CountItems(null, -1, true) - before;
		if (message)
		{
			p.Message(MessageHud.MessageType.Center,
				moved > 0 ? "$msg_stackall " + moved : "$msg_stackall_none", 0, null);
		}
		// Both sides changed, so both must notify their views and saves.
		Changed(__instance);
		Changed(fromInventory);
		Game.instance.IncrementPlayerStat(PlayerStatType.PlaceStacks, 1f);
		__result = moved;
		// Returning false skips vanilla StackAll so it cannot move the kept items afterwards.
		return false;
	}
}
