/*
 * Counts and spends items from the player's inventory, an optional backpack, and the registered
 * containers near a reference point. Nearby filters chests by range, access, the sealed flag, and
 * ownership, and caches the result per frame. Total keeps per-inventory tallies in a weak table
 * and sums them into Totals; Inventory.Changed marks a tally stale through the Harmony patch at
 * the end. When another storage mod takes precedence, counting defers to that mod and chest
 * spending is off.
 */
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using BepInEx;
using HarmonyLib;
using UnityEngine;

namespace LanlaNia.Core;

// The shared nearby-storage model: everything that reads or spends chest stock asks here.
// In build mode the player, not the station, is the reference.
public static class Stock
{
    /// <summary>
    /// Destroyed containers stay in this list until a Nearby scan removes them.
    /// </summary>
    public static readonly List<Container> All = new(64);
    // Bumped by Changed: every inventory mutation announces itself there.
    public static int Version;

    /// <summary>
    /// Any of these three being true turns both CraftOn and BuildOn off.
    /// </summary>
    public static bool RunicCraftingWins => Mods.RunicCrafting.On && !Plugin.OverrideRunicCrafting.Value;
    public static bool PovWins => Mods.Pov.On && !Plugin.OverridePovChests.Value;
    public static bool CraftyWins => Mods.CraftyBoxes.On;

    public static bool CraftOn => Plugin.Active && Net.Policy.FromChests && !RunicCraftingWins && !PovWins && !CraftyWins;
    public static bool BuildOn => Plugin.Active && Net.Policy.BuildFromChests && !RunicCraftingWins && !PovWins && !CraftyWins;
    /// <summary>
    /// Selects build mode. This changes the origin, the range, and which switch On reads.
    /// </summary>
    public static bool Build;
    // Range override while counting for Pov's chests.
    private static float _force;
    public static bool On => !Build ? CraftOn : BuildOn;

    /// <summary>
    /// These give access to the container's private ZNetView and its access check.
    /// </summary>
    private static readonly AccessTools.FieldRef<Container, ZNetView> View = AccessTools.FieldRefAccess<Container, ZNetView>("m_nview");
    private static readonly Func<Container, long, bool> Access =
        AccessTools.MethodDelegate<Func<Container, long, bool>>(AccessTools.Method(typeof(Container), "CheckAccess"));

    /// <summary>
    /// Keyed by item name. Index 0 holds the sum over all qualities, and indexes 1 to 7 hold
    /// per-quality sums. The arrays come from Pool.
    /// </summary>
    private static readonly Dictionary<string, int[]> Totals = new(64);
    private static readonly Stack<int[]> Pool = new(64);
    /// <summary>
    /// A weak table, so a tally goes away together with its inventory.
    /// </summary>
    private static readonly ConditionalWeakTable<Inventory, ChestStock> Chests = new();
    /// <summary>
    /// The tallies, in the order used for the last sum; a change in order or count forces a new
    /// sum.
    /// </summary>
    private static readonly List<ChestStock> SourcesNow = new(16);

    /// <summary>
    /// Counts of the player's own items by name. The cache stays valid while the inventory
    /// reference, Version and world level are unchanged.
    /// </summary>
    private static readonly Dictionary<string, int> Mine = new(128);
    private static Inventory _mineInv;
    private static int _mineVersion = -1;
    private static int _mineLevel = int.MinValue;

    private sealed class ChestStock
    {
        public readonly Dictionary<string, int[]> Counts = new();
        /// <summary>
        /// int.MinValue marks the tally as stale, because no real world level can equal it.
        /// </summary>
        public int WorldLevel = int.MinValue;
    }

    public static ZNetView Nview(Container c) => View(c);
    public static bool CanAccess(Container c, long pid) => Access(c, pid);

    /// <summary>
    /// The order is: the player in build mode, then the current crafting station, then an open
    /// EpicLoot table, and finally the player.
    /// </summary>
    public static Vector3 Origin(Player p)
    {
        if (Build) return p.transform.position;
        var station = p.GetCurrentCraftingStation();
        if (station) return station.transform.position;
        var table = Mods.EpicLoot.OpenTable();
        return table ? table.position : p.transform.position;
    }

    // The sealed-chest flag.
    public const string NoCraftKey = "talmevik.nocraft";
    private static int _blockFrame = -1;
    private static Container _blockCont;
    private static bool _blockCache;

