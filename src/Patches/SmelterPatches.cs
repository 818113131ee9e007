/*
 * Harmony patches that send the player's bare interactions with smelters, fireplaces and cooking
 * stations either to a station menu or to the chests in reach, plus a timed pass that feeds those
 * stations without any input. A press on a station meets the menu gate first: if the menu key is
 * held, the panel opens and the press is swallowed, and later presses are swallowed until GateTick
 * sees the panel closed and Use released. Otherwise ore is picked in the station's configured
 * order from the bag or a nearby chest. Fuel comes from a chest only when the player carries none.
 * Both are subject to per-item keep, cap and stop rules. Stations register themselves in static
 * lists on Awake or Start, and AutoTick walks those lists every 1.5 seconds. Items taken from
 * chests go in through the game's RPC_AddOre and RPC_AddFuel after one unit has been removed from
 * the chest.
 */
using System.Collections.Generic;
using HarmonyLib;
using LanlaNia.Core;
using LanlaNia.Inv;
using UnityEngine;

namespace LanlaNia.Patches
{
    // Smelters (furnace/bloomery/windmill), fires and cooking stations. Taking ore and refilling fuel look in
    // nearby chests too (a shared list), with the locks respected. Auto-fill is its own toggle.
    [HarmonyPatch]
    public static class SmelterPatches
    {
        /// <summary>
        /// Scratch buffer that SmelterPrefs.Ordered refills on each Pick call with ore prefab names
        /// in load order; it is shared by every call, so its contents only mean something inside
        /// one Pick.
        /// </summary>
        private static readonly List<string> Order = new List<string>(10);
        /// <summary>
        /// Unscaled time the panel was last opened; it starts at -10 so the 0.6 s settle check in
        /// GateTick is already past before any open.
        /// </summary>
        private static float _menuAt = -10f;
        /// <summary>
        /// When set, its value replaces the real key and gamepad check in MenuHeld.
        /// </summary>
        public static bool? TestMenuHeld;
        /// <summary>
        /// Set when the panel opens. While it is set, Gated swallows every Use on a station, so the
        /// press that opened the menu, or a held Use, does not also add ore or fuel. Only GateTick
        /// clears it.
        /// </summary>
        private static bool _menuGate;
        /// <summary>
        /// Seconds left until the next auto pass, counted down by the frame delta in AutoTick.
        /// </summary>
        private static float _autoTimer;
        /// <summary>
        /// Shared empty result for Chests when the crafting pool is off, so no list is allocated
        /// per call; callers only read it.
        /// </summary>
        private static readonly List<Container> Empty = new List<Container>(0);
        /// <summary>
        /// Harmony field accessors for each station's private m_nview, the network view whose ZDO
        /// holds the fuel and queue state.
        /// </summary>
        private static readonly AccessTools.FieldRef<Smelter, ZNetView> View = AccessTools.FieldRefAccess<Smelter, ZNetView>("m_nview");
        private static readonly AccessTools.FieldRef<Fireplace, ZNetView> FireView = AccessTools.FieldRefAccess<Fireplace, ZNetView>("m_nview");
        private static readonly AccessTools.FieldRef<CookingStation, ZNetView> CookView = AccessTools.FieldRefAccess<CookingStation, ZNetView>("m_nview");

        // ---- nearby chests, shared with the crafting pool ----

        public static Vector3 Center(Component s) { return s.transform.position + Vector3.up * 0.8f; }

        /// <summary>
        /// Returns the chests in reach of a point 0.8 above the station's pivot, or the shared
        /// empty list when Stock.CraftOn is off. Every chest lookup in this class goes through
        /// here, so that switch turns all of them off.
        /// </summary>
        public static List<Container> Chests(Component s)
        {
            return Stock.CraftOn ? Stock.Nearby(Center(s)) : Empty;
        }

        // The stock of a kind in reach, docked chests left out.
        public static int InChests(Component s, string shared)
        {
            List<Container> list = Chests(s);
            int n = 0;
            for (int i = 0; i < list.Count; i++)
            {
                // Chests for which Docks.Is holds add nothing to the count; FindInChests skips
                // them too.
                if (!Docks.Is(list[i])) n += Stock.Own(list[i].GetInventory(), shared);
            }

            return n;
        }

