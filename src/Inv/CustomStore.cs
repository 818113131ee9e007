using BepInEx.Configuration;
using HarmonyLib;
using System;
using System.Collections.Generic;
using System.Text;
using UnityEngine;
namespace LanlaNia.Inv;

// Mod slots: every slot of the global catalogue gets a shared store and a cell in an
// 8x2 grid. Cells are assigned in order of registration and remembered per character.
public static class CustomStore
{
    /// <summary>
    /// DataKey and MapKey are keys in player.m_customData; renaming either orphans the saved slot
    /// contents and cell places of existing characters.
    /// </summary>
    public const string DataKey = "talmevik.cslots";
    public const string MapKey = "talmevik.cmap";
    public const int Cols = 8;
    /// <summary>
    /// Capacity must equal Cols times the height of 2 passed to Inventory in Create and Load. Cell
    /// c sits at x = c % Cols, y = c / Cols, so cell 11 is (3, 1).
    /// </summary>
    public const int Capacity = 16; // 8x2

    /// <summary>
    /// Reaches Humanoid's private m_seman so slot items can add status effects without going
    /// through the player's own equip path.
    /// </summary>
    private static readonly AccessTools.FieldRef<Humanoid, SEMan> Seman =
        AccessTools.FieldRefAccess<Humanoid, SEMan>("m_seman");

    public static Inventory Inv { get; private set; }

    /// <summary>
    /// Defs keeps catalogue snapshot order, and Assign hands free cells out in that order.
    /// </summary>
    static readonly List<TalmeVik.API.SlotDef> Defs = new List<TalmeVik.API.SlotDef>(8);
    // Linked slots: no grid rectangle, handed back on request.
    static readonly List<TalmeVik.API.SlotDef> LinkedAll = new List<TalmeVik.API.SlotDef>(4);
    static readonly List<TalmeVik.API.SlotDef> LinkedList = new List<TalmeVik.API.SlotDef>(4);
    /// <summary>
    /// -1 forces a rebuild on the first read; Resync and Clear reset it so a changed set shows up
    /// within the same frame.
    /// </summary>
    static int _linkedFrame = -1;

    public static bool Has => Defs.Count > 0 || LinkedAll.Count > 0;

    // Linked slots that are hidden or drawn by PovGear do not show. One pass per
    // frame, shared: the UI reads it many times from each slot.
    public static List<TalmeVik.API.SlotDef> LinkedShown
    {
        get
        {
            int f = Time.frameCount;
            // Every read in one frame gets the same list instance: callers must not modify it or
            // keep it past the frame.
            if (f == _linkedFrame) return LinkedList;
            _linkedFrame = f;
            LinkedList.Clear();
            for (int i = 0; i < LinkedAll.Count; i++)
            {
                TalmeVik.API.SlotDef d = LinkedAll[i];
                bool vis = true;
                // A throwing Visible callback leaves the slot visible; one faulty slot is logged,
                // not hidden.
                try { vis = d.Visible == null || d.Visible(); }
                catch (Exception e) { Plugin.Log.LogWarning("slot " + d.Key + " Visible: " + e.Message); }
                if (vis && !Mods.PovGear.DrawsSlot(d)) LinkedList.Add(d);
            }
            return LinkedList;
        }
    }
    // Changes whenever the set, the cells or the visibility change: the UI
    // caches its layout against this number.
    public static int Version { get; private set; }
    static readonly List<TalmeVik.API.SlotDef> ShownList = new List<TalmeVik.API.SlotDef>(8);
    static int _shownFrame = -1;

    // The slots the UI draws: those that have a cell and are not hidden right now.
    // One list per frame, shared with the other readers.
    public static List<TalmeVik.API.SlotDef> Shown
    {
        get
        {
            int f = Time.frameCount;
            if (f == _shownFrame) return ShownList;
            _shownFrame = f;
            ShownList.Clear();
            for (int i = 0; i < Defs.Count; i++)
            {
                TalmeVik.API.SlotDef d = Defs[i];
                // Slots that Assign left out for lack of a cell have no Cells entry and are never
                // drawn.
                if (!Cells.ContainsKey(d)) continue;
                bool vis = true;
                try { vis = d.Visible == null || d.Visible(); }
                catch (Exception e) { Plugin.Log.LogWarning("slot " + d.Key + " Visible: " + e.Message); }
                if (vis) ShownList.Add(d);
            }
            return ShownList;
        }
    }