    /// <summary>
    /// One-entry cache, valid for a single container within a single frame.
    /// </summary>
    public static bool Blocked(Container c)
    {
        if (_blockFrame == Time.frameCount && ReferenceEquals(c, _blockCont)) return _blockCache;
        _blockFrame = Time.frameCount;
        _blockCont = c;
        var z = View(c);
        var zdo = z ? z.GetZDO() : null;
        // Only the exact string "1" counts as sealed; a missing key reads as "" and means
        // unsealed.
        return _blockCache = zdo != null && zdo.GetString(NoCraftKey, "") == "1";
    }

    // A chest someone else has open is left alone; otherwise it is claimed before the write.
    public static void SetBlocked(Container c, bool on)
    {
        var z = View(c);
        var zdo = z ? z.GetZDO() : null;
        if (zdo == null) return;
        if (!z.IsOwner())
        {
            if (c.IsInUse()) return;
            z.ClaimOwnership();
        }
        zdo.Set(NoCraftKey, on ? "1" : "");
        // Clears the cache so that a Blocked call in the same frame reads the new value.
        _blockFrame = -1;
    }

    // Whether a chest rides on a ship or cart, cached per instance.
    private static readonly Dictionary<int, bool> Vehicles = new(32);
    /// <summary>
    /// Keyed by instance id, and entries are never removed, so a chest is checked only once.
    /// </summary>
    public static bool IsVehicle(Container c)
    {
        if (!c) return false;
        var id = c.GetInstanceID();
        if (Vehicles.TryGetValue(id, out var known)) return known;
        return Vehicles[id] = c.GetComponentInParent<Ship>() || c.GetComponentInParent<Vagon>();
    }

    private static int _frame = -1;
    private static readonly List<Container> Near = new(16);
    private static bool _nearBuild, _totalsBuild;
    private static Vector3 _pos, _totalsPos;
    private static float _nearRange, _totalsRange;
    /// <summary>
    /// Returns a shared list that is rebuilt in place, so callers must not keep it or change it.
    /// </summary>
    public static List<Container> Nearby(Vector3 pos)
    {
        // A range set by PovChests comes first, then the build range or the crafting range.
        float range = _force > 0f ? _force : Build ? Net.Policy.BuildRange : Net.Policy.ChestRange;
        // The cached list is reused only when the frame, position, build mode and range all match.
        if (_frame == Time.frameCount && pos == _pos && _nearBuild == Build && range == _nearRange) return Near;
        _frame = Time.frameCount;
        _pos = pos;
        _nearBuild = Build;
        _nearRange = range;
        Near.Clear();
        float r2 = range * range;
        var p = Player.m_localPlayer;
        // When there is no local player, 0 is passed to the access check.
        var pid = p ? p.GetPlayerID() : 0L;
        // Walks the list backwards so that RemoveAt does not skip the next entry.
        for (int i = All.Count - 1; i >= 0; i--)
        {
            var c = All[i];
            if (!c) { All.RemoveAt(i); continue; }
            var z = View(c);
            if (!z || !z.IsValid() || c.GetInventory() == null) continue;
            if ((c.transform.position - pos).sqrMagnitude > r2) continue;
            // Not the player's to grab.
            if (!Access(c, pid)) continue;
            var zdo = z.GetZDO();
            if (zdo.GetString(NoCraftKey, "") == "1") continue;
            // Chests someone has open, or riding a vehicle, count only when we own them.
            if (!z.IsOwner() && (zdo.GetInt(ZDOVars.s_inUse) == 1 || IsVehicle(c))) continue;
            Near.Add(c);
        }
        return Near;
    }

    // Inventory's own hook: a total is recomputed at most once per mutation, however many tallies read it that frame.
    internal static void Changed(Inventory inv)
    {
        // Bumping Version makes CachedOwn rebuild its counts on its next call.
        Version++;
        // Resetting _totalsFrame makes the next Total call run again in the same frame instead of
        // returning early.
        if (Chests.TryGetValue(inv, out var s)) { s.WorldLevel = int.MinValue; _totalsFrame = -1; }
    }