        // The first stack of a kind that is not in a locked slot.
        public static ItemDrop.ItemData Unlocked(Inventory inv, string shared)
        {
            List<ItemDrop.ItemData> all = inv.GetAllItems();
            for (int i = 0; i < all.Count; i++)
            {
                // Stacks are checked in GetAllItems order, and the grid position of each stack is
                // what Slots.LockedIn is asked about; null means no free stack of that name.
                if (all[i].m_shared.m_name == shared &&
                    !Slots.LockedIn(inv, all[i].m_gridPos.x, all[i].m_gridPos.y)) return all[i];
            }

            return null;
        }

        public static ItemDrop.ItemData FindInChests(Component s, string shared, out Container from)
        {
            List<Container> chests = Chests(s);
            // Stacks below the current world level are passed over, so a chest can hold the item
            // and still yield nothing.
            int lvl = Game.m_worldLevel;
            for (int c = 0; c < chests.Count; c++)
            {
                if (Docks.Is(chests[c])) continue;
                List<ItemDrop.ItemData> all = chests[c].GetInventory().GetAllItems();
                for (int i = 0; i < all.Count; i++)
                {
                    if (all[i].m_shared.m_name == shared && all[i].m_worldLevel >= lvl &&
                        !Slots.LockedIn(chests[c].GetInventory(), all[i].m_gridPos.x, all[i].m_gridPos.y))
                    {
                        // The first qualifying stack wins: chests are checked in the order Chests
                        // returns them, and stacks in GetAllItems order. from tells the caller
                        // which chest to take it out of.
                        from = chests[c];
                        return all[i];
                    }
                }
            }

            // Both outs are null when nothing qualifies, including when the chest list is empty.
            from = null;
            return null;
        }

        private static bool TakeOne(Container c, ItemDrop.ItemData item)
        {
            // Ownership of the chest's network object is claimed before the removal. A missing or
            // invalid view makes the take fail without touching the inventory.
            ZNetView nv = Stock.Nview(c);
            if (!nv || !nv.IsValid()) return false;
            if (!nv.IsOwner()) nv.ClaimOwnership();
            // Removes exactly one unit from that stack; callers invoke the station RPC only when
            // this returns true.
            return c.GetInventory().RemoveItem(item, 1);
        }

        // How many of a prefab are queued in a furnace.
        public static int Loaded(Smelter s, string prefabName)
        {
            // A destroyed or missing furnace, or one without a live network view, counts as 0
            // loaded.
            ZNetView nv = s ? View(s) : null;
            if (!nv || !nv.IsValid()) return 0;
            ZDO z = nv.GetZDO();
            // The queue lives in the ZDO as s_queued plus keys item0..item(n-1) holding prefab
            // names; e.g. queued 3 with item0 and item2 equal to prefabName gives 2.
            int n = z.GetInt(ZDOVars.s_queued, 0), loaded = 0;
            for (int i = 0; i < n; i++)
            {
                if (z.GetString("item" + i, "") == prefabName) loaded++;
            }

            return loaded;
        }

        // Stock of an item for the rules: the chests in reach.
        public static int Stocked(Component station, Player p, string shared)
        {
            // The player is accepted but not used: only chests in reach are counted, so ore in the
            // bag does not count toward keep or stop.
            return InChests(station, shared);
        }

        // Should this ore be skipped right now? Per-ore keep, cap and stop conditions. A rule without
        // conditions never blocks.
        private static bool OreBlocked(Smelter s, Player p, ItemDrop drop, string name, string shared)
        {
            // Each rule field acts as a threshold only when it is above 0.
            SmelterRule r = SmelterPrefs.RuleOf(s, name);
            if (!r.Any) return false;
            // Keep holds back the last units: with Keep 10, a chest stock of 10 blocks and a stock
            // of 11 lets one go.
            if (r.Keep > 0 && Stocked(s, p, shared) <= r.Keep) return true;
            int loaded = Loaded(s, name);
            // Cap counts ore of this prefab already queued: Cap 5 with 5 queued blocks.
            if (r.Cap > 0 && loaded >= r.Cap) return true;
            if (r.Stop > 0)
            {
                // Stop checks each conversion from this ore and adds its product's chest stock to
                // the ore already queued; e.g. Stop 50 with 45 bars in chests and 5 ore queued
                // blocks.
                for (int i = 0; i < s.m_conversion.Count; i++)
                {
                    Smelter.ItemConversion c = s.m_conversion[i];
                    if (c.m_from == drop && c.m_to &&
                        Stocked(s, p, c.m_to.m_itemData.m_shared.m_name) + loaded >= r.Stop) return true;
                }
            }

            return false;
        }