    // storage key -> cell; saved under MapKey
    static readonly Dictionary<string, int> Map = new Dictionary<string, int>(8);
    // cell -> definition
    static readonly TalmeVik.API.SlotDef[] ByCell = new TalmeVik.API.SlotDef[Capacity];
    /// <summary>
    /// Item last seen in each cell. Sync compares against it by reference, so enter and leave fire
    /// only on a real change.
    /// </summary>
    static readonly ItemDrop.ItemData[] Last = new ItemDrop.ItemData[Capacity];

    // A slot that turned off Custom Store hands the place back; the item that was in it
    // goes to the bag on the spot.
    public static void Retire(TalmeVik.API.SlotDef d)
    {
        Player p = Player.m_localPlayer;
        int cell = CellOf(d);
        if (Inv == null || cell < 0) return;
        ItemDrop.ItemData it = Inv.GetItemAt(cell % Cols, cell / Cols);
        if (it != null && p)
        {
            // _busy keeps OnChanged from running Sync during the removal; Leave is called by hand
            // and Last cleared so no later Sync handles this item again.
            _busy = true;
            try
            {
                Leave(p, d, it, false);
                Last[cell] = null;
                Inv.RemoveItem(it);
                // With a full bag the item is dropped at the player instead of being lost.
                if (!p.GetInventory().AddItem(it))
                    ItemDrop.DropItem(it, it.m_stack, p.transform.position + Vector3.up, p.transform.rotation);
            }
            finally { _busy = false; }
        }
        // Dropping the map entry frees the cell; otherwise FreeCell would keep it reserved for
        // this slot.
        Map.Remove(StorageKey(d));
        Cells.Remove(d);
    }

    public static void Resync()
    {
        Defs.Clear();
        LinkedAll.Clear();
        // When Mods.Epi.Owns is set the catalogue is replaced by an empty array, so no mod slot
        // gets a cell or a linked place.
        TalmeVik.API.SlotDef[] all = Mods.Epi.Owns ? new TalmeVik.API.SlotDef[0] : TalmeVik.API.CustomSlots.Snapshot();
        // Things AzuEPI's native modded slots already own stay at the front:
        // handing one back would drop what the player put in it.
        string native = Plugin.EpiNativeSlots.Value;
        for (int i = 0; i < all.Length; i++)
        {
            TalmeVik.API.SlotDef d = all[i];
            if (d.Mode == TalmeVik.API.SlotMode.Linked || d.Mode == TalmeVik.API.SlotMode.Show)
            {
                // Such a slot stays out of LinkedAll, so it is never shown and never claims items.
                if (d.Owner == "Azumatt.AzuExtendedPlayerInventory" && IsNative(native, d.Id)) continue;
                LinkedAll.Add(d);
                continue;
            }
            Defs.Add(d);
        }
        // The frame caches are reset after the lists change so readers in this same frame do not
        // get stale lists; Version++ tells cached UI layouts to rebuild.
        _linkedFrame = -1;
        Assign();
        Version++;
        _shownFrame = -1;
    }

    static ItemDrop.ItemData _plainBelt;

    // Does this item fit a linked slot that is on. The original belt pays no notice:
    // only a non-stock claim takes it back.
    public static bool Claimed(ItemDrop.ItemData item)
    {
        if (item == null) return false;
        // The belt is looked up once ObjectDB exists and kept until Clear; before that every
        // accepting slot claims.
        if (_plainBelt == null && ObjectDB.instance)
        {
            GameObject g = ObjectDB.instance.GetItemPrefab("BeltStrength");
            _plainBelt = g ? g.GetComponent<ItemDrop>()?.m_itemData : null;
        }
        List<TalmeVik.API.SlotDef> l = LinkedShown;
        for (int i = 0; i < l.Count; i++)
        {
            if (l[i].Accepts == null) continue;
            try
            {
                // Only a slot that accepts the item but refuses the stock belt claims it. A
                // throwing Accepts counts as no claim.
                if (l[i].Accepts(item) && (_plainBelt == null || !l[i].Accepts(_plainBelt))) return true;
            }
            catch { }
        }
        return false;
    }

    /// <summary>
    /// BuiltIn and BuiltInSlot are parallel: entry i of one pairs with entry i of the other, so
    /// both arrays must change together.
    /// </summary>
    static readonly string[] BuiltIn = { "$item_wishbone", "$item_demister", "$azuepi_fingerslot", "Quiver", "Backpack", "Neck", "Finger", "Ring" };
    static readonly int[] BuiltInSlot = { 7, 7, 12, 6, 8, 11, 12, 9 };