    private static int _totalsFrame = -1;
    // Every tally path keeps the base game's own level gate: a stack below the world level is not counted.
    private static void Total(Player p)
    {
        var near = Nearby(Origin(p));
        // Nearby sets _frame, so two calls with the same key in one frame do the tallying only
        // once.
        if (_totalsFrame == _frame && _totalsPos == _pos && _totalsBuild == Build && _totalsRange == _nearRange) return;
        _totalsFrame = _frame;
        _totalsPos = _pos;
        _totalsBuild = Build;
        _totalsRange = _nearRange;
        // A change in the number of chests alone is enough to force a new sum.
        bool rebuild = SourcesNow.Count != near.Count;
        int level = Game.m_worldLevel;
        for (int n = 0; n < near.Count; n++)
        {
            var inv = near[n].GetInventory();
            var s = Chests.GetOrCreateValue(inv);
            if (n == SourcesNow.Count) SourcesNow.Add(s);
            else if (SourcesNow[n] != s) { SourcesNow[n] = s; rebuild = true; }
            // A chest whose tally is current is reused without scanning its items.
            if (s.WorldLevel == level) continue;
            rebuild = true;
            ClearCounts(s.Counts);
            var items = inv.GetAllItems();
            for (int i = 0; i < items.Count; i++)
            {
                var it = items[i];
                if (it.m_worldLevel < level) continue;
                var n2 = CountsFor(s.Counts, it.m_shared.m_name);
                n2[0] += it.m_stack;
                // For example, a quality-3 stack of 5 adds 5 to index 0 and 5 to index 3. Quality
                // 0 or 8 and above adds to index 0 only.
                if (it.m_quality > 0 && it.m_quality < n2.Length) n2[it.m_quality] += it.m_stack;
            }
            s.WorldLevel = level;
        }
        if (!rebuild) return;
        // Drops the tallies of chests that are no longer near.
        if (SourcesNow.Count > near.Count) SourcesNow.RemoveRange(near.Count, SourcesNow.Count - near.Count);
        // Sends the old arrays back to the pool before summing again, so the arrays are reused.
        ClearCounts(Totals);
        foreach (var s in SourcesNow)
        {
            foreach (var kv in s.Counts)
            {
                var dst = CountsFor(Totals, kv.Key);
                for (int n = 0; n < dst.Length; n++) dst[n] += kv.Value[n];
            }
        }
    }

    private static int[] CountsFor(Dictionary<string, int[]> counts, string name)
    {
        if (!counts.TryGetValue(name, out var arr))
        {
            // The arrays have length 8, which holds the sum plus qualities 1 to 7.
            arr = Pool.Count > 0 ? Pool.Pop() : new int[8];
            counts[name] = arr;
        }
        return arr;
    }

    /// <summary>
    /// Each array is zeroed and pushed back to Pool, so it must not be read afterwards.
    /// </summary>
    private static void ClearCounts(Dictionary<string, int[]> counts)
    {
        foreach (var arr in counts.Values)
        {
            Array.Clear(arr, 0, arr.Length);
            Pool.Push(arr);
        }
        counts.Clear();
    }

    /// <summary>
    /// A quality of -1 matches any quality. Stacks below the world level are skipped.
    /// </summary>
    public static int Own(Inventory inv, string name, int quality = -1)
    {
        var items = inv.GetAllItems();
        int level = Game.m_worldLevel;
        int total = 0;
        for (int i = 0; i < items.Count; i++)
        {
            var it = items[i];
            if (it.m_shared.m_name != name) continue;
            if (quality >= 0 && it.m_quality != quality) continue;
            if (it.m_worldLevel < level) continue;
            total += it.m_stack;
        }
        return total;
    }

    /// <summary>
    /// Any-quality lookup for the player's inventory, backed by the Mine cache.
    /// </summary>
    private static int CachedOwn(Inventory inv, string name)
    {
        int level = Game.m_worldLevel;
        if (!ReferenceEquals(inv, _mineInv) || _mineVersion != Version || _mineLevel != level)
        {
            _mineInv = inv;
            _mineVersion = Version;
            _mineLevel = level;
            Mine.Clear();
            var items = inv.GetAllItems();
            for (int i = 0; i < items.Count; i++)
            {
                var it = items[i];
                if (it.m_worldLevel < level) continue;
                Mine.TryGetValue(it.m_shared.m_name, out var have);
                Mine[it.m_shared.m_name] = have + it.m_stack;
            }
        }
        return Mine.TryGetValue(name, out var n) ? n : 0;
    }