        private static bool FuelBlocked(Component station, Player p, ItemDrop fuel, float current)
        {
            // Fuel rules are looked up for the station by the fuel prefab name.
            SmelterRule r = SmelterPrefs.RuleOf(station, fuel.gameObject.name);
            if (!r.Any) return false;
            // Cap compares against the current fuel rounded up, so 4.2 fuel with Cap 5 counts as 5
            // and blocks. Keep works as it does for ore, on the chest stock of the fuel.
            return (r.Cap > 0 && Mathf.CeilToInt(current) >= r.Cap) ||
                   (r.Keep > 0 && Stocked(station, p, fuel.m_itemData.m_shared.m_name) <= r.Keep);
        }

        // Picks the next ore to load, in the station's ore order: from the bag (unlocked slots only, when bag is
        // set), else from a chest in reach. Only ore the furnace converts is taken.
        public static bool Pick(Smelter s, Player p, out ItemDrop.ItemData item, out Container from, bool bag = true)
        {
            item = null;
            from = null;
            // Names that are not enabled for this station, or that have no conversion on this
            // furnace, are skipped below.
            SmelterPrefs.Ordered(s, Order);
            for (int o = 0; o < Order.Count; o++)
            {
                if (!SmelterPrefs.Enabled(s, Order[o])) continue;
                ItemDrop drop = null;
                // Maps the ordered prefab name back to the furnace's own conversion input, which
                // supplies the shared name and is what the Stop rule matches against.
                for (int i = 0; i < s.m_conversion.Count; i++)
                {
                    ItemDrop f = s.m_conversion[i].m_from;
                    if (f && f.gameObject.name == Order[o])
                    {
                        drop = f;
                        break;
                    }
                }

                if (!drop) continue;
                string name = drop.m_itemData.m_shared.m_name;
                // A blocked ore does not end the search; the next ore in order is tried.
                if (OreBlocked(s, p, drop, Order[o], name)) continue;
                // The bag wins over chests for the same ore. With bag false, as in the auto pass,
                // only chests are searched.
                ItemDrop.ItemData b = bag ? Unlocked(p.GetInventory(), name) : null;
                if (b != null)
                {
                    item = b;
                    return true;
                }

                ItemDrop.ItemData c = FindInChests(s, name, out from);
                // A chest stack without a drop prefab is passed over, because adding ore needs the
                // prefab name for RPC_AddOre; the next ore is tried.
                if (c != null && c.m_dropPrefab != null)
                {
                    item = c;
                    return true;
                }
            }

            // False means no enabled, unblocked ore was found in the bag or in reach.
            return false;
        }

        // The station menu opens on a bound key, or the alt-keys button on a gamepad.
        public static bool MenuHeld
        {
            get
            {
                if (TestMenuHeld.HasValue) return TestMenuHeld.Value;
                // The keyboard uses the configured SmelterKey; with a gamepad active, the alt-keys
                // button stands in.
                return !Pad.On ? Plugin.Held(Plugin.SmelterKey.Value) : ZInput.GetButton("JoyAltKeys");
            }
        }

        // Shown on each station's usage text while the feature is on, so the menu is discoverable.
        private static string Hint()
        {
            // The shown combo follows the active input: gamepad players see pad labels, keyboard
            // players see the bound key plus Use.
            string key = Pad.On
                ? Pad.LabelOf("JoyAltKeys") + " + " + Pad.LabelOf("JoyUse")
                : Plugin.KeyName(Plugin.SmelterKey.Value) + " + $KEY_Use";
            return Localization.instance.Localize("\n[<color=yellow><b>" + key + "</b></color>] " + Loc.SmelterHoverHint);
        }