    static bool IsNative(string list, string id)
    {
        if (string.IsNullOrEmpty(id)) return false;
        for (int i = 0; i < BuiltIn.Length; i++)
            if (string.Equals(BuiltIn[i], id, StringComparison.OrdinalIgnoreCase))
                return Slots.Shown(BuiltInSlot[i]) || (BuiltInSlot[i] == 12 && !Mods.Jewels.On);
        if (string.IsNullOrEmpty(list)) return false;
        // Comma-separated, each entry trimmed and compared ignoring case, so " cape ,Belt" matches
        // "belt".
        string[] parts = list.Split(',');
        for (int i = 0; i < parts.Length; i++)
            if (string.Equals(parts[i].Trim(), id, StringComparison.OrdinalIgnoreCase)) return true;
        return false;
    }

    public static void Clear()
    {
        _plainBelt = null;
        // Map is kept: saved places survive a Clear, only the live assignment goes.
        Cells.Clear();
        Defs.Clear();
        LinkedAll.Clear();
        _linkedFrame = -1;
        for (int i = 0; i < Capacity; i++) { ByCell[i] = null; }
        Version++;
        _shownFrame = -1;
    }

    /// <summary>
    /// Exactly the characters Encode rewrites. '/' separates owner and id and ';' separates map
    /// entries, so either inside a name would break ParseMap.
    /// </summary>
    static readonly char[] Escaped = { '%', '/', ';' };

    // Map keys are owner/id so two mods that both call a slot "Boots" keep separate
    // places.
    static string Encode(string part) => part.Replace("%", "%25").Replace("/", "%2F").Replace(";", "%3B");
    static string StorageKey(TalmeVik.API.SlotDef d)
    {
        // Names free of these characters use d.Key unchanged; otherwise owner "x;y" with id
        // "Boots" gives "x%3By/Boots".
        bool odd = d.Owner.IndexOfAny(Escaped) >= 0 || d.Id.IndexOfAny(Escaped) >= 0;
        return odd ? Encode(d.Owner) + "/" + Encode(d.Id) : d.Key;
    }

    // Known keys keep their place; unknown ones take the first cell nobody owns.
    // When every cell is taken the slot is left out and a warning is logged once.
    static void Assign()
    {
        // Cells and ByCell are rebuilt from scratch, but Map is not cleared, so known places
        // persist and new ones are added.
        Cells.Clear();
        for (int i = 0; i < Capacity; i++) ByCell[i] = null;
        for (int i = 0; i < Defs.Count; i++)
        {
            TalmeVik.API.SlotDef d = Defs[i];
            string key = StorageKey(d);
            int c;
            if (!Map.TryGetValue(key, out c))
            {
                c = FreeCell();
                if (c < 0)
                {
                    // _full is reset only by Forget, so the warning is logged at most once per
                    // character.
                    if (!_full)
                    {
                        _full = true;
                        Plugin.Log.LogWarning("TalmeVik UI: the " + Capacity + " cells for mod slots are taken, " + d.Key + " is not shown.");
                    }
                    continue;
                }
                // The new place goes into Map at once, so it is saved and reused next time.
                Map[key] = c;
            }
            ByCell[c] = d;
            Cells[d] = c;
        }
    }

    // A cell holds the slot that owns it, or the remembered place of a slot that is
    // not visible at this moment: takin that place would steal the saved item.
    static int FreeCell()
    {
        for (int c = 0; c < Capacity; c++)
        {
            // A cell is free only if no slot holds it now and no Map entry names it; a slot
            // missing from this snapshot keeps its cell reserved.
            if (ByCell[c] == null && !IsMapped(c)) return c;
        }
        return -1;
    }
    static bool IsMapped(int cell)
    {
        foreach (KeyValuePair<string, int> kv in Map) { if (kv.Value == cell) return true; }
        return false;
    }

    static bool _full;
    static bool _loadFailed;
    static readonly Dictionary<TalmeVik.API.SlotDef, int> Cells = new Dictionary<TalmeVik.API.SlotDef, int>(Capacity);
    public static int CellOf(TalmeVik.API.SlotDef d) => d != null && Cells.TryGetValue(d, out int c) ? c : -1;

    // Definition at a grid position; null when no slot owns the cell.
    public static TalmeVik.API.SlotDef DefAt(int x, int y)
    {
        int c = y * Cols + x;
        // x is range-checked separately because an out-of-range x would wrap into the next row:
        // (9, 0) would give cell 9.
        return x >= 0 && x < Cols && c >= 0 && c < Capacity ? ByCell[c] : null;
    }
    /// <summary>
    /// This is the position among shown slots, not the cell; they differ once any slot is hidden or
    /// has no cell.
    /// </summary>
    public static int IndexOf(TalmeVik.API.SlotDef d) => Shown.IndexOf(d);

