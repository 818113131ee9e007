using System;
using System.Collections.Generic;
using System.Text;
using HarmonyLib;
using TalmeVik.API;
using UnityEngine;
using UnityEngine.UI;

namespace LanlaNia.Inv
{
    /// <summary>
    /// A window of cells, one for every slot another mod created through TalmeVik.API.CustomSlots.
    /// The mod decides what may go into a cell; this keeps the items and their worn effects.
    /// </summary>
    public static class CustomStore
    {
        /// <summary>
        /// Key under which the window's items are saved in the character's custom data, as a base64
        /// ZPackage.
        /// </summary>
        public const string DataKey = "talmevik.cslots";
        /// <summary>
        /// Key under which the slot-to-cell map is saved, as "key=cell" pairs joined by ';'.
        /// </summary>
        public const string MapKey = "talmevik.cmap";
        public const int Cols = 8;
        /// <summary>
        /// Cols times the window's height of 2 rows; cell c sits at x = c % Cols, y = c / Cols, so
        /// cell 11 is at (3, 1).
        /// </summary>
        public const int Capacity = 16;

        public static Inventory Inv { get; private set; }
        public static int Version { get; private set; }
        public static bool Has => Defs.Count > 0 || LinkedAll.Count > 0;

        /// <summary>
        /// The linked slots that are visible right now. Built and checked once a frame.
        /// </summary>
        public static List<SlotDef> LinkedShown
        {
            get
            {
                // A frame number of -1, set by Resync and Clear, forces a rebuild on the next
                // read.
                int f = Time.frameCount;
                if (f == _linkedFrame) return LinkedList;
                _linkedFrame = f;
                LinkedList.Clear();
                for (int i = 0; i < LinkedAll.Count; i++)
                {
                    SlotDef d = LinkedAll[i];
                    bool v = true;
                    // A failing Visible callback leaves the slot shown rather than hiding it.
                    try { v = d.Visible == null || d.Visible(); }
                    catch (Exception e) { Plugin.Log.LogWarning("slot " + d.Key + " Visible: " + e.Message); }
                    // A slot in a row a mod already draws is left out.
                    if (v && !Mods.PovGear.DrawsSlot(d)) LinkedList.Add(d);
                }
                return LinkedList;
            }
        }

        /// <summary>
        /// The slots that have a cell and are visible right now. Cached for one frame, because
        /// Visible is a mod's own callback and is asked for often.
        /// </summary>
        public static List<SlotDef> Shown
        {
            get
            {
                int f = Time.frameCount;
                if (f == _shownFrame) return ShownList;
                _shownFrame = f;
                ShownList.Clear();
                for (int i = 0; i < Defs.Count; i++)
                {
                    SlotDef d = Defs[i];
                    if (!Map.ContainsKey(d.Key)) continue;
                    bool v = true;
                    try { v = d.Visible == null || d.Visible(); }
                    catch (Exception e) { Plugin.Log.LogWarning("slot " + d.Key + " Visible: " + e.Message); }
                    if (v) ShownList.Add(d);
                }
                return ShownList;
            }
        }

        /// <summary>
        /// The mod has gone. Its item is taken out of the cell and put back in the bag.
        /// </summary>
        public static void Retire(SlotDef d)
        {
            Player p = Player.m_localPlayer;
            int c = CellOf(d);
            // A slot with no mapped cell has nothing to give back; its map entry stays.
            if (Inv == null || c < 0) return;
            ItemDrop.ItemData it = Inv.GetItemAt(c % Cols, c / Cols);
            if (it != null && p)
            {
                // Guards against OnChanged running Sync while the item is being moved here.
                _busy = true;
                try
                {
                    Leave(p, d, it, false);
                    // Clearing Last first keeps a later Sync from running the leave step for this
                    // item a second time.
                    Last[c] = null;
                    Inv.RemoveItem(it);
                    // What the bag cannot hold is dropped at the player's feet, so the item is
                    // never lost.
                    if (!p.GetInventory().AddItem(it)) ItemDrop.DropItem(it, it.m_stack, p.transform.position + Vector3.up, p.transform.rotation);
                }
                finally { _busy = false; }
            }
            // Removing the entry frees the cell for FreeCell.
            Map.Remove(d.Key);
        }