        private static bool Gated(ref bool result)
        {
            // Returns true with result false while the gate is set, which the prefixes turn into
            // skipping the game's method; otherwise result is left alone.
            if (!_menuGate) return false;
            result = false;
            return true;
        }

        // True while the held key should own the click: the panel was just opened, or the key is held.
        public static bool MenuBusy
        {
            get { return Plugin.Active && Plugin.SmelterMenu.Value && (_menuGate || MenuHeld); }
        }

        /// <summary>
        /// Runs at the start of each AutoTick. E.g. with the panel opened at 10.0, the gate still
        /// holds at 10.5; at 10.7, with the panel closed and no Use held, it clears.
        /// </summary>
        private static void GateTick()
        {
            // Closed by any path (including Escape, which never reaches Use): settle after the hold so holding
            // Use on the station works again once the panel is gone.
            if (_menuGate && !SmelterView.IsOpen && Time.unscaledTime - _menuAt > 0.6f &&
                !ZInput.GetButton("Use") && !ZInput.GetButton("JoyUse")) _menuGate = false;
        }

        private static bool OpenMenu(Component station, ref bool result)
        {
            // Does nothing unless the feature is on, the key is held and the panel object exists;
            // false lets the caller go on with fuel or ore.
            if (!Plugin.SmelterMenu.Value || !MenuHeld || InventoryGuiPatches.Smelters == null) return false;
            Smelter s = station as Smelter;
            // Each station type has its own Open overload, so the component is narrowed to its
            // concrete type.
            if (s != null) InventoryGuiPatches.Smelters.Open(s);
            else
            {
                Fireplace f = station as Fireplace;
                if (f != null) InventoryGuiPatches.Smelters.Open(f);
                else
                {
                    CookingStation cs = station as CookingStation;
                    if (cs != null) InventoryGuiPatches.Smelters.Open(cs);
                }
            }

            // Stamping the time and setting the gate keeps the same held Use from reaching the
            // station again until GateTick releases it. result false tells the game the
            // interaction added nothing.
            _menuAt = Time.unscaledTime;
            _menuGate = true;
            result = false;
            return true;
        }

        // Shared fuel path: carried fuel is left to the game; otherwise one is taken from a chest in reach.
        private static bool TryFuel(Component station, ItemDrop fuel, float current, float max,
            ZNetView nv, Humanoid user, string rpc, string addedMsg, ref bool result)
        {
            // Returns true when it handled the press (with result set) and false to let the game's
            // own method run.
            Player p = Player.m_localPlayer;
            if (!Plugin.Smelters.Value || !fuel || !p || !nv || !nv.IsValid()) return false;
            string sh = fuel.m_itemData.m_shared.m_name;
            // Carried fuel, a disabled fuel or a rule block all fall back to the game's method.
            if (p.GetInventory().HaveItem(sh) ||
                !SmelterPrefs.Enabled(station, fuel.gameObject.name) ||
                FuelBlocked(station, p, fuel, current)) return false;
            ItemDrop.ItemData item = FindInChests(station, sh, out Container from);
            if (item == null) return false;
            // Fullness is checked only once a chest has fuel, with the level rounded up: 9.2 of a
            // max of 10 counts as 10 and is full.
            if (Mathf.CeilToInt(current) >= max)
            {
                user.Message(MessageHud.MessageType.Center, "$msg_itsfull");
                result = false;
                return true;
            }

            // A failed take still consumes the press, with result false and no RPC.
            if (!TakeOne(from, item))
            {
                result = false;
                return true;
            }

            // The fireplace text is a localization template filled with the localized item name;
            // other stations get the added text followed by the shared name token.
            user.Message(MessageHud.MessageType.Center,
                addedMsg == "$msg_fireadding" ? Localization.instance.Localize(addedMsg, Localization.instance.Localize(sh)) : addedMsg + " " + sh);
            // The station RPC adds the fuel itself, and runs only after one unit has left the
            // chest.
            nv.InvokeRPC(rpc);
            result = true;
            return true;
        }