    public static ItemDrop.ItemData ItemOf(TalmeVik.API.SlotDef d)
    {
        int c = CellOf(d);
        return Inv != null && c >= 0 ? Inv.GetItemAt(c % Cols, c / Cols) : null;
    }

    public static bool IsCustom(Inventory inv) => Inv != null && inv == Inv;

    // --- lifecycle, driven by the core ----------------------------------------

    public static void Create()
    {
        // After a failed load no store is made, so the unread save is never replaced by an empty
        // one.
        if (Inv != null || _loadFailed) return;
        Inv = new Inventory("VeltatiaCustom", null, Cols, 2);
        Inv.m_onChanged = OnChanged;
        Array.Clear(Last, 0, Capacity);
    }

    // Between characters: the map belongs to the inventory, it goes back to the default.
    public static void Forget()
    {
        // Inv and _loadFailed are cleared before Create so it builds a fresh empty store.
        Inv = null;
        SlotTimer.Forget();
        Map.Clear();
        Array.Clear(Last, 0, Capacity);
        _full = false;
        _loadFailed = false;
        Create();
        // Assign runs on an empty Map, so cells are handed out in catalogue order again.
        Assign();
        Version++;
        _shownFrame = -1;
    }

    public static void Load(Player player)
    {
        Forget();
        // The map is parsed and cells assigned before the items are read, so Rescue can check each
        // item against the slot owning its cell.
        if (player.m_customData.TryGetValue(MapKey, out string m)) ParseMap(m);
        Assign();
        if (player.m_customData.TryGetValue(DataKey, out string s) && s.Length > 0)
        {
            try
            {
                ZPackage pkg = new ZPackage(s);
                _busy = true; // item fx off during Load; set back to false in finally below
                // The save is read into a new inventory that becomes Inv only when Load succeeds.
                Inventory inv = new Inventory("VeltatiaCustom", null, Cols, 2);
                inv.Load(pkg);
                // OnChanged is attached after Load so reading the save starts no Sync.
                inv.m_onChanged = OnChanged;
                Inv = inv;
            }
            catch (Exception e)
            {
                // Never replace the inventory whose save could not be read: the
                // next save would write an empty one over the player's items.
                _loadFailed = true;
                // With Inv null, BeforeSave writes nothing and Create refuses to build a store, so
                // the stored string is left as it was until Forget.
                Inv = null;
                Plugin.Log.LogWarning("TalmeVik UI: the saved mod slots could not be read: " + e.Message);
                return;
            }
            finally { _busy = false; }
        }
        Rescue(player);
        // Last is cleared after Rescue so the Sync below treats every item as newly entered and
        // applies its effects, without fx.
        Array.Clear(Last, 0, Capacity);
        // Items go back to the bag before Sync, so nothing is worn from the store in that case.
        if (Mods.Epi.Owns) ReleaseAll(player);
        Sync(player, false);
    }

    // An item outside the grid, or in a cell no slot owns, moves to an empty cell whose
    // slot takes it, or else goes back to the bag: nothing outside the boxes gets drawn.
    static void Rescue(Player player)
    {
        List<ItemDrop.ItemData> all = Inv.GetAllItems();
        int h = Inv.GetHeight();
        List<ItemDrop.ItemData> lost = null;
        for (int i = 0; i < all.Count; i++)
        {
            Vector2i p = all[i].m_gridPos;
            if (p.x < 0 || p.y < 0 || p.x >= Cols || p.y >= h || DefAt(p.x, p.y) == null)
            {
                if (lost == null) lost = new List<ItemDrop.ItemData>(2);
                lost.Add(all[i]);
            }
        }
        if (lost == null) return;
        _busy = true;
        try
        {
            for (int i = 0; i < lost.Count; i++)
            {
                ItemDrop.ItemData it = lost[i];
                int target = -1;
                // The first empty cell, inside both the grid and Capacity, whose slot Allows the
                // item wins; a throwing Allows counts as a refusal.
                for (int c = 0; c < Capacity && c < h * Cols; c++)
                {
                    TalmeVik.API.SlotDef d = ByCell[c];
                    if (d == null || Inv.GetItemAt(c % Cols, c / Cols) != null) continue;
                    bool ok; try { ok = d.Allows(it); } catch { ok = false; }
                    if (ok) { target = c; break; }
                }
                if (target >= 0) { it.m_gridPos = new Vector2i(target % Cols, target / Cols); continue; }
                // The equipped flag is cleared because the item leaves every slot.
                it.m_equipped = false;
                Inv.RemoveItem(it);
                if (!player.GetInventory().AddItem(it))
                    ItemDrop.DropItem(it, it.m_stack, player.transform.position + Vector3.up, player.transform.rotation);
            }
        }
        finally { _busy = false; }
        Plugin.Log.LogInfo("TalmeVik UI: " + lost.Count + " item(s) of the mod slots were outside their cells and were put back.");
    }