        /// <summary>
        /// Reads the slots anyone registered.
        /// </summary>
        public static void Resync()
        {
            Defs.Clear();
            LinkedAll.Clear();
            // EPI has its own inventory screen, so no slots are taken over while it owns it.
            SlotDef[] reg = Mods.Epi.Owns ? new SlotDef[0] : CustomSlots.Snapshot();
            string native = Plugin.EpiNativeSlots.Value;
            for (int i = 0; i < reg.Length; i++)
            {
                if (reg[i].Mode == SlotMode.Linked)
                {
                    // AzuEPI keeps its own slot in its own window.
                    if (reg[i].Owner == "Azumatt.AzuExtendedPlayerInventory" && IsNative(native, reg[i].Id)) continue;
                    LinkedAll.Add(reg[i]);
                    continue;
                }
                Defs.Add(reg[i]);
            }
            // Both caches are reset because the lists they read from were rebuilt.
            _linkedFrame = -1;
            Assign();
            Version++;
            _shownFrame = -1;
        }

        /// <summary>
        /// An item a mod claims through one of its linked slots.
        /// </summary>
        public static bool Claimed(ItemDrop.ItemData item)
        {
            if (item == null) return false;
            // The belt is looked up only once ObjectDB exists; until then it stays null and every
            // accepted item counts as claimed.
            if (_plainBelt == null && (bool)ObjectDB.instance)
            {
                var prefab = ObjectDB.instance.GetItemPrefab("BeltStrength");
                _plainBelt = prefab ? prefab.GetComponent<ItemDrop>()?.m_itemData : null;
            }
            List<SlotDef> s = LinkedShown;
            for (int i = 0; i < s.Count; i++)
            {
                if (s[i].Accepts == null) continue;
                try
                {
                    // A slot that also accepts the plain strength belt accepts too much to count as a claim.
                    if (s[i].Accepts(item) && (_plainBelt == null || !s[i].Accepts(_plainBelt))) return true;
                }
                catch { /* ignore */ }
            }
            return false;
        }

        /// <summary>
        /// Whether AzuEPI already shows this slot itself: a built-in id whose slot is shown, or
        /// one named in the comma separated list.
        /// </summary>
        private static bool IsNative(string list, string id)
        {
            if (string.IsNullOrEmpty(id)) return false;
            // A built-in id decides on its own and the comma separated list is not read for it.
            for (int i = 0; i < BuiltIn.Length; i++)
                if (BuiltIn[i].Equals(id, StringComparison.OrdinalIgnoreCase))
                    return Slots.Shown(BuiltInSlot[i]) || (BuiltInSlot[i] == 12 && !Mods.Jewels.On);
            if (string.IsNullOrEmpty(list)) return false;
            foreach (string p in list.Split(','))
                if (p.Trim().Equals(id, StringComparison.OrdinalIgnoreCase)) return true;
            return false;
        }

        public static void Clear()
        {
            _plainBelt = null;
            Defs.Clear();
            LinkedAll.Clear();
            _linkedFrame = -1;
            // The saved map is kept, so slots get their old cells back on the next Resync.
            for (int i = 0; i < Capacity; i++) ByCell[i] = null;
            Version++;
            _shownFrame = -1;
        }