        // Empty a station of one prefab: the fuel or the queued items come off the ZDO (the caller takes
        // ownership) and are dropped as stacks at the output side.
        public static int Eject(Component station, string prefab, bool fuel)
        {
            Smelter s = station as Smelter;
            Fireplace f = station as Fireplace;
            CookingStation cs = station as CookingStation;
            // Picks the network view matching the concrete station type; any other component gets
            // none and the call returns 0.
            ZNetView nv = s != null ? View(s)
                : f != null ? FireView(f)
                : cs != null ? CookView(cs) : null;
            ZNetScene scene = ZNetScene.instance;
            if (!nv || !nv.IsValid() || !scene) return 0;
            GameObject prefabObj = scene.GetPrefab(prefab);
            ItemDrop drop = prefabObj ? prefabObj.GetComponent<ItemDrop>() : null;
            if (!drop) return 0;
            // Ownership is claimed here, before any ZDO write.
            if (!nv.IsOwner()) nv.ClaimOwnership();
            ZDO z = nv.GetZDO();
            int count = 0;
            if (fuel)
            {
                // Only whole units come out: 3.7 fuel ejects 3 and leaves 0.7; below 1, nothing is
                // ejected.
                float cur = z.GetFloat(ZDOVars.s_fuel, 0f);
                count = Mathf.FloorToInt(cur);
                if (count <= 0) return 0;
                z.Set(ZDOVars.s_fuel, cur - count);
            }
            else
            {
                // Rebuilds the queue without this prefab: [A,B,A,C] ejecting A counts 2, keeps
                // [B,C], and rewrites item0..item3 as B, C, empty, empty with s_queued 2.
                int n = z.GetInt(ZDOVars.s_queued, 0);
                List<string> keep = new List<string>(n);
                for (int i = 0; i < n; i++)
                {
                    string k = z.GetString("item" + i, "");
                    if (k == prefab) { count++; continue; }
                    keep.Add(k);
                }

                if (count == 0) return 0;
                // When the item at the head of the queue is removed, the bake timer is reset so
                // the new head starts from zero.
                if (z.GetString("item0", "") == prefab) z.Set(ZDOVars.s_bakeTimer, 0f);
                for (int i = 0; i < n; i++) z.Set("item" + i, i < keep.Count ? keep[i] : "");
                z.Set(ZDOVars.s_queued, keep.Count);
            }

            // Drops appear at a smelter's output point, or 1 above the pivot for stations without
            // one.
            Vector3 at = s != null && s.m_outputPoint ? s.m_outputPoint.position : station.transform.position + Vector3.up;
            // Drops are split into full stacks: 120 with a max stack of 50 spawns 50, 50 and 20. A
            // max below 1 is treated as 1 so the loop ends.
            int max = Mathf.Max(1, drop.m_itemData.m_shared.m_maxStackSize);
            int left = count;
            while (left > 0)
            {
                int take = Mathf.Min(left, max);
                // A small random offset keeps the stacks from spawning inside each other.
                GameObject go = Object.Instantiate(prefabObj, at + Random.insideUnitSphere * 0.15f,
                    Quaternion.identity);
                go.GetComponent<ItemDrop>().SetStack(take);
                left -= take;
            }

            // The number of units removed from the ZDO, or 0 when nothing matched.
            return count;
        }

        // ---- auto-fuel ----

        private static readonly List<Smelter> AutoSmelters = new List<Smelter>(16);
        /// <summary>
        /// Registries of stations, filled by the Awake and Start postfixes below. Destroyed entries
        /// are pruned during AutoTick, which walks the lists backward so RemoveAt skips nothing.
        /// </summary>
        private static readonly List<Fireplace> AutoFires = new List<Fireplace>(32);
        private static readonly List<CookingStation> AutoCooks = new List<CookingStation>(8);

        [HarmonyPostfix]
        [HarmonyPatch(typeof(Smelter), "Awake")]
        private static void SmelterAwake(Smelter __instance)
        {
            // Every smelter that wakes is registered, near or far; distance is only checked during
            // the pass.
            AutoSmelters.Add(__instance);
        }

        [HarmonyPostfix]
        [HarmonyPatch(typeof(Fireplace), "Start")]
        private static void FireStart(Fireplace __instance)
        {
            AutoFires.Add(__instance);
        }