    // When AzuEPI owns the inventory, everything in the mod slots goes back to the
    // player's bag.
    public static void ReleaseAll(Player player)
    {
        if (Inv == null || !player) return;
        // A copy is iterated because items are removed from Inv inside the loop.
        List<ItemDrop.ItemData> all = new List<ItemDrop.ItemData>(Inv.GetAllItems());
        if (all.Count == 0) return;
        _busy = true;
        try
        {
            for (int i = 0; i < all.Count; i++)
            {
                ItemDrop.ItemData it = all[i];
                TalmeVik.API.SlotDef d = DefAt(it.m_gridPos.x, it.m_gridPos.y);
                // Items under a slot go through Leave to drop their effects; items in unowned
                // cells only lose the equipped flag.
                if (d != null) Leave(player, d, it, false);
                else it.m_equipped = false;
                Inv.RemoveItem(it);
                if (!player.GetInventory().AddItem(it))
                    ItemDrop.DropItem(it, it.m_stack, player.transform.position + Vector3.up, player.transform.rotation);
            }
        }
        finally { _busy = false; }
        // Last is cleared so no later Sync calls Leave on these items again.
        Array.Clear(Last, 0, Capacity);
        Plugin.Log.LogInfo("TalmeVik UI: AzuEPI manages the inventory, " + all.Count
            + " item(s) from the mod slots went back into the bag.");
    }

    public static void BeforeSave(Player player)
    {
        if (Inv == null) return;
        // An empty store is not written for a character that never had one, and its map is
        // removed. Once DataKey exists an empty store is still saved, so the old contents are
        // overwritten.
        if (Inv.GetAllItems().Count == 0 && !player.m_customData.ContainsKey(DataKey))
        {
            player.m_customData.Remove(MapKey);
            return;
        }
        ZPackage pkg = new ZPackage();
        Inv.Save(pkg);
        // m_customData holds strings, so the package is stored as Base64.
        player.m_customData[DataKey] = Convert.ToBase64String(pkg.GetArray());
        player.m_customData[MapKey] = FormatMap();
    }

    static readonly StringBuilder Sb = new StringBuilder(128);
    // v2 keys by owner+id, separated by '/'; old keys were the plain slot key.
    static string FormatMap()
    {
        // Sb is shared, so this is not reentrant. Map {a/b: 0, c/d: 9} gives ";v2;a/b=0;c/d=9".
        Sb.Length = 0;
        // The marker tells this format from the older one that ParseMap converts.
        Sb.Append(";v2");
        foreach (KeyValuePair<string, int> kv in Map) Sb.Append(';').Append(kv.Key).Append('=').Append(kv.Value);
        return Sb.ToString();
    }
    static void ParseMap(string s)
    {
        Map.Clear();
        if (string.IsNullOrEmpty(s)) return;
        // ";v2" on its own is an empty map in the new format; anything else without the marker is
        // read as the old format.
        bool v2 = s.StartsWith(";v2;", StringComparison.Ordinal) || s == ";v2";
        string[] parts = s.Split(';');
        for (int i = 0; i < parts.Length; i++)
        {
            // LastIndexOf lets a key contain '='. eq <= 0 skips empty keys and parts without '=',
            // such as the "v2" marker.
            int eq = parts[i].LastIndexOf('=');
            if (eq <= 0 || !int.TryParse(parts[i].Substring(eq + 1), out int c)) continue;
            // Out-of-range cells are dropped, so a bad entry cannot index past ByCell.
            if (c < 0 || c >= Capacity) continue;
            string key = parts[i].Substring(0, eq);
            if (!v2)
            {
                // Old maps used the plain slot key: keys without an owner are dropped,
                // the rest are matched to a known slot or re-encoded.
                int slash = key.IndexOf('/');
                if (slash < 0) continue;
                string id = key;
                key = Encode(key.Substring(0, slash)) + "/" + Encode(key.Substring(slash + 1));
                // An old key equal to a current slot's Key takes that slot's storage key, so the
                // place carries over.
                for (int d = 0; d < Defs.Count; d++)
                    if (Defs[d].Key == id) { key = StorageKey(Defs[d]); break; }
            }
            Map[key] = c;
        }
    }

    // --- live sync: inventory items <-> slot visuals ---------------------------