        /// <summary>
        /// Gives every slot its cell. A slot keeps the cell it had in the saved map.
        /// </summary>
        private static void Assign()
        {
            // Cells are handed out again from scratch, but Map stays, so a known key always lands
            // in its saved cell.
            for (int i = 0; i < Capacity; i++) ByCell[i] = null;
            for (int i = 0; i < Defs.Count; i++)
            {
                SlotDef d = Defs[i];
                int c;
                if (!Map.TryGetValue(d.Key, out c))
                {
                    c = FreeCell();
                    if (c < 0)
                    {
                        // The notice is said once.
                        if (_full) continue;
                        _full = true;
                        Plugin.Log.LogWarning("TalmeVik UI: the " + Capacity + " cells for mod slots are taken, " + d.Key + " is not shown.");
                        continue;
                    }
                    // A new slot's cell goes into Map at once, so it is saved and kept from now
                    // on.
                    Map[d.Key] = c;
                }
                ByCell[c] = d;
            }
        }

        private static int FreeCell()
        {
            for (int i = 0; i < Capacity; i++)
                if (ByCell[i] == null && !IsMapped(i)) return i;
            return -1;
        }

        private static bool IsMapped(int cell)
        {
            foreach (KeyValuePair<string, int> kv in Map) if (kv.Value == cell) return true;
            return false;
        }

        public static int CellOf(SlotDef d)
        {
            int c;
            return d != null && Map.TryGetValue(d.Key, out c) ? c : -1;
        }

        public static SlotDef DefAt(int x, int y)
        {
            int c = y * Cols + x;
            // Both x and c are checked, because an x past Cols would otherwise wrap into the next
            // row.
            return x < 0 || x >= Cols || c < 0 || c >= Capacity ? null : ByCell[c];
        }

        public static int IndexOf(SlotDef d) => Shown.IndexOf(d);

        public static ItemDrop.ItemData ItemOf(SlotDef d)
        {
            int c = CellOf(d);
            return Inv != null && c >= 0 ? Inv.GetItemAt(c % Cols, c / Cols) : null;
        }

        public static bool IsCustom(Inventory inv) => Inv != null && inv == Inv;

        // ---- container ----

        public static void Create()
        {
            if (Inv != null) return;
            // Two rows of Cols cells give exactly Capacity cells.
            Inv = new Inventory("VeltatiaCustom", null, Cols, 2);
            Inv.m_onChanged = OnChanged;
            // Nothing was in any cell before, so the first Sync sees every item as new.
            Array.Clear(Last, 0, Capacity);
        }

        public static void Forget()
        {
            Inv = null;
            // Everything tied to the old character is dropped before a fresh window is made.
            SlotTimer.Forget();
            Map.Clear();
            Array.Clear(Last, 0, Capacity);
            _full = false;
            Create(); Assign(); Version++; _shownFrame = -1;
        }

        /// <summary>
        /// Reads what the character had in the window, each item into its own cell.
        /// </summary>
        public static void Load(Player player)
        {
            // Forget gives an empty window and map, so nothing from a previous character carries
            // over.
            Forget();
            string map;
            if (player.m_customData.TryGetValue(MapKey, out map)) ParseMap(map);
            // Cells are assigned before the items are read, so Rescue can tell which saved
            // positions have a slot.
            Assign();

            string blob;
            if (player.m_customData.TryGetValue(DataKey, out blob) && blob.Length > 0)
            {
                try
                {
                    var pkg = new ZPackage(blob);
                    _busy = true;
                    // _busy keeps OnChanged from running Sync for each item as it is read.
                    Inv.Load(pkg);
                }
                catch (Exception e)
                {
                    Plugin.Log.LogWarning("TalmeVik UI: the saved mod slots could not be read: " + e.Message);
                }
                finally { _busy = false; }
            }
            Rescue(player);
            // Cleared again so that Sync below sees every loaded item as arriving and applies its
            // worn effect; fx is false, so no sound or visual plays on load.
            Array.Clear(Last, 0, Capacity);
            // With EPI owning the inventory, everything goes back into the bag.
            if (Mods.Epi.Owns) ReleaseAll(player);
            Sync(player, false);
        }