        [HarmonyPostfix]
        [HarmonyPatch(typeof(CookingStation), "Awake")]
        private static void CookAwake(CookingStation __instance)
        {
            AutoCooks.Add(__instance);
        }

        // One of a kind from the chests in reach.
        private static bool Supply(Component station, Player p, string shared, out ItemDrop.ItemData item, out Container from)
        {
            from = null;
            // The player is not used: only chests are searched, and a false result leaves item
            // null.
            item = FindInChests(station, shared, out from);
            return item != null;
        }

        // Take out of the chest it was found in, or out of the bag when no chest is given.
        private static bool Draw(Player p, Container from, ItemDrop.ItemData item)
        {
            // A null from means the item came from the bag.
            return from != null ? TakeOne(from, item) : p.GetInventory().RemoveItem(item, 1);
        }

        // Adds one fuel from a chest in reach while the station has room and its rules allow it.
        private static bool AutoFuel(Component station, ItemDrop fuelItem, ZNetView nv, float max, Player p)
        {
            if (!Plugin.Smelters.Value || !fuelItem || !nv || !nv.IsValid() ||
                !SmelterPrefs.Enabled(station, fuelItem.gameObject.name)) return false;
            float cur = nv.GetZDO().GetFloat(ZDOVars.s_fuel, 0f);
            // Fuel is added only when a whole unit fits: with a max of 10, 9.0 takes one more and
            // 9.5 does not.
            if (cur > max - 1f || FuelBlocked(station, p, fuelItem, cur)) return false;
            if (!Supply(station, p, fuelItem.m_itemData.m_shared.m_name, out ItemDrop.ItemData item, out Container from) ||
                !Draw(p, from, item)) return false;
            // Adds one unit per call; a later pass may add another.
            nv.InvokeRPC("RPC_AddFuel");
            return true;
        }

        private static bool AutoSmelter(Smelter s, Player p)
        {
            ZNetView nv = View(s);
            if (!nv || !nv.IsValid()) return false;
            // Fuel is tried first and its outcome is kept, so a fueled smelter counts as one load
            // even when no ore goes in.
            bool fuel = AutoFuel(s, s.m_fuelItem, nv, s.m_maxFuel, p);
            // Ore is added only when smelter support is on, the queue is below m_maxOre, and Pick
            // finds a chest stack (the bag is excluded).
            if (!Plugin.Smelters.Value || nv.GetZDO().GetInt(ZDOVars.s_queued, 0) >= s.m_maxOre ||
                !Pick(s, p, out ItemDrop.ItemData item, out Container from, false) ||
                item.m_dropPrefab == null) return fuel;
            string prefabName = item.m_dropPrefab.name;
            bool cheated = item.m_cheated;
            if (!Draw(p, from, item)) return fuel;
            nv.InvokeRPC("RPC_AddOre", prefabName, cheated);
            // True when anything was added, fuel or ore, which costs one from AutoTick's budget.
            return true;
        }