    static bool _busy;

    static void OnChanged()
    {
        // Sync and the item moves set _busy, so the changes they make do not start a nested Sync.
        if (_busy) return;
        Player p = Player.m_localPlayer;
        if (p) Sync(p, true);
    }

    public static void Sync(Player player, bool fx)
    {
        if (Inv == null) return;
        _busy = true;
        try
        {
            for (int i = 0; i < Capacity; i++)
            {
                ItemDrop.ItemData now = Inv.GetItemAt(i % Cols, i / Cols);
                ItemDrop.ItemData was = Last[i];
                // Same reference means no change in this cell; a stack change on the same item
                // reports nothing.
                if (ReferenceEquals(now, was)) continue;
                Last[i] = now;
                TalmeVik.API.SlotDef d = ByCell[i];
                // Cells without a slot still update Last but report nothing.
                if (d == null) continue;
                // The old item leaves before the new one enters, so its effect is dropped before
                // the new item's is added.
                if (was != null) Leave(player, d, was, fx);
                if (now != null) Enter(player, d, now, fx);
                Report(new TalmeVik.API.SlotChange(d, was, now));
            }
        }
        finally { _busy = false; }
    }

    // A slot's callback throwing must not take the inventory sync down with it.
    static void Report(TalmeVik.API.SlotChange change)
    {
        try { TalmeVik.API.CustomSlots.Report(change); }
        catch (Exception e) { Plugin.Log.LogWarning("TalmeVik UI: slot callback failed: " + e.Message); }
    }

    // An equipment slot emulates wearing: the item counts as equipped and its status
    // effect is applied.
    static void Enter(Player player, TalmeVik.API.SlotDef d, ItemDrop.ItemData item, bool fx)
    {
        // Only Equipment mode touches the equipped flag and effects; other modes just get the
        // change reported by Sync.
        if (d.Mode != TalmeVik.API.SlotMode.Equipment) return;
        item.m_equipped = true;
        StatusEffect se = item.m_shared.m_equipStatusEffect;
        if (se && player) Seman(player).AddStatusEffect(se, true);
        if (fx && player && item.m_shared.m_equipEffect != null)
            item.m_shared.m_equipEffect.Create(player.transform.position + Vector3.up, player.transform.rotation, null, 1f, -1, player.GetZDOID());
    }
    static void Leave(Player player, TalmeVik.API.SlotDef d, ItemDrop.ItemData item, bool fx)
    {
        if (d.Mode != TalmeVik.API.SlotMode.Equipment) return;
        item.m_equipped = false;
        if (player) WornEffects.Drop(player, item);
        if (fx && player && item.m_shared.m_unequipEffect != null)
            item.m_shared.m_unequipEffect.Create(player.transform.position + Vector3.up, player.transform.rotation, null, 1f, -1, player.GetZDOID());
    }

    // Is any other item in an equipment slot giving this effect?
    public static bool Wears(StatusEffect se, ItemDrop.ItemData except)
    {
        if (Inv == null) return false;
        for (int i = 0; i < Capacity; i++)
        {
            TalmeVik.API.SlotDef d = ByCell[i];
            if (d == null || d.Mode != TalmeVik.API.SlotMode.Equipment) continue;
            ItemDrop.ItemData it = Inv.GetItemAt(i % Cols, i / Cols);
            // except lets a caller ask about an item on its way out without counting that item.
            // Effects are compared by reference.
            if (it == null || it == except) continue;
            if (it.m_shared.m_equipStatusEffect == se) return true;
        }
        return false;
    }

    static readonly List<ItemDrop.ItemData> Temp = new List<ItemDrop.ItemData>(Capacity);

    // Items in equipment slots whose status effect went missing get it back.
    public static void KeepEffects(SEMan seman)
    {
        if (Inv == null || Inv.GetAllItems().Count == 0) return;
        for (int i = 0; i < Capacity; i++)
        {
            TalmeVik.API.SlotDef d = ByCell[i];
            if (d == null || d.Mode != TalmeVik.API.SlotMode.Equipment) continue;
            StatusEffect se = Inv.GetItemAt(i % Cols, i / Cols)?.m_shared.m_equipStatusEffect;
            // Presence is checked by name hash, so an effect with the same name from any source
            // counts as present.
            if (se && !seman.HaveStatusEffect(se.NameHash())) seman.AddStatusEffect(se);
        }
    }