        /// <summary>
        /// An item whose saved position is outside the cells, or in one no slot has, is put into
        /// a free cell that takes it, and what does not fit goes into the bag.
        /// </summary>
        private static void Rescue(Player player)
        {
            List<ItemDrop.ItemData> all = Inv.GetAllItems();
            // Items are read into the window's own size, so a saved position can lie outside its
            // two rows.
            int h = Inv.GetHeight();
            List<ItemDrop.ItemData> bad = null;
            for (int i = 0; i < all.Count; i++)
            {
                Vector2i p = all[i].m_gridPos;
                if (p.x < 0 || p.y < 0 || p.x >= Cols || p.y >= h || DefAt(p.x, p.y) == null)
                {
                    if (bad == null) bad = new List<ItemDrop.ItemData>(2);
                    bad.Add(all[i]);
                }
            }
            if (bad == null) return;
            _busy = true;
            try
            {
                for (int i = 0; i < bad.Count; i++)
                {
                    ItemDrop.ItemData it = bad[i];
                    int free = -1;
                    // Only empty cells that have a slot and whose slot Allows the item are tried,
                    // first one wins.
                    for (int c = 0; c < Capacity && c < h * Cols; c++)
                    {
                        SlotDef d = ByCell[c];
                        if (d == null || Inv.GetItemAt(c % Cols, c / Cols) != null) continue;
                        bool ok;
                        // A throwing Allows counts as a refusal.
                        try { ok = d.Allows(it); } catch { ok = false; }
                        if (ok) { free = c; break; }
                    }
                    if (free >= 0) { it.m_gridPos = new Vector2i(free % Cols, free / Cols); continue; }
                    // The item leaves without the leave step, so no worn effect is removed for it.
                    it.m_equipped = false;
                    Inv.RemoveItem(it);
                    if (!player.GetInventory().AddItem(it)) ItemDrop.DropItem(it, it.m_stack, player.transform.position + Vector3.up, player.transform.rotation);
                }
            }
            finally { _busy = false; }
            Plugin.Log.LogInfo("TalmeVik UI: " + bad.Count + " item(s) of the mod slots were outside their cells and were put back.");
        }

        /// <summary>
        /// Everything in this window goes back into the bag.
        /// </summary>
        public static void ReleaseAll(Player player)
        {
            if (Inv == null || !player) return;
            // A copy, because RemoveItem changes the list that GetAllItems returns.
            var all = new List<ItemDrop.ItemData>(Inv.GetAllItems());
            if (all.Count == 0) return;
            _busy = true;
            try
            {
                for (int i = 0; i < all.Count; i++)
                {
                    var it = all[i];
                    var d = DefAt(it.m_gridPos.x, it.m_gridPos.y);
                    // Only an item in a cell with a slot runs the leave step; any other is just
                    // marked unequipped.
                    if (d != null) Leave(player, d, it, false); else it.m_equipped = false;
                    Inv.RemoveItem(it);
                    if (!player.GetInventory().AddItem(it)) ItemDrop.DropItem(it, it.m_stack, player.transform.position + Vector3.up, player.transform.rotation);
                }
            }
            finally { _busy = false; }
            Array.Clear(Last, 0, Capacity);
            Plugin.Log.LogInfo("TalmeVik UI: AzuEPI manages the inventory, " + all.Count + " item(s) from the mod slots went back into the bag.");
        }

        public static void BeforeSave(Player player)
        {
            if (Inv == null) return;
            // A character that never saved anything here and has an empty window writes no data;
            // its stale map is dropped.
            if (Inv.GetAllItems().Count == 0 && !player.m_customData.ContainsKey(DataKey))
            {
                player.m_customData.Remove(MapKey);
                return;
            }
            var pkg = new ZPackage();
            Inv.Save(pkg);
            // An empty window that was saved before is still written, so the old data is
            // overwritten rather than reloaded.
            player.m_customData[DataKey] = Convert.ToBase64String(pkg.GetArray());
            player.m_customData[MapKey] = FormatMap();
        }