        public static void AutoTick(Player p, float dt)
        {
            // Runs before the early return, so the menu gate settles even when auto-fill is off or
            // the player is dead.
            GateTick();
            if (!Plugin.Active || !Plugin.Smelters.Value || !Plugin.SmelterAuto.Value ||
                !Net.Policy.CanSmelterAuto || !p || p.IsDead()) return;
            _autoTimer -= dt;
            if (_autoTimer > 0f) return;
            // Passes run every 1.5 s; at 60 fps (dt about 0.0167) that is about 90 frames.
            _autoTimer = 1.5f;
            Vector3 me = p.transform.position;
            // Budget shared across smelters, then fires, then cook stations. Each station that
            // took something costs one, so at most 12 stations are fed per pass.
            int loads = 12;
            for (int i = AutoSmelters.Count - 1; i >= 0; i--)
            {
                Smelter s = AutoSmelters[i];
                if (!s)
                {
                    AutoSmelters.RemoveAt(i);
                    continue;
                }

                // Once the budget is spent, the loop keeps going only to prune destroyed entries.
                if (loads <= 0) continue;
                // 1600 is 40 squared, so only stations within 40 units of the player are handled,
                // and only those that SmelterPrefs.Any reports as configured.
                if ((s.transform.position - me).sqrMagnitude < 1600f &&
                    SmelterPrefs.Any(s) && AutoSmelter(s, p))
                {
                    loads--;
                }
            }

            for (int i = AutoFires.Count - 1; i >= 0; i--)
            {
                Fireplace f = AutoFires[i];
                if (!f)
                {
                    AutoFires.RemoveAt(i);
                    continue;
                }

                if (loads <= 0) continue;
                // Fires that cannot be refilled, or that burn forever, are passed over.
                if (!f.m_canRefill || f.m_infiniteFuel) continue;
                if ((f.transform.position - me).sqrMagnitude < 1600f &&
                    SmelterPrefs.Any(f) && AutoFuel(f, f.m_fuelItem, FireView(f), f.m_maxFuel, p)) loads--;
            }

            for (int i = AutoCooks.Count - 1; i >= 0; i--)
            {
                CookingStation c = AutoCooks[i];
                if (!c)
                {
                    AutoCooks.RemoveAt(i);
                    continue;
                }

                if (loads <= 0) continue;
                // Cook stations that do not use fuel are passed over; cook stations only ever get
                // fuel here.
                if (!c.m_useFuel) continue;
                if ((c.transform.position - me).sqrMagnitude < 1600f &&
                    SmelterPrefs.Any(c) && AutoFuel(c, c.m_fuelItem, CookView(c), c.m_maxFuel, p)) loads--;
            }
        }

        // ---- menu redirect ----

        [HarmonyPostfix]
        [HarmonyPatch(typeof(Smelter), "OnHoverAddOre")]
        private static void HoverOre(ref string __result)
        {
            // Each station type's hover text gets the same Hint appended while the menu feature is
            // on.
            if (Plugin.Active && Plugin.SmelterMenu.Value) __result += Hint();
        }

        [HarmonyPostfix]
        [HarmonyPatch(typeof(Smelter), "OnHoverAddFuel")]
        private static void HoverFuel(ref string __result)
        {
            if (Plugin.Active && Plugin.SmelterMenu.Value) __result += Hint();
        }

        [HarmonyPostfix]
        [HarmonyPatch(typeof(Fireplace), "GetHoverText")]
        private static void HoverFire(Fireplace __instance, ref string __result)
        {
            // Fires get the hint only when they are refillable and the game produced hover text,
            // so an empty hover stays empty.
            if (Plugin.Active && Plugin.SmelterMenu.Value && __instance.m_canRefill && !__instance.m_infiniteFuel &&
                !string.IsNullOrEmpty(__result)) __result += Hint();
        }

        [HarmonyPostfix]
        [HarmonyPatch(typeof(CookingStation), "OnHoverFuelSwitch")]
        private static void HoverCook(ref string __result)
        {
            if (Plugin.Active && Plugin.SmelterMenu.Value) __result += Hint();
        }

        // The cooking station's fuel door is its own entry point, apart from the furnace's.
        [HarmonyPrefix]
        [HarmonyPatch(typeof(CookingStation), "OnAddFuelSwitch")]
        private static bool CookFuel(CookingStation __instance, Humanoid user, ItemDrop.ItemData item, ref bool __result)
        {
            Player p = Player.m_localPlayer;
            // Only bare interactions by the local player are handled; using a held item on the
            // station, or another user, goes to the game unchanged.
            if (!Plugin.Active || item != null || !p || user != p || !__instance.m_useFuel || !__instance.m_fuelItem)
                return true;
            // The gate is checked before the menu key so that the press which opened the panel is
            // swallowed, and chest fuel comes last.
            if (Gated(ref __result)) return false;
            if (OpenMenu(__instance, ref __result)) return false;
            ZNetView nv = CookView(__instance);
            if (nv && nv.IsValid() && TryFuel(__instance, __instance.m_fuelItem, nv.GetZDO().GetFloat(ZDOVars.s_fuel, 0f),
                    __instance.m_maxFuel, nv, user, "RPC_AddFuel", "$msg_added", ref __result)) return false;
            return true;
        }