    // Slot that takes an item when it is used from a menu: the first empty shown slot
    // that allows it, else the first occupied one that does; null when none allows it.
    public static TalmeVik.API.SlotDef UseTarget(ItemDrop.ItemData item)
    {
        if (Inv == null || item == null || Defs.Count == 0) return null;
        List<TalmeVik.API.SlotDef> l = Shown;
        TalmeVik.API.SlotDef first = null;
        for (int i = 0; i < l.Count; i++)
        {
            TalmeVik.API.SlotDef d = l[i];
            if (!d.EquipOnUse) continue;
            // Storage slots take only equipable items on use.
            if (d.Mode == TalmeVik.API.SlotMode.Storage && !item.IsEquipable()) continue;
            bool ok;
            try { ok = d.Allows(item); }
            catch (Exception e) { Plugin.Log.LogWarning("slot " + d.Key + " Accepts: " + e.Message); continue; }
            if (!ok) continue;
            if (ItemOf(d) == null) return d;
            if (first == null) first = d;
        }
        return first;
    }

    // Store loaded: whatever is in a cell goes on again.
    public static void Reapply(Player player)
    {
        if (Inv == null || !player) return;
        for (int i = 0; i < Capacity; i++)
        {
            TalmeVik.API.SlotDef d = ByCell[i];
            ItemDrop.ItemData it = Inv.GetItemAt(i % Cols, i / Cols);
            // Unlike Enter, this plays no effects and leaves Last untouched.
            if (d == null || it == null || d.Mode != TalmeVik.API.SlotMode.Equipment) continue;
            it.m_equipped = true;
            StatusEffect se = it.m_shared.m_equipStatusEffect;
            if (se) Seman(player).AddStatusEffect(se, true);
        }
    }

    // --- item moves -----------------------------------------------------------

    // What definition d allows in item's place: its state rule, then its own check.
    // Returns false and does nothing when refused. A swap that pushes the displaced
    // item somewhere else (AzuEPI's grid) may fail downstream, after this has already
    // moved the items; callers that cannot accept that should not swap.
    public static bool Put(Player player, TalmeVik.API.SlotDef d, ItemDrop.ItemData item)
    {
        int c = CellOf(d);
        if (Inv == null || c < 0 || !player) return false;
        Inventory pinv = player.GetInventory();
        int cx = c % Cols, cy = c / Cols;
        ItemDrop.ItemData prev = Inv.GetItemAt(cx, cy);

        // A null item empties the slot: true when already empty or when the occupant fits in the
        // bag.
        if (item == null) return prev == null || Eject(player, prev);

        if (!d.Allows(item)) return false;
        // Only items in the bag or already in the store can be put; anything else is refused.
        if (!pinv.ContainsItem(item) && !Inv.ContainsItem(item)) return false;
        if (ReferenceEquals(prev, item)) return true;

        // Past the check above, an item not in the bag is already in the store.
        if (!pinv.ContainsItem(item))
        {
            // From another inventory: a previous occupant must have a place of its own.
            if (prev != null && !Eject(player, prev)) return false;
            Inv.RemoveItem(item);
            if (!Inv.AddItem(item, new Vector2i(cx, cy)))
            {
                // m_onChanged fires inside AddItem: anything there must not hide the failure.
                Inv.AddItem(item);
                return false;
            }
            return true;
        }

        // The queued equip action is cancelled and the item unequipped, so it is not worn from the
        // bag and the slot at once.
        if (item.m_equipped)
        {
            player.RemoveEquipAction(item);
            player.UnequipItem(item, false);
        }
        Vector2i from = item.m_gridPos;
        pinv.RemoveItem(item);
        if (prev != null)
        {
            Inv.RemoveItem(prev);
            // The displaced item goes to the freed bag spot unless that spot is fixed; then
            // FindMain picks one, and x < 0 means it found none.
            Vector2i back = Slots.Fixed(pinv, from.x, from.y) ? Slots.FindMain(pinv, false) : from;
            if (back.x < 0 || !pinv.AddItem(prev, back))
            {
                // front column left: first empty spot on the main rows.
                if (!pinv.AddItem(prev))
                {
                    // With no room anywhere, both items go back where they were and the move
                    // fails.
                    Inv.AddItem(prev, new Vector2i(cx, cy));
                    pinv.AddItem(item, from);
                    return false;
                }
            }
        }
        if (!Inv.AddItem(item, new Vector2i(cx, cy)))
        {
            // Whatever refused to keep it is our problem: the item goes back where it was.
            pinv.AddItem(item, from);
            return false;
        }
        // The wore-back reports come through Inv.m_onChanged = OnChanged, not from here.
        return true;
    }