        private static string FormatMap()
        {
            Sb.Length = 0;
            foreach (KeyValuePair<string, int> kv in Map)
            {
                if (Sb.Length > 0) Sb.Append(';');
                Sb.Append(kv.Key).Append('=').Append(kv.Value);
            }
            return Sb.ToString();
        }

        private static void ParseMap(string s)
        {
            Map.Clear();
            if (string.IsNullOrEmpty(s)) return;
            string[] parts = s.Split(';');
            for (int i = 0; i < parts.Length; i++)
            {
                // The last '=' splits, so a key may itself hold '='; entries without a key or with
                // a cell outside 0 to Capacity - 1 are skipped.
                int eq = parts[i].LastIndexOf('=');
                int cell;
                if (eq > 0 && int.TryParse(parts[i].Substring(eq + 1), out cell) && cell >= 0 && cell < Capacity)
                    Map[parts[i].Substring(0, eq)] = cell;
            }
        }

        // ---- change handling ----

        private static void OnChanged()
        {
            // Changes made by this class itself set _busy and are handled by their own code, not
            // here.
            if (_busy) return;
            Player p = Player.m_localPlayer;
            if ((bool)p) Sync(p, true);
        }

        /// <summary>
        /// Compares every cell with what it held before and runs what goes with the difference:
        /// the effect of leaving, then the effect of arriving.
        /// </summary>
        public static void Sync(Player player, bool fx)
        {
            if (Inv == null) return;
            _busy = true;
            try
            {
                for (int c = 0; c < Capacity; c++)
                {
                    ItemDrop.ItemData now = Inv.GetItemAt(c % Cols, c / Cols);
                    ItemDrop.ItemData old = Last[c];
                    // Same reference means no change, so callbacks and effects run only on a real
                    // difference.
                    if (now == old) continue;
                    // Last is updated even for a cell with no slot, so the item is not seen as new
                    // again later.
                    Last[c] = now;
                    SlotDef d = ByCell[c];
                    if (d == null) continue;
                    // Leaving runs before arriving, so an effect shared by the old and new item is
                    // removed and then added back.
                    if (old != null) Leave(player, d, old, fx);
                    if (now != null) Enter(player, d, now, fx);
                    Report(new SlotChange(d, old, now));
                }
            }
            finally { _busy = false; }
        }

        private static void Report(SlotChange change)
        {
            // A failing listener in another mod is logged and does not stop the loop in Sync.
            try { CustomSlots.Report(change); }
            catch (Exception e) { Plugin.Log.LogWarning("TalmeVik UI: slot callback failed: " + e.Message); }
        }

        private static void Enter(Player player, SlotDef d, ItemDrop.ItemData item, bool fx)
        {
            // Only WornMirror cells give worn effects; other modes just hold the item.
            if (d.Mode != SlotMode.WornMirror) return;
            item.m_equipped = true;
            StatusEffect se = item.m_shared.m_equipStatusEffect;
            if ((bool)se && (bool)player) Seman(player).AddStatusEffect(se, true);
            if (fx && (bool)player && item.m_shared.m_equipEffect != null)
                item.m_shared.m_equipEffect.Create(player.transform.position + Vector3.up, player.transform.rotation, null, 1f, -1, player.GetZDOID());
        }

        private static void Leave(Player player, SlotDef d, ItemDrop.ItemData item, bool fx)
        {
            if (d.Mode != SlotMode.WornMirror) return;
            item.m_equipped = false;
            if ((bool)player) WornEffects.Drop(player, item);
            if (fx && (bool)player && item.m_shared.m_unequipEffect != null)
                item.m_shared.m_unequipEffect.Create(player.transform.position + Vector3.up, player.transform.rotation, null, 1f, -1, player.GetZDOID());
        }

