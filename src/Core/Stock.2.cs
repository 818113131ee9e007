using System;
using System.Collections.Generic;
using HarmonyLib;
using LanlaNia.Mods;
using LanlaNia.Net;
using UnityEngine;

namespace LanlaNia.Core;

// One truth: what ingredients the player holds in the inventory, a worn backpack and the chests nearby.
public static class Stock {
	public static readonly List<Container> All = new(64); // every chest instance – maintained by the Container patches
	private static readonly List<Container> Near = new(16);
	private static readonly AccessTools.FieldRef<Container, ZNetView> View = AccessTools.FieldRefAccess<Container, ZNetView>("m_nview");
	private static readonly System.Func<Container, long, bool> Access = AccessTools.MethodDelegate<System.Func<Container, long, bool>>
		(AccessTools.Method(typeof(Container), nameof(Container.CheckAccess), new[]{typeof(long)}));
	private static readonly Dictionary<string, int[]> Totals = new(64);
	private static readonly Stack<int[]> Pool = new(64); // cleared per-item arrays, reused by the next sum
	private static int _frame = -1, _totalsFrame = -1, _blockFrame = -1;
	private static readonly Dictionary<string, int> Mine = new(128);
	private static int _mineVersion = -1, _mineLevel = int.MinValue;
	public const  string NoCraftKey = "talmevik.nocraft";
	private static bool _nearBuild, _totalsBuild; private static Vector3 _pos, _totalsPos;
	private static float _force; private static float _nearRange, _totalsRange;
	public static bool Build; // set while a build piece is being priced: build range around the player instead of the station
	private static Container       _blockCont; // Blocked() frame cache
	private static bool            _blockCache;
	public static int Version;	// bumped from every Inventory.Changed
	private static Inventory _mineInv; // CachedOwn cache key, together with Version and the world level
	public static bool RunicCraftingWins => Mods.RunicCrafting.On && !Plugin.OverrideRunicCrafting.Value;
	public static bool PovWins           => Mods.Pov.On && !Plugin.OverridePovChests.Value;
	public static bool CraftyWins        => Mods.CraftyBoxes.On;
	// Only while no other mod already takes from chests
	public static bool CraftOn           => Plugin.Active && Policy.FromChests && !RunicCraftingWins && !PovWins && !CraftyWins;
	public static bool BuildOn           => Plugin.Active && Policy.BuildFromChests && !RunicCraftingWins && !PovWins && !CraftyWins;
	public static bool On => Build ? BuildOn : CraftOn;
	public static ZNetView Nview(Container c) => View(c);
	public static bool CanAccess(Container c, long pid) => Access(c, pid);
	// The anchor of the swept range: the player while building, else the crafting station in use, else an open EpicLoot table, else the player.
	public static Vector3 Origin(Player p) {
		if (Build) return p.transform.position;
		CraftingStation table = p.GetCurrentCraftingStation();
		if (table) return table.transform.position;
		Transform at = Mods.EpicLoot.OpenTable();
		return at ? at.position : p.transform.position;
	}
	// Per-chest opt-out, stored in the chest's ZDO; cached for the last chest asked in this frame.
	public static bool Blocked(Container c) {
		// Only the last chest asked is kept, so alternating between two chests in one frame reads
		// the ZDO each time.
		if (_blockFrame == Time.frameCount && ReferenceEquals(c, _blockCont)) return _blockCache;
		_blockFrame = Time.frameCount; _blockCont = c;
		ZNetView nv = View(c); var z = nv ? nv.GetZDO() : null!;
		// Only the exact string "1" means blocked; SetBlocked clears it with an empty string, not
		// by removing the key.
		var on = z is not null && z.GetString(NoCraftKey) == "1"; _blockCache = on; return on;
	}
	// Takes ownership only when nobody has the chest open.
	public static void SetBlocked(Container c, bool on) {
		ZNetView nv = View(c); var z = nv ? nv.GetZDO() : null!;
		if (z == null) return;
		// A chest open elsewhere is left unchanged rather than taking ownership from whoever is
		// using it.
		if (!nv.IsOwner()) { if (c.IsInUse()) return; nv.ClaimOwnership(); }
		// Resetting the frame makes the next Blocked() call read the new value.
		z.Set(NoCraftKey, on ? "1" : ""); _blockFrame = -1;
	}
	// A chest parented under a ship or a cart; cached per instance.
	public static bool IsVehicle(Container c) {
		if (!c) return false;
		// The result is stored by instance id and never refreshed, so a chest later placed on or
		// taken off a vehicle keeps its first answer.
		int id = c.GetInstanceID(); var hit = Vehicles.TryGetValue(id, out bool live) ? live
			: Vehicles[id] = (c.GetComponentInParent<Ship>() || c.GetComponentInParent<Vagon>());
		return hit;
	}
	private static readonly Dictionary<int, bool> Vehicles = new(32);
	// Every usable container in range, rescanned once per frame unless position, range or build mode change.
	public static List<Container> Nearby(Vector3 pos) {
		// A forced range from PovChests overrides both policy ranges while it is set.
		float r = _force > 0f ? _force : Build ? Policy.BuildRange : Policy.ChestRange;
		if (_frame == Time.frameCount && pos == _pos && _nearBuild == Build && r == _nearRange) return Near;
		_frame = Time.frameCount; _pos = pos; _nearBuild = Build; _nearRange = r;	// position, radius and build mode are one key

		Near.Clear();
		float r2 = r * r;
		Player p = Player.m_localPlayer;
		long id = p ? p.GetPlayerID() : 0L;

		// Running backwards lets RemoveAt drop destroyed chests without skipping the next one.
		for (int i = All.Count - 1; i >= 0; i--) { // reverse: destroyed chests are removed during the loop
			Container c = All[i];
			if (!c) { All.RemoveAt(i); continue; }
			ZNetView nv = View(c);
			if (!nv || !nv.IsValid() || c.GetInventory() == null) continue;
			if ((c.transform.position - pos).sqrMagnitude > r2) continue;
			if (!Access(c, id)) continue;
			ZDO z = nv.GetZDO();
			if (z.GetString(NoCraftKey) == "1") continue;
			// An owned chest is always taken; otherwise the chest must not be marked in use and
			// must not ride on a vehicle.
			if (nv.IsOwner() || z.GetInt(ZDOVars.s_inUse) != 1 && !IsVehicle(c)) Near.Add(c); // not from chests open elsewhere or riding on vehicles unless owned
		}
		return Near;
	}
	// Nearby chests summed per item name: int[0] = total, int[q] = amount at quality q.
	private static void Total(Player p) {
		List<Container> near = Nearby(Origin(p));
		// The sums reuse the key of the last scan; callers that change stock set _totalsFrame to
		// -1 to force a re-sum.
		if (_totalsFrame == _frame && _totalsPos == _pos && _totalsBuild == Build && _totalsRange == _nearRange) return; // the sums only change with the scan
		_totalsFrame = _frame; _totalsPos = _pos; _totalsBuild = Build; _totalsRange = _nearRange;
		// Arrays go back to the pool cleared, because the sums below only add to them.
		foreach (int[] held in Totals.Values) { Array.Clear(held, 0, held.Length); Pool.Push(held); }
		Totals.Clear();
		for (int c = 0; c < near.Count; c++) {
			List<ItemDrop.ItemData> all = near[c].GetInventory().GetAllItems();
			for (int i = 0; i < all.Count; i++) {
				ItemDrop.ItemData it = all[i]; if (it.m_worldLevel < Game.m_worldLevel) continue;
				// An 8-slot array holds the total in [0] and qualities 1 to 7; a stack at quality
				// 8 or more counts only in the total.
				if (!Totals.TryGetValue(it.m_shared.m_name, out int[] held)) Totals[it.m_shared.m_name] = held = Pool.Count > 0 ? Pool.Pop() : new int[8];
				held[0] += it.m_stack; int q = it.m_quality;
				if (q > 0 && q < held.Length) held[q] += it.m_stack;
			}
		}
	}
	// One inventory's amount of the exact item
	public static int Own(Inventory inv, string name, int quality = -1) {
		var all = inv.GetAllItems();
		int wl = Game.m_worldLevel, n = 0;
		for (int i = 0; i < all.Count; i++) {
			var it = all[i];
			if (it.m_shared.m_name == name && (quality < 0 || it.m_quality == quality) && it.m_worldLevel >= wl) n += it.m_stack;
		}
		return n;
	}
	// Own() for any quality, memoized per inventory, Version and world level.
	private static int CachedOwn(Inventory inv, string name) {
		int wl = Game.m_worldLevel;
		// Version rises on every Inventory.Changed, so any change to any inventory rebuilds the
		// map.
		if (inv != _mineInv || _mineVersion != Version || _mineLevel != wl) {
			_mineInv = inv; _mineVersion = Version; _mineLevel = wl; Mine.Clear();
			foreach (var it in inv.GetAllItems()) {
				if (it.m_worldLevel < wl) continue;
				Mine.TryGetValue(it.m_shared.m_name, out int have); Mine[it.m_shared.m_name] = have + it.m_stack;
			}
		}
		return Mine.TryGetValue(name, out int n) ? n : 0;
	}
	// The worn backpack when crafting from it is switched on and it holds anything
	public static Inventory Pack(Player p) => Mods.Backpacks.On && Plugin.BackpackCraft.Value && Plugin.Active && !(Build && !BuildOn) && Mods.Backpacks.Inventory(p) is { } bag && bag.GetAllItems().Count > 0 ? bag : null!;
	// Player (+ pack) + chests summed per exact item
	public static int Count(Player p, string name, int quality = -1) {
		int n = quality < 0 ? CachedOwn(((Humanoid)p).GetInventory(), name) : Own(((Humanoid)p).GetInventory(), name, quality);
		if (Pack(p) is { } bag) n += Own(bag, name, quality);
		// With this mod's sweep off, another chest mod's count is added: CraftyBoxes for any
		// quality, Pov only when quality is negative.
		if (!On) return CraftyWins ? n + Mods.CraftyBoxes.Count(p, name) : PovWins && quality < 0 ? n + PovChests(p, name) : n;
		// A quality of 8 or more counts 0 from chests, since those stacks are kept only in the
		// total.
		Total(p); return Totals.TryGetValue(name, out int[] held) ? n + (quality >= 0 ? quality < held.Length ? held[quality] : 0 : held[0]) : n;
	}
	// What the nearby chests offer of that exact item (not the player's inventory)
	public static int OwnChests(Player p, string name) {
		if (!On) return 0;
		Total(p); return Totals.TryGetValue(name, out int[] held) ? held[0] : 0;
	}
	// The other chest mod's count: its stock minus what the player carries, or a sweep at its reach.
	private static int PovChests(Player p, string name) {
		if (!PovWins) return 0;
		float reach;
		// A negative stock falls back to a sweep only when HasStock is false on the second check.
		// For example, a stock of 12 with 5 carried gives 7.
		if (Mods.Pov.HasStock) { int stock = Mods.Pov.StockOf(p, name); if (stock >= 0) return Mathf.Max(0, stock - ((Humanoid)p).GetInventory().CountItems(name, -1, true)); if (Mods.Pov.HasStock) return 0; }
		if (Mods.Pov.ChestsLocked) return 0;
		reach = Mods.Pov.ChestReach;
		// A reach of float.MaxValue means no limit is given, so the policy range is used instead.
		_force = reach < float.MaxValue ? reach : Build ? Policy.BuildRange : Policy.ChestRange;
		// The forced range is reset even if Total throws, so later scans use the normal range
		// again.
		try { Total(p); return Totals.TryGetValue(name, out int[] held) ? held[0] : 0; } finally { _force = 0f; }
	}