    // Double click in the mod slots: the item goes to the bag; a full bag shows a message.
    public static bool Take(Player player, ItemDrop.ItemData item)
    {
        if (!player || item == null || Inv == null || !Inv.ContainsItem(item)) return false;
        if (Eject(player, item)) return true;
        player.Message(MessageHud.MessageType.Center, "$inventory_full");
        return false;
    }

    // Move to a chosen cell of the bag; a taken, fixed or invalid cell falls back to Take.
    public static bool TakeTo(Player player, ItemDrop.ItemData item, Vector2i to)
    {
        if (to.x < 0 || !player || item == null || Inv == null || !Inv.ContainsItem(item))
            return Take(player, item);
        Inventory pinv = player.GetInventory();
        if (pinv.GetItemAt(to.x, to.y) != null || Slots.Fixed(pinv, to.x, to.y)) return Take(player, item);
        Vector2i from = item.m_gridPos;
        Inv.RemoveItem(item);
        // If the chosen cell refuses, any free spot in the bag is tried.
        if (pinv.AddItem(item, to) || pinv.AddItem(item)) return true;
        // As a last resort the item returns to its old cell.
        Inv.AddItem(item, from);
        player.Message(MessageHud.MessageType.Center, "$inventory_full");
        return false;
    }

    // Room first, then take the item out: a double click in a full bag must not remove
    // the item and then put it back where it was.
    static bool Eject(Player player, ItemDrop.ItemData item)
    {
        Inventory to = player.GetInventory();
        // Room is checked first, so a full bag never leaves the item outside both inventories.
        if (!to.CanAddItem(item, item.m_stack)) return false;
        Vector2i from = item.m_gridPos;
        // Sync runs once at the end, unless a caller already holds the busy flag.
        bool o = _busy;
        _busy = true;
        try
        {
            Inv.RemoveItem(item);
            if (to.AddItem(item)) return true;
            // If even the old cell refuses, the item is dropped at the player rather than lost.
            if (!Inv.AddItem(item, from))
                ItemDrop.DropItem(item, item.m_stack, player.transform.position + Vector3.up, player.transform.rotation);
            return false;
        }
        finally
        {
            _busy = o;
            // Only the outermost caller runs Sync; inside Put or Retire the caller handles it.
            if (!o) Sync(player, true);
        }
    }

    // Death drops worn gear: everything in the store goes back to the bag unequipped, so
    // the regular death handling sees it and the respawn finds an empty inventory.
    public static void BeforeDeath(Player player)
    {
        if (Inv == null) return;
        Temp.Clear();
        // A copy is iterated because items are removed from Inv inside the loop. _busy is not set,
        // so each removal goes through OnChanged and Sync, which runs Leave for equipment slots.
        Temp.AddRange(Inv.GetAllItems());
        Inventory to = player.GetInventory();
        for (int i = 0; i < Temp.Count; i++)
        {
            ItemDrop.ItemData it = Temp[i];
            Inv.RemoveItem(it);
            if (it.m_equipped) it.m_equipped = false;
            if (!to.AddItem(it))
                ItemDrop.DropItem(it, it.m_stack, player.transform.position + Vector3.up, player.transform.rotation);
        }
        Temp.Clear();
    }

    // Cells whose slot no longer exists keep their item hidden; it goes back to the bag.
    public static void EvictDormant(Player player)
    {
        if (Inv == null || !player) return;
        Temp.Clear();
        for (int i = 0; i < Capacity; i++)
        {
            ItemDrop.ItemData it = Inv.GetItemAt(i % Cols, i / Cols);
            if (it != null && ByCell[i] == null) Temp.Add(it);
        }
        Inventory to = player.GetInventory();
        for (int i = 0; i < Temp.Count; i++)
        {
            ItemDrop.ItemData it = Temp[i];
            Inv.RemoveItem(it);
            it.m_equipped = false;
            if (!to.AddItem(it)) ItemDrop.DropItem(it, it.m_stack, player.transform.position + Vector3.up, player.transform.rotation);
        }
        if (Temp.Count > 0) Plugin.Log.LogInfo("TalmeVik UI: " + Temp.Count + " item(s) of mod slots that no longer exist went back to the inventory.");
        Temp.Clear();
        // Map entries whose cell no longer belongs to their slot are dropped.
        List<string> gone = new List<string>(4);
        foreach (KeyValuePair<string, int> kv in Map)
        {
            // An entry is dropped when its cell has no slot or another slot's key owns it now,
            // which frees the places of slots that are gone.
            if (ByCell[kv.Value] == null || StorageKey(ByCell[kv.Value]) != kv.Key) gone.Add(kv.Key);
        }
        for (int i = 0; i < gone.Count; i++) Map.Remove(gone[i]);
    }
}