        /// <summary>
        /// Whether an item in a mirrored cell, other than the one given, carries this effect.
        /// </summary>
        public static bool Wears(StatusEffect se, ItemDrop.ItemData except)
        {
            if (Inv == null) return false;
            for (int c = 0; c < Capacity; c++)
            {
                SlotDef d = ByCell[c];
                if (d == null || d.Mode != SlotMode.WornMirror) continue;
                ItemDrop.ItemData it = Inv.GetItemAt(c % Cols, c / Cols);
                // The item given as except is skipped, so an effect can be kept while one of two
                // items carrying it leaves.
                if (it != null && it != except && it.m_shared.m_equipStatusEffect == se) return true;
            }
            return false;
        }

        /// <summary>
        /// Every mirrored item's effect is back, after the SEMan lost it. An effect already
        /// there is not added twice.
        /// </summary>
        public static void KeepEffects(SEMan seman)
        {
            // Empty window, nothing to put back.
            if (Inv == null || Inv.GetAllItems().Count == 0) return;
            for (int c = 0; c < Capacity; c++)
            {
                SlotDef d = ByCell[c];
                if (d == null || d.Mode != SlotMode.WornMirror) continue;
                StatusEffect se = Inv.GetItemAt(c % Cols, c / Cols)?.m_shared.m_equipStatusEffect;
                // Checked by name hash, so a reset that left the effect in place does not stack
                // it.
                if ((bool)se && !seman.HaveStatusEffect(se.NameHash())) seman.AddStatusEffect(se, false);
            }
        }

        /// <summary>
        /// What a use should put this item into: an empty cell that wants it first, else any
        /// cell that does, else none.
        /// </summary>
        public static SlotDef UseTarget(ItemDrop.ItemData item)
        {
            if (Inv == null || item == null || Defs.Count == 0) return null;
            List<SlotDef> shown = Shown;
            SlotDef full = null;
            for (int i = 0; i < shown.Count; i++)
            {
                SlotDef d = shown[i];
                if (!d.EquipOnUse) continue;
                // An Equip slot only ever takes items the game can equip.
                if (d.Mode == SlotMode.Equip && !item.IsEquipable()) continue;
                bool ok;
                try { ok = d.Allows(item); }
                catch (Exception e) { Plugin.Log.LogWarning("slot " + d.Key + " Accepts: " + e.Message); continue; }
                if (!ok) continue;
                // The first empty matching cell in the shown order wins; a full one is used only
                // when none is empty.
                if (ItemOf(d) == null) return d;
                if (full == null) full = d;
            }
            return full;
        }

        /// <summary>
        /// The worn effect of every item in a mirrored cell, put back after it was cleared.
        /// </summary>
        public static void Reapply(Player player)
        {
            if (Inv == null || !player) return;
            for (int c = 0; c < Capacity; c++)
            {
                SlotDef d = ByCell[c];
                ItemDrop.ItemData it = Inv.GetItemAt(c % Cols, c / Cols);
                if (d == null || it == null || d.Mode != SlotMode.WornMirror) continue;
                // Sets the flag even on items already marked, so the state after a clear matches
                // the cells.
                it.m_equipped = true;
                StatusEffect se = it.m_shared.m_equipStatusEffect;
                if ((bool)se) Seman(player).AddStatusEffect(se, true);
            }
        }