        [HarmonyPrefix]
        [HarmonyPatch(typeof(Smelter), "OnAddOre")]
        private static bool OnAddOre(Smelter __instance, Humanoid user, ref ItemDrop.ItemData item, ref bool __result)
        {
            Player p = Player.m_localPlayer;
            if (!Plugin.Active || item != null || !p || user != p) return true;
            if (Gated(ref __result)) return false;
            if (OpenMenu(__instance, ref __result)) return false;
            // With smelter support off, or no rules for this furnace, the game's own ore handling
            // runs.
            if (!Plugin.Smelters.Value || !SmelterPrefs.Any(__instance)) return true;
            if (!Pick(__instance, p, out ItemDrop.ItemData pick, out Container from, true)) return true;
            // A bag pick is handed to the game's method by replacing item, so the game adds that
            // stack as if the player had used it.
            if (from == null)
            {
                item = pick;
                return true;
            }

            ZNetView nv = View(__instance);
            if (!nv || !nv.IsValid())
            {
                __result = false;
                return false;
            }

            // The chest path checks room itself because the game's method is skipped; a full queue
            // consumes the press and shows the game's full message.
            if (nv.GetZDO().GetInt(ZDOVars.s_queued, 0) >= __instance.m_maxOre)
            {
                user.Message(MessageHud.MessageType.Center, "$msg_itsfull");
                __result = false;
                return false;
            }

            // Name, cheated flag and shared name are read from the picked stack before one unit is
            // removed from it.
            string prefabName = pick.m_dropPrefab.name;
            bool cheated = pick.m_cheated;
            string sh = pick.m_shared.m_name;
            if (!TakeOne(from, pick))
            {
                __result = false;
                return false;
            }

            user.Message(MessageHud.MessageType.Center, "$msg_added " + sh);
            nv.InvokeRPC("RPC_AddOre", prefabName, cheated);
            __result = true;
            return false;
        }

        [HarmonyPrefix]
        [HarmonyPatch(typeof(Smelter), "OnAddFuel")]
        private static bool OnAddFuel(Smelter __instance, Humanoid user, ItemDrop.ItemData item, ref bool __result)
        {
            Player p = Player.m_localPlayer;
            // Same filter as for ore; a furnace without a fuel item is left to the game.
            if (!Plugin.Active || item != null || !p || user != p || !__instance.m_fuelItem) return true;
            if (Gated(ref __result)) return false;
            if (OpenMenu(__instance, ref __result)) return false;
            ZNetView nv = View(__instance);
            if (nv && nv.IsValid() && TryFuel(__instance, __instance.m_fuelItem, nv.GetZDO().GetFloat(ZDOVars.s_fuel, 0f),
                    __instance.m_maxFuel, nv, user, "RPC_AddFuel", "$msg_added", ref __result)) return false;
            return true;
        }

        [HarmonyPrefix]
        [HarmonyPatch(typeof(Fireplace), "Interact")]
        private static bool FireInteract(Fireplace __instance, Humanoid user, bool hold, ref bool __result)
        {
            Player p = Player.m_localPlayer;
            // A hold interaction passes to the game unchanged, so only taps open the menu or draw
            // fuel.
            if (!Plugin.Active || hold || !p || user != p || !__instance.m_canRefill || __instance.m_infiniteFuel ||
                !__instance.m_fuelItem) return true;
            if (Gated(ref __result)) return false;
            if (OpenMenu(__instance, ref __result)) return false;
            ZNetView nv = FireView(__instance);
            if (nv && nv.IsValid() && TryFuel(__instance, __instance.m_fuelItem, nv.GetZDO().GetFloat(ZDOVars.s_fuel, 0f),
                    __instance.m_maxFuel, nv, user, "RPC_AddFuel", "$msg_fireadding", ref __result)) return false;
            return true;
        }
    }

    // While the station panel is open, the mouse stays free: the game's own mouse-capture pass is skipped.
    [HarmonyPatch(typeof(GameCamera), "UpdateMouseCapture")]
    public static class SmelterCursorPatch
    {
        /// <summary>
        /// Skipping the game's capture pass keeps it from locking the cursor; instead the cursor is
        /// forced unlocked and visible while the panel is open.
        /// </summary>
        private static bool Prefix()
        {
            if (!SmelterView.IsOpen) return true;
            ZCursor.LockState = CursorLockMode.None;
            ZCursor.Show();
            return false;
        }
    }
}