    /// <summary>
    /// Returns null when backpacks are off or empty, when the mod is inactive, or in build mode
    /// while BuildOn is false.
    /// </summary>
    public static Inventory Pack(Player p)
    {
        if (!Mods.Backpacks.On || !Plugin.BackpackCraft.Value || !Plugin.Active || Build && !BuildOn) return null;
        var inv = Mods.Backpacks.Inventory(p);
        if (inv == null || inv.GetAllItems().Count <= 0) return null;
        return inv;
    }

    /// <summary>
    /// Example: 4 in the inventory, 2 in the pack and Totals index 0 of 10 gives 16. A quality of 8
    /// or more adds nothing from chests.
    /// </summary>
    public static int Count(Player p, string name, int quality = -1)
    {
        int have = quality < 0 ? CachedOwn(p.GetInventory(), name) : Own(p.GetInventory(), name, quality);
        var pack = Pack(p);
        if (pack != null) have += Own(pack, name, quality);
        if (!On)
        {
            if (CraftyWins) return have + Mods.CraftyBoxes.Count(p, name);
            // Pov's chests are counted only for any-quality queries.
            if (PovWins && quality < 0) return have + PovChests(p, name);
            return have;
        }
        Total(p);
        if (!Totals.TryGetValue(name, out var counts)) return have;
        if (quality < 0) return have + counts[0];
        if (quality >= counts.Length) return have;
        return have + counts[quality];
    }

    /// <summary>
    /// Unlike FromChests, this returns 0 when On is false and does not fall back to another mod.
    /// </summary>
    public static int OwnChests(Player p, string name)
    {
        if (!On) return 0;
        Total(p);
        return Totals.TryGetValue(name, out var counts) ? counts[0] : 0;
    }

    private static int PovChests(Player p, string name)
    {
        if (!PovWins) return 0;
        if (Mods.Pov.HasStock)
        {
            int stock = Mods.Pov.StockOf(p, name);
            // The result excludes what the player carries and is floored at 0; for example, a
            // stock of 12 with 5 carried gives 7.
            if (stock >= 0) return Mathf.Max(0, stock - p.GetInventory().CountItems(name, -1, true));
            // A negative stock while Pov still reports stock means 0, and the local scan is
            // skipped.
            if (Mods.Pov.HasStock) return 0;
        }
        if (Mods.Pov.ChestsLocked) return 0;
        float reach = Mods.Pov.ChestReach;
        // float.MaxValue means Pov gave no reach, so the policy range is used instead.
        _force = reach < float.MaxValue ? reach : Build ? Net.Policy.BuildRange : Net.Policy.ChestRange;
        try
        {
            Total(p);
            return Totals.TryGetValue(name, out var counts) ? counts[0] : 0;
        }
        finally
        {
            // Resetting _force makes later Nearby calls use the normal range again, and the cache
            // key changes with it.
            _force = 0f;
        }
    }

    public static int FromChests(Player p, string name)
    {
        if (!On)
        {
            if (CraftyWins) return Mods.CraftyBoxes.Count(p, name);
            return PovWins ? PovChests(p, name) : 0;
        }
        Total(p);
        return Totals.TryGetValue(name, out var counts) ? counts[0] : 0;
    }

    /// <summary>
    /// Fills parallel lists with the chests that hold at least one matching item and each chest's
    /// any-quality count.
    /// </summary>
    public static void Sources(Player p, string name, List<Container> chests, List<int> counts)
    {
        chests.Clear();
        counts.Clear();
        if (!On) return;
        var near = Nearby(Origin(p));
        for (int i = 0; i < near.Count; i++)
        {
            int n = Own(near[i].GetInventory(), name);
            if (n <= 0) continue;
            chests.Add(near[i]);
            counts.Add(n);
        }
    }

    public static bool Have(Player p, string name)
    {
        if (p.GetInventory().HaveItem(name, true)) return true;
        var pack = Pack(p);
        if (pack != null && Own(pack, name) > 0) return true;
        if (!On) return CraftyWins ? Mods.CraftyBoxes.Count(p, name) > 0 : PovWins && PovChests(p, name) > 0;
        Total(p);
        return Totals.TryGetValue(name, out var counts) && counts[0] > 0;
    }