        /// <summary>
        /// Puts the item into the cell: what was in it goes back to the bag, and the item is taken
        /// from where it was first, so nothing is in two places at once. Returns false when the
        /// item cannot go there.
        /// </summary>
        public static bool Put(Player player, SlotDef d, ItemDrop.ItemData item)
        {
            int cell = CellOf(d);
            if (Inv == null || cell < 0 || !(bool)player) return false;
            Inventory pinv = player.GetInventory();
            int w = cell % Cols, h = cell / Cols;
            ItemDrop.ItemData prev = Inv.GetItemAt(w, h);
            // A null item means empty the cell; an empty cell counts as done.
            if (item == null) return prev == null || Eject(player, prev);
            if (!d.Allows(item)) return false;
            // The item must be in the bag or already in this window; anything else is refused.
            if (!pinv.ContainsItem(item) && !Inv.ContainsItem(item)) return false;
            if (prev == item) return true;

            if (!pinv.ContainsItem(item))
            {
                // An item moving between two cells of this window: the cell's old item goes to the
                // bag first.
                if (prev != null && !Eject(player, prev)) return false;
                Inv.RemoveItem(item);
                // If the cell refuses it, the item goes to any free cell of this window so it is
                // not lost.
                if (!Inv.AddItem(item, new Vector2i(w, h))) { Inv.AddItem(item); return false; }
                return true;
            }

            // From the bag.
            if (item.m_equipped)
            {
                // The queued equip action is removed before unequipping, so the game does not
                // re-equip it from the window.
                player.RemoveEquipAction(item);
                player.UnequipItem(item, false);
            }
            // Remember where it was: the item it pushes out goes back there.
            Vector2i from = item.m_gridPos;
            pinv.RemoveItem(item);
            if (prev != null)
            {
                Inv.RemoveItem(prev);
                // A position that is a fixed slot of the bag is not used for the pushed-out item;
                // the first main cell is tried instead.
                Vector2i back = Slots.Fixed(pinv, from.x, from.y) ? Slots.FindMain(pinv, false) : from;
                if (back.x < 0 || !pinv.AddItem(prev, back))
                {
                    // When even a free spot cannot be found, both items go back where they were
                    // and the move fails.
                    if (!pinv.AddItem(prev)) { Inv.AddItem(prev, new Vector2i(w, h)); pinv.AddItem(item, from); return false; }
                }
            }
            // If the cell refuses the item, it goes back to its old bag position.
            if (!Inv.AddItem(item, new Vector2i(w, h))) { pinv.AddItem(item, from); return false; }
            return true;
        }

        /// <summary>
        /// Takes the item out and puts it in the first free spot in the bag. If it does not fit
        /// there, it stays where it is and the player is told.
        /// </summary>
        public static bool Take(Player player, ItemDrop.ItemData item)
        {
            if (!(bool)player || item == null || Inv == null || !Inv.ContainsItem(item)) return false;
            if (Eject(player, item)) return true;
            player.Message(MessageHud.MessageType.Center, "$inventory_full");
            return false;
        }

        /// <summary>
        /// Moves the item from this window into a cell of the character's own grid, and only
        /// falls back to the bag when that cell is taken.
        /// </summary>
        public static bool TakeTo(Player player, ItemDrop.ItemData item, Vector2i to)
        {
            // Without a valid target cell this is a plain Take.
            if (to.x < 0 || !(bool)player || item == null || Inv == null || !Inv.ContainsItem(item)) return Take(player, item);
            Inventory pinv = player.GetInventory();
            if (pinv.GetItemAt(to.x, to.y) != null || Slots.Fixed(pinv, to.x, to.y)) return Take(player, item);
            Vector2i from = item.m_gridPos;
            Inv.RemoveItem(item);
            // The chosen cell is tried first, then any free one in the bag.
            if (pinv.AddItem(item, to) || pinv.AddItem(item)) return true;
            // Neither fitted, so the item goes back to the cell it left.
            Inv.AddItem(item, from);
            player.Message(MessageHud.MessageType.Center, "$inventory_full");
            return false;
        }

        /// <summary>The first free slot of the character's own grid, for taking something off.</summary>
        private static bool Eject(Player player, ItemDrop.ItemData item)
        {
            Inventory pinv = player.GetInventory();
            // Checked before removal, so a full bag leaves the item where it was.
            if (!pinv.CanAddItem(item, item.m_stack)) return false;
            Inv.RemoveItem(item);
            return pinv.AddItem(item);
        }