	public static int FromChests(Player p, string name) {
		if (!On) return CraftyWins ? Mods.CraftyBoxes.Count(p, name) : PovWins ? PovChests(p, name) : 0;
		Total(p); return Totals.TryGetValue(name, out int[] held) ? held[0] : 0;
	}

	// Each chest that holds at least one unit, with the amount it holds
	public static void Sources(Player p, string name, List<Container> chests, List<int> counts) {
		chests.Clear(); counts.Clear();
		if (!On) return;
		List<Container> near = Nearby(Origin(p));
		for (int i = 0; i < near.Count; i++) {
			int n = Own(near[i].GetInventory(), name);
			if (n > 0) { chests.Add(near[i]); counts.Add(n); }
		}
	}
	public static bool Have(Player p, string name) {
		if (((Humanoid)p).GetInventory().HaveItem(name, true)) return true;
		if (Pack(p) is { } bag && Own(bag, name) > 0) return true;
		if (!On) return CraftyWins ? Mods.CraftyBoxes.Count(p, name) > 0 : PovWins && PovChests(p, name) > 0;
		Total(p); return Totals.TryGetValue(name, out int[] held) && held[0] > 0;
	}
	// The nearby chests' items themselves (not summed)
	public static void Items(Player p, List<ItemDrop.ItemData> into) {
		List<Container> near = Nearby(Origin(p));
		for (int c = 0; c < near.Count; c++) {
			List<ItemDrop.ItemData> all = near[c].GetInventory().GetAllItems();
			for (int i = 0; i < all.Count; i++) if (all[i].m_worldLevel >= Game.m_worldLevel) into.Add(all[i]);
		}
	}
	// Takes up to amount of the item by name from the nearby chests only; returns how many were taken
	public static int TakeByName(Player p, string name, int amount) {
		if (amount <= 0) return 0;
		int left = amount;
		List<Container> near = Nearby(Origin(p));
		for (int i = 0; i < near.Count && left > 0; i++) {
			Container c = near[i]; Inventory ci = c.GetInventory();
			// Taken in the order Nearby returns the chests, and only the ones that hold the item.
			int n = Math.Min(Own(ci, name), left);
			// Ownership is claimed before removing so the change is made by the owner of the
			// chest's ZDO.
			if (n > 0) { ZNetView nv = View(c); if (!nv.IsOwner()) nv.ClaimOwnership(); ci.RemoveItem(name, n, -1, true); left -= n; }
		}
		// The sums are reset only when something was actually taken.
		if (left != amount) _totalsFrame = -1;
		return amount - left;
	}
	// The first matching item in a nearby chest, or null
	public static ItemDrop.ItemData Sample(Player p, string name, int quality) {
		if (!On) return null!;
		var near = Nearby(Origin(p)); int wl = Game.m_worldLevel;
		for (int c = 0; c < near.Count; c++) {
			var all = near[c].GetInventory().GetAllItems();
			for (int i = 0; i < all.Count; i++) { var it = all[i];
				if (it.m_shared.m_name == name && (quality < 0 || it.m_quality == quality) && it.m_worldLevel >= wl) return it;
			}
		}
		return null!;
	}
	// Take items of that exact item: first the player's own, then the backpack, then nearby chests
	public static void Remove(Player p, string name, int amount, int quality) {
		Inventory inv = ((Humanoid)p).GetInventory();
		int n = Math.Min(Own(inv, name, quality), amount);
		if (n > 0) inv.RemoveItem(name, n, quality, true);
		amount -= n;
		// Example: 10 asked, 4 in the inventory and 3 in the pack leaves 3 to take from chests.
		if (Pack(p) is { } bag && amount > 0) { n = Math.Min(Own(bag, name, quality), amount); if (n > 0) bag.RemoveItem(name, n, quality, true); amount -= n; }
		// The chests are never touched while the sweep is off, so any amount still missing stays
		// untaken.
		if (amount <= 0 || !On) return;
		List<Container> near = Nearby(Origin(p));
		for (int i = 0; i < near.Count && amount > 0; i++) {
			Container c = near[i]; Inventory ci = c.GetInventory();
			n = Math.Min(Own(ci, name, quality), amount);
			if (n > 0) { ZNetView nv = View(c); if (!nv.IsOwner()) nv.ClaimOwnership(); ci.RemoveItem(name, n, quality, true); amount -= n; }
		}
		_totalsFrame = -1; // stock changed – the next read re-sums
	}
	public static int TakeExact(Player p, ItemDrop.ItemData item, int amount) {
		if (amount <= 0 || item == null) return 0;
		List<Container> near = Nearby(Origin(p));
		for (int i = 0; i < near.Count; i++) { Container c = near[i]; Inventory inv = c.GetInventory();
			// Only the first chest holding this exact item is used, and at most that one stack is
			// taken.
			if (inv.ContainsItem(item)) {
				ZNetView nv = View(c); if (!nv.IsOwner()) nv.ClaimOwnership();
				int n = Math.Min(item.m_stack, amount); inv.RemoveItem(item, n); _totalsFrame = -1; return n; } }
		return 0;
	}
}

[HarmonyPatch(typeof(Inventory), nameof(Inventory.Changed))]
public static class StockVersionPatch { static void Postfix() => Stock.Version++; }