    /// <summary>
    /// Does not check On and does not clear into; matching items are appended.
    /// </summary>
    public static void Items(Player p, List<ItemDrop.ItemData> into)
    {
        var near = Nearby(Origin(p));
        for (int i = 0; i < near.Count; i++)
        {
            var items = near[i].GetInventory().GetAllItems();
            for (int j = 0; j < items.Count; j++)
            {
                var it = items[j];
                if (it.m_worldLevel >= Game.m_worldLevel) into.Add(it);
            }
        }
    }

    /// <summary>
    /// Takes in Nearby order. For example, asking for 10 from chests holding 4 and 8 takes 4 and
    /// then 6, and returns 10.
    /// </summary>
    public static int TakeByName(Player p, string name, int amount)
    {
        if (amount <= 0) return 0;
        int left = amount;
        var near = Nearby(Origin(p));
        for (int i = 0; i < near.Count && left > 0; i++)
        {
            var c = near[i];
            var inv = c.GetInventory();
            int take = Mathf.Min(Own(inv, name), left);
            if (take <= 0) continue;
            var z = View(c);
            // Ownership is claimed before the write, even when the chest is in use.
            if (!z.IsOwner()) z.ClaimOwnership();
            inv.RemoveItem(name, take, -1, true);
            left -= take;
        }
        // Forces a new tally only when something was actually taken.
        if (left != amount) _totalsFrame = -1;
        return amount - left;
    }

    /// <summary>
    /// Removes from the first chest that holds this exact item, capped at the item's stack, and
    /// returns the amount removed.
    /// </summary>
    public static int TakeExact(Player p, ItemDrop.ItemData item, int amount)
    {
        if (amount <= 0 || item == null) return 0;
        var near = Nearby(Origin(p));
        for (int i = 0; i < near.Count; i++)
        {
            var c = near[i];
            var inv = c.GetInventory();
            if (!inv.ContainsItem(item)) continue;
            var z = View(c);
            if (!z.IsOwner()) z.ClaimOwnership();
            int take = Mathf.Min(item.m_stack, amount);
            inv.RemoveItem(item, take);
            _totalsFrame = -1;
            return take;
        }
        return 0;
    }

    /// <summary>
    /// Returns the first stack at or above the world level, or null when On is false or nothing
    /// matches.
    /// </summary>
    public static ItemDrop.ItemData Sample(Player p, string name, int quality)
    {
        if (!On) return null;
        var near = Nearby(Origin(p));
        int level = Game.m_worldLevel;
        for (int i = 0; i < near.Count; i++)
        {
            var items = near[i].GetInventory().GetAllItems();
            for (int j = 0; j < items.Count; j++)
            {
                var it = items[j];
                if (it.m_shared.m_name != name) continue;
                if (quality >= 0 && it.m_quality != quality) continue;
                if (it.m_worldLevel >= level) return it;
            }
        }
        return null;
    }

    /// <summary>
    /// Spends from the inventory, then the pack, then chests, with chests only while On. Any
    /// shortfall is not reported.
    /// </summary>
    public static void Remove(Player p, string name, int amount, int quality)
    {
        var inv = p.GetInventory();
        int take = Mathf.Min(Own(inv, name, quality), amount);
        if (take > 0) inv.RemoveItem(name, take, quality, true);
        amount -= take;
        var pack = Pack(p);
        if (pack != null && amount > 0)
        {
            take = Mathf.Min(Own(pack, name, quality), amount);
            if (take > 0) pack.RemoveItem(name, take, quality, true);
            amount -= take;
        }
        if (amount <= 0 || !On) return;
        var near = Nearby(Origin(p));
        for (int i = 0; i < near.Count && amount > 0; i++)
        {
            var c = near[i];
            var chest = c.GetInventory();
            int n = Mathf.Min(Own(chest, name, quality), amount);
            if (n <= 0) continue;
            var z = View(c);
            if (!z.IsOwner()) z.ClaimOwnership();
            chest.RemoveItem(name, n, quality, true);
            amount -= n;
        }
        // Marks the totals stale after chest removals.
        _totalsFrame = -1;
    }
}

// Inventory.Changed is the game's own "contents moved" hook.
[HarmonyPatch(typeof(Inventory), nameof(Inventory.Changed))]
public static class StockVersionPatch
{
    /// <summary>
    /// Every Inventory.Changed call reaches Stock.Changed through this patch.
    /// </summary>
    static void Postfix(Inventory __instance) => Stock.Changed(__instance);
}