        /// <summary>
        /// Everything this window holds goes into the vanilla inventory before death, and what
        /// does not fit is dropped where the player died rather than lost.
        /// </summary>
        public static void BeforeDeath(Player player)
        {
            if (Inv == null) return;
            Temp.Clear();
            // A copy, because the loop removes items from the window.
            Temp.AddRange(Inv.GetAllItems());
            Inventory pinv = player.GetInventory();
            for (int i = 0; i < Temp.Count; i++)
            {
                ItemDrop.ItemData it = Temp[i];
                Inv.RemoveItem(it);
                // Items leave without the leave step; their worn effects are not removed here.
                if (it.m_equipped) it.m_equipped = false;
                if (!pinv.AddItem(it)) ItemDrop.DropItem(it, it.m_stack, player.transform.position + Vector3.up, player.transform.rotation);
            }
            Temp.Clear();
        }

        /// <summary>
        /// An item in a cell that no slot has any more goes back to the inventory, and map
        /// entries of slots that are gone are removed.
        /// </summary>
        public static void EvictDormant(Player player)
        {
            if (Inv == null || !player) return;
            Temp.Clear();
            for (int c = 0; c < Capacity; c++)
            {
                ItemDrop.ItemData it = Inv.GetItemAt(c % Cols, c / Cols);
                // Only cells that have no slot now are emptied; items in live cells stay.
                if (it != null && ByCell[c] == null) Temp.Add(it);
            }
            Inventory pinv = player.GetInventory();
            for (int i = 0; i < Temp.Count; i++)
            {
                ItemDrop.ItemData it = Temp[i];
                Inv.RemoveItem(it);
                it.m_equipped = false;
                if (!pinv.AddItem(it)) ItemDrop.DropItem(it, it.m_stack, player.transform.position + Vector3.up, player.transform.rotation);
            }
            if (Temp.Count > 0)
                Plugin.Log.LogInfo("TalmeVik UI: " + Temp.Count + " item(s) of mod slots that no longer exist went back to the inventory.");
            Temp.Clear();

            List<string> gone = new List<string>(4);
            foreach (KeyValuePair<string, int> kv in Map)
            {
                // An entry is removed when its cell has no slot, or a different one, so saved
                // cells of slots that are gone are given up here.
                if (ByCell[kv.Value] == null || ByCell[kv.Value].Key != kv.Key) gone.Add(kv.Key);
            }
            for (int i = 0; i < gone.Count; i++) Map.Remove(gone[i]);
        }

        private static readonly AccessTools.FieldRef<Humanoid, SEMan> Seman = AccessTools.FieldRefAccess<Humanoid, SEMan>("m_seman");
        private static readonly List<SlotDef> Defs = new List<SlotDef>(8);
        private static readonly List<SlotDef> LinkedAll = new List<SlotDef>(4);
        private static readonly List<SlotDef> LinkedList = new List<SlotDef>(4);
        private static int _linkedFrame = -1;
        private static readonly Dictionary<string, int> Map = new Dictionary<string, int>(8);
        private static readonly SlotDef[] ByCell = new SlotDef[Capacity];
        private static readonly ItemDrop.ItemData[] Last = new ItemDrop.ItemData[Capacity];
        private static readonly List<SlotDef> ShownList = new List<SlotDef>(8);
        private static readonly List<ItemDrop.ItemData> Temp = new List<ItemDrop.ItemData>(Capacity);
        private static readonly StringBuilder Sb = new StringBuilder(128);
        private static int _shownFrame = -1;
        /// <summary>
        /// The plain strength belt, the test for a slot that accepts too much.
        /// </summary>
        private static ItemDrop.ItemData _plainBelt;
        private static bool _busy;
        private static bool _full;

        private static readonly string[] BuiltIn = { "$item_wishbone", "$item_demister", "$azuepi_fingerslot", "Quiver", "Backpack", "Neck", "Finger", "Ring" };
        private static readonly int[] BuiltInSlot = { 7, 7, 12, 6, 8, 11, 12, 9 };
    }
}
