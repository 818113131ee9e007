/*
 * Maps the player's inventory grid onto equipment seats, a quick-item strip, an action row, a
 * pouch row for keys, coin and jewellery, and a link row. These fill five reserved rows under the
 * main rows and above Tail further rows, and every row index is derived from the grid height. Mod
 * flags and settings are folded into per-frame cached keys and counts, which the layout lookups
 * use to turn slots into cells and cells back into slots. Placement routines such as Rearrange,
 * Park, Migrate and Relocate move items only by rewriting m_gridPos, then raise the inventory's
 * change event through Changed. Cap cuts the main rows to a capacity: Resize and GoVanilla shift,
 * pull in or drop items when the height or the cut changes, and store the cap and extra-row counts
 * in the player's custom data; pinned cells are kept as y*128+x keys, saved as text, and respected
 * by the searches and the sort.
 */
using System;
using System.Collections.Generic;
using System.Text;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;

namespace LanlaNia.Inv {
// Equipment slot indices:
//  0 Head, 1 Cape, 2 Chest, 3 Belt, 4 Legs, 5 Trinket,
//  6 Quiver, 7 Wisp, 8 Backpack
public static class Slots {
    /// <summary>
    /// Indices 0 to 7 double as columns of the equipment row: SlotCell puts slot n at x = n there,
    /// and CellSlot maps a column of that row straight back to the same index.
    /// </summary>
    public const int Head = 0, Cape = 1, Chest = 2, Belt = 3, Legs = 4, Trinket = 5, Quiver = 6, Wisp = 7, Backpack = 8;
    /// <summary>
    /// These four sit on the pouch row instead, at columns the static constructor works out from
    /// which of them are shown.
    /// </summary>
    public const int Ring1 = 9, Ring2 = 10, Neck = 11, Finger = 12;
    /// <summary>
    /// Counts the indices 0 through 12; Belt2 and Wisp2 are numbered from 13 upward, past this
    /// count.
    /// </summary>
    public const int MaxEquip = 13;

    /// <summary>
    /// CellSlot reports Belt2 at column 7 of the quick row only while Pov or MagicSupremacy is on;
    /// otherwise that cell is no seat.
    /// </summary>
    public const int Belt2 = 13, Belt2X = 7;          // a second utility, on the quick row
    /// <summary>
    /// Outside the Azu path, CellSlot reports Wisp2 at column 7 of the action row with no further
    /// condition.
    /// </summary>
    public const int Wisp2 = 14, Wisp2X = 7;          // the second charm, on the action row
    /// <summary>
    /// Fallback columns SlotCell uses when a pouch slot has no column under the current row key,
    /// that is, when its slot is hidden.
    /// </summary>
    const int BackpackX = 7, RingX = 5, NeckX = 3, FingerX = 4;

    /// <summary>
    /// The constructor lays these out from column 7 leftward in this order, skipping any slot whose
    /// bit is absent from the row key.
    /// </summary>
    static readonly int[] RowOrder = { Backpack, Ring2, Ring1, Finger, Neck };
    /// <summary>
    /// Index is row key × 5 + (slot − Backpack), so Backpack, Ring1, Ring2, Neck and Finger use
    /// offsets 0 to 4; -1 means that slot has no column under that key.
    /// </summary>
    static readonly int[] RowX = new int[16 * 5];     // per row key: sixteen keys, five slots each
    /// <summary>
    /// Index is row key × 8 + column; -1 marks a column that holds no pouch slot.
    /// </summary>
    static readonly int[] RowSlot = new int[16 * 8];  // the same key seen from x: which slot sits there
    /// <summary>
    /// Frame stamp and value for RowKey, so the four mod flags are read at most once per frame.
    /// </summary>
    static int _rowKey = -1, _rowFrame = -1;

    public static bool PromoteLater;

    // The quick-item strip: the leftmost cells of the row under the worn slots
    public const int QuickMin = 3, QuickMax = 6;
    /// <summary>
    /// Cached quick count and the frame it was computed in; QuickCount refreshes it on the first
    /// read of a new frame.
    /// </summary>
    static int _quick = QuickMin, _quickFrame = -1;

    // The action row
    public const int Extra = 5;
    public const int LinkMax = 8;
    /// <summary>
    /// Extra-row count that Resize assumes for a save which stored a cap but no extra count.
    /// </summary>
    public const int OldExtra = 2;                   // what an older save's extra rows were
    public const int ActionMax = QuickMax;
    static int _action, _actionFrame = -1;

    // The key ring and wallet sit in the pouch row
    public const int KeyMax = 2;
    /// <summary>
    /// Keys take columns 0 up to KeyCount − 1 and the wallet takes column 2, so with KeyMax 2 they
    /// share no cell; the pouch slots fill from column 7 down and reach column 3 only when all five
    /// are shown.
    /// </summary>
    public const int KeyX = 0, WalletX = 2;

    // Key items of the world's doors — built once
    static HashSet<string> _keys;

    /// <summary>
    /// While set, Park returns at once without moving anything.
    /// </summary>
    public static bool Suspend;

    public static bool Manual;
    public static Vector2i Hole = new Vector2i(-1, -1);

    // Cells the player has pinned down — the auto-sort stays clear of them
    public const string LockKey = "talmevik.locks";
    /// <summary>
    /// Keys are y*128+x, so each cell gets a distinct key as long as its column is below 128.
    /// </summary>
    static readonly HashSet<int> Locks = new HashSet<int>();
    static readonly HashSet<int> CLocks = new HashSet<int>();      // the open container's
    public static Container Current;
    public static Inventory ContInv;               // Current's inventory
    /// <summary>
    /// Shared scratch list. Each method here clears it before and after use, so a method must
    /// finish with it before calling another one that fills it. Rearrange, for example, clears it
    /// before calling Park and Migrate.
    /// </summary>
    static readonly List<ItemDrop.ItemData> Temp = new List<ItemDrop.ItemData>(48);
    static readonly List<Vector2i> Cells = new List<Vector2i>(48);
    /// <summary>
    /// Sort's merge map from a name|quality|world-level key to the stack currently being topped up.
    /// </summary>
    static readonly Dictionary<string, ItemDrop.ItemData> Stacks = new Dictionary<string, ItemDrop.ItemData>(32);
    static readonly StringBuilder Sb = new StringBuilder(64);
    /// <summary>
    /// Harmony field accessor for Container's m_nview; the lock code reaches each container's ZDO
    /// through it.
    /// </summary>
    static readonly AccessTools.FieldRef<Container, ZNetView> View = AccessTools.FieldRefAccess<Container, ZNetView>("m_nview");

    /// <summary>
    /// Reallocated only when too short or when the language stamp changes; Sort indexes it by the
    /// position it parks in each item's m_gridPos.y.
    /// </summary>
    static string[] _names;               // display names, filled once per sort
    static string _lang;                  // the language they were filled in

    /// <summary>
    /// Rows below the five reserved rows. Bottom, Ready, EqRow and the resize arithmetic all
    /// subtract this from the height.
    /// </summary>
    public static int Tail;

    public static readonly Color[] FoodTint = { Core.Palette.Rgba(217, 183, 109, 0.8f), Core.Palette.Hex(0xF0806E), Core.Palette.Hex(0xF0D060), Core.Palette.Hex(0x96A2FF), Core.Palette.Hex(0xEDE6D6), Core.Palette.Rgba(217, 183, 109, 0.8f) };

    // What each kind means, per category.
    public static readonly string[][] Kinds = {
        new[] { "KSwords", "KAxes", "KClubs", "KSpears", "KPolearms", "KKnives", "KFists", "KBows", "KCrossbows", "KMagic", "KPickaxes", "KShields", "KAmmo", "SubOther" },
        new[] { "KHelmet", "KChest", "KLegs", "KCape", "KUtility", "KTrinket", "SubOther" },
        null,
        new[] { "KFoodHp", "KFoodSt", "KFoodEitr", "KFoodMix", "KMeads" },
        null,
    };

    /// <summary>
    /// Precomputes both pouch-row tables for all sixteen row keys. Example, key 3 (backpack and
    /// rings): Backpack gets column 7, Ring2 6, Ring1 5, while Finger and Neck get -1. Key 15 fills
    /// columns 7 down to 3 in the order Backpack, Ring2, Ring1, Finger, Neck.
    /// </summary>
    static Slots() {
        for (int r = 0; r < 16; r++) {
            for (int c = 0; c < 8; c++) RowSlot[r * 8 + c] = -1;
            int x = 7;
            for (int i = 0; i < RowOrder.Length; i++) {
                // Bit 1 stands for Backpack, 2 for both rings, 4 for Neck and 8 for Finger,
                // matching the bits RowKey sets; any other slot would fall to bit 8.
                int slot = RowOrder[i], bit = slot == Backpack ? 1 : slot == Ring2 ? 2 : slot == Ring1 ? 2 : slot == Neck ? 4 : 8;
                // An absent slot takes no column, so x is not decremented and the next present
                // slot takes the same column.
                if ((r & bit) == 0) { RowX[r * 5 + slot - Backpack] = -1; continue; }
                RowX[r * 5 + slot - Backpack] = x;
                RowSlot[r * 8 + x] = slot;
                x--;
            }
        }
    }

    /// <summary>
    /// Packs the backpack, ring, neck and finger flags into bits 1, 2, 4 and 8, giving a key from 0
    /// to 15. The tuple stores the frame and the key, then yields the key, so the flags are
    /// recomputed only on a new frame.
    /// </summary>
    public static int RowKey => Time.frameCount == _rowFrame ? _rowKey
        : (_rowFrame = Time.frameCount, _rowKey = (Mods.Backpacks.Slot ? 1 : 0) | (Mods.Rings.Slot ? 2 : 0) | (Mods.Jewels.NeckOn ? 4 : 0) | (Mods.Jewels.FingerOn ? 8 : 0)).Item2;

    /// <summary>
    /// Equipment-row slots sit at their own index as column. The two extra seats are fixed at
    /// column 7 of the quick and action rows. Pouch slots come from the RowX table for the current
    /// row key.
    /// </summary>
    public static Vector2i SlotCell(Inventory inv, int slot) {
        if (Azu) return AzuModel.CellOfSlot(slot);
        if (slot == Belt2) return new Vector2i(Belt2X, QuickRow(inv));
        if (slot == Wisp2) return new Vector2i(Wisp2X, ActionRow(inv));
        if (slot < Backpack) return new Vector2i(slot, EqRow(inv));
        int x = RowX[RowKey * 5 + slot - Backpack];
        // Example: with rings hidden, Ring1 has no column under the key, so it falls back to RingX
        // + 0 = 5 and Ring2 to 6; CellSlot will not report those cells as ring seats.
        if (x < 0) x = slot == Backpack ? BackpackX : slot == Neck ? NeckX : slot == Finger ? FingerX : RingX + slot - Ring1;
        return new Vector2i(x, PouchRow(inv));
    }

    /// <summary>
    /// Returns -1 for a cell that is no seat. Under Azu, any negative answer from AzuModel is
    /// returned as -1.
    /// </summary>
    public static int CellSlot(Inventory inv, int x, int y) {
        if (Azu) { int s = AzuModel.SlotAt(x, y); return s < 0 ? -1 : s; }
        // A hidden equipment slot, such as the quiver with its setting off, leaves its column as a
        // plain cell.
        if (y == EqRow(inv)) return x < Backpack && Shown(x) ? x : -1;
        if (x == Belt2X && y == QuickRow(inv)) return (Mods.Pov.On || Mods.MagicSupremacy.On) ? Belt2 : -1;
        if (x == Wisp2X && y == ActionRow(inv)) return Wisp2;
        // Columns outside 0 to 7 would read past this key's eight entries in RowSlot, so they are
        // refused first.
        if (y != PouchRow(inv) || x < 0 || x > 7) return -1;
        return RowSlot[RowKey * 8 + x];
    }

    // Moves items of the pouch and quick rows that sit in a cell not meant for them
    public static void Rearrange(Inventory inv, Player player) {
        // First collects the pouch and quick-row items whose home slot is a pouch seat or Belt2
        // and which stand in a cell that does not take them. Each is then swapped into its home
        // cell. Park, Changed and Migrate follow, clearing whatever else sits where it may not.
        int quickRow = QuickRow(inv), pr = PouchRow(inv);
        var all = inv.GetAllItems();
        Temp.Clear();
        for (int i = 0; i < all.Count; i++) {
            var o = all[i]; int y = o.m_gridPos.y;
            if (y != pr && y != quickRow) continue;
            // SlotFor below Backpack, including -1, means an equipment-row item or none; those are
            // left for other code.
            if (SlotFor(o) < Backpack) continue;
            int s = CellSlot(inv, o.m_gridPos.x, y);
            // An item already in a seat that accepts it stays, even if that seat is not its home,
            // such as a ring on Ring2.
            if (s >= 0 && Accepts(s, o)) continue;
            Temp.Add(o);
        }
        for (int k = 0; k < Temp.Count; k++) {
            var o = Temp[k]; int slot = SlotFor(o);
            var c = SlotCell(inv, slot);
            var occ = inv.GetItemAt(c.x, c.y);
            // A ring's seat already holds a ring: it takes the second seat
            if (occ != null && slot == Ring1 && Accepts(Ring1, occ)) { c = SlotCell(inv, Ring2); occ = inv.GetItemAt(c.x, c.y); }
            // The target may be no live seat, for example a hidden slot's fallback column or Belt2
            // with neither mod on; then the item is left where it is.
            int s = CellSlot(inv, c.x, c.y);
            if (s < 0) continue;
            // A seat already holding something it accepts keeps it, and the misplaced item waits
            // in its current cell.
            if (occ != null && Accepts(s, occ)) continue;
            // Otherwise the two items trade cells, so nothing is dropped here.
            if (occ != null) occ.m_gridPos = o.m_gridPos;
            o.m_gridPos = c;
        }
        Temp.Clear();
        // Park and Migrate run after the swaps, so they see the settled pouch row and can move out
        // anything still misplaced.
        Park(inv, player);
        Changed(inv);
        Migrate(inv, player);
    }

    // Puts the linked slots' items on the link row and moves anything else off it
    public static bool Park(Inventory inv, Player player) {
        // Needs the drawn layout, no suspension and a live player. It returns whether any item
        // moved, so the caller knows whether to raise Changed.
        if (Azu || Suspend || !Ready(inv) || !player) return false;
        int lr = LinkRow(inv), w = inv.GetWidth();
        int rows = MainRows(inv);
        var owned = CustomStore.LinkedShown;
        bool moved = false;
        Temp.Clear();
        // At most LinkMax (8) linked items are gathered, matching the link-row columns filled
        // below.
        for (int i = 0; i < owned.Count && Temp.Count < LinkMax; i++) {
            // A descriptor from that owner is skipped while Epi owns the inventory.
            var d = owned[i]; if (d.Owner == "Azumatt.AzuExtendedPlayerInventory" && Mods.Epi.Owns) continue; ItemDrop.ItemData op = null;
            // A throwing Source is logged and treated as giving no item, so one bad descriptor
            // does not stop the rest.
            try { op = d.Source == null ? null : d.Source(player); } catch (Exception e) { Plugin.Log.LogWarning($"slot {d.Key} Source: {e.Message}"); }
            if (op != null && inv.ContainsItem(op) && !Temp.Contains(op)) Temp.Add(op);
        }
        var all = inv.GetAllItems();
        for (int i = 0; i < all.Count; i++) {
            var o = all[i];
            // Items on the link row that no linked slot claims are moved off it.
            if (o.m_gridPos.y != lr || Temp.Contains(o)) continue;
            // They go first to a free unlocked main cell from row 1 down; failing that, to the
            // first free unlocked hotbar cell. With no room at all they stay on the link row.
            if (MoveInside(inv, o, w, rows)) { moved = true; continue; }
            for (int x = 0; x < w; x++) if (inv.GetItemAt(x, 0) == null && !Locked(x, 0)) {
                o.m_gridPos = new Vector2i(x, 0); moved = true; break;
            }
        }
        for (int i = 0; i < Temp.Count; i++) {
            var o = Temp[i];
            // Only linked items sitting in the main rows are pulled down; one already on a
            // reserved or tail row is left where it is.
            if (o.m_gridPos.y >= rows) continue;
            // Uses the first free column among the first min(width, 8); if the row is full the
            // item stays put.
            for (int x = 0; x < Mathf.Min(w, LinkMax); x++) if (inv.GetItemAt(x, lr) == null) {
                o.m_gridPos = new Vector2i(x, lr); moved = true; break;
            }
        }
        Temp.Clear();
        return moved;
    }

    /// <summary>
    /// Matches only the demister, whereas IsCharm also takes the wishbone.
    /// </summary>
    public static bool IsWisp(ItemDrop.ItemData item) =>
        item != null && item.m_shared.m_itemType == ItemDrop.ItemData.ItemType.Utility && item.m_shared.m_name == "$item_demister";

    // A charm — the wisp or the wishbone
    public static bool IsCharm(ItemDrop.ItemData item) =>
        item != null && item.m_shared.m_itemType == ItemDrop.ItemData.ItemType.Utility
        && (item.m_shared.m_name == "$item_demister" || item.m_shared.m_name == "$item_wishbone");

    /// <summary>
    /// Charms and rings; the Rings mod decides what counts as a ring.
    /// </summary>
    public static bool IsExtra(ItemDrop.ItemData item) => IsCharm(item) || Mods.Rings.Is(item);

    // Would this item be worn in that cell
    public static bool Accepts(int slot, ItemDrop.ItemData item) =>
        (slot != Belt && slot != Belt2 || !Mods.PovGear.IsRing(item) && (Mods.MagicSupremacy.Owns(item) || !CustomStore.Claimed(item)))
        && (slot == SlotFor(item) || slot == Ring2 && Mods.Rings.Is(item) || slot == Wisp2 && IsCharm(item)
        || (slot == Belt2 && item.m_shared.m_itemType == ItemDrop.ItemData.ItemType.Utility && !IsCharm(item) && Mods.Pov.On && Mods.Pov.DualUtility)
        || slot == Belt && Mods.MagicSupremacy.Owns(item));

    // --- quick strip, action row and key/wallet cells ---
    public static int QuickRoom => QuickMax;

    /// <summary>
    /// The server's cap and the room of six, bounded to 0..6. Example: a policy cap of 4 gives 4; a
    /// policy cap of 10 gives 6.
    /// </summary>
    public static int QuickLimit => Mathf.Clamp(Mathf.Min(Net.Policy.MaxQuickSlots, QuickRoom), 0, QuickMax);

    /// <summary>
    /// Under Azu the count comes from AzuModel uncached; otherwise it is the player's setting
    /// clamped by QuickLimit, recomputed once per frame.
    /// </summary>
    public static int QuickCount {
        get {
            if (Azu) return AzuModel.QuickCount;
            if (Time.frameCount == _quickFrame) return _quick;
            _quickFrame = Time.frameCount;
            return _quick = Mathf.Clamp(Plugin.QuickSlotCount.Value, 0, QuickLimit);
        }
    }

    // The server's policy caps it
    public static int ActionCount {
        get {
            if (Azu) return 0;
            if (Time.frameCount == _actionFrame) return _action;
            _actionFrame = Time.frameCount;
            // Example: a setting of 5 with a policy cap of 3 gives 3; a negative setting gives 0.
            return _action = Mathf.Clamp(Mathf.Min(Plugin.ActionSlotCount.Value, Net.Policy.MaxActionSlots), 0, ActionMax);
        }
    }

    // Keys and coin in their own cells of the pouch row. 0 and this is off.
    public static int KeyCount => !Azu && Net.Policy.CanKeySlots ? Mathf.Clamp(Plugin.KeySlotCount.Value, 0, KeyMax) : 0;
    /// <summary>
    /// Both depend on KeyCount, so a policy that forbids key slots turns keys off even if the
    /// setting asks for two.
    /// </summary>
    public static bool KeysOn => KeyCount > 0;
    /// <summary>
    /// The wallet needs the setting and the server's policy, and is off under Azu.
    /// </summary>
    public static bool WalletOn => !Azu && Plugin.Wallet.Value && Net.Policy.CanWallet;

    /// <summary>
    /// The reserved rows run top to bottom: equipment, quick, action, pouch, link. All are offsets
    /// from EqRow, so they move with the height.
    /// </summary>
    public static int ActionRow(Inventory inv) => EqRow(inv) + 2;
    public static int PouchRow(Inventory inv) => EqRow(inv) + 3;
    public static int LinkRow(Inventory inv) => EqRow(inv) + 4;

    /// <summary>
    /// Action seats are the first ActionCount columns; column 7 is handled separately as the Wisp2
    /// seat.
    /// </summary>
    public static bool IsActionCell(Inventory inv, int x, int y) => y == ActionRow(inv) && x >= 0 && x < ActionCount;
    public static bool IsKeyCell(Inventory inv, int x, int y) => KeysOn && y == PouchRow(inv) && x >= 0 && x < KeyCount;
    public static bool IsWalletCell(Inventory inv, int x, int y) => WalletOn && y == PouchRow(inv) && x == WalletX;

    public static bool IsCoin(ItemDrop.ItemData item) => item != null && item.m_shared.m_name == "$item_coins";

    // An item is a key only if some door prefab takes it. A stackable item
    // counts only when its name says "key".
    public static bool IsKey(ItemDrop.ItemData item) {
        // Stackable items must contain the lowercase text "key" in their name token to qualify.
        // The match is case-sensitive, and unstackable items skip this test.
        if (item == null || (item.m_shared.m_maxStackSize > 1 && !item.m_shared.m_name.Contains("key"))) return false;
        // Built once from every scene prefab carrying a Door with a key item. If the scene is not
        // up yet, the answer is false and the set is not cached, so a later call retries.
        if (_keys == null) {
            var zns = ZNetScene.instance;
            if (zns == null) return false;
            _keys = new HashSet<string>();
            for (int i = 0; i < zns.m_prefabs.Count; i++) {
                var prefab = zns.m_prefabs[i];
                if (!prefab) continue;
                var d = prefab.GetComponentInChildren<Door>(true);
                // Stored by the key item's shared name, which is also what the lookup below
                // compares.
                if (d && d.m_keyItem) _keys.Add(d.m_keyItem.m_itemData.m_shared.m_name);
            }
        }
        return _keys.Contains(item.m_shared.m_name);
    }

    // The wallet cell as a coin stack and nothing else, or null
    public static ItemDrop.ItemData WalletItem(Inventory inv) {
        // Coin anywhere else, or anything else in this cell, gives null.
        if (!WalletOn) return null;
        var item = inv.GetItemAt(WalletX, PouchRow(inv));
        return IsCoin(item) ? item : null;
    }

    // What the action row holds at this seat
    public static ItemDrop.ItemData ActionItem(Inventory inv, int i) => Ready(inv) && i < ActionCount
        ? inv.GetItemAt(i, ActionRow(inv)) : null;

    /// <summary>
    /// Uses the item through the player as the game's own use path does; an empty or out-of-range
    /// seat does nothing.
    /// </summary>
    public static void UseAction(Player player, int i) {
        var item = ActionItem(player.GetInventory(), i);
        if (item != null) player.UseItem(null, item, false);
    }

    /// <summary>
    /// False when there is no local player.
    /// </summary>
    public static bool IsPlayer(Inventory inv) {
        var p = Player.m_localPlayer;
        return p && inv == p.GetInventory();
    }

    // Rows the player's window should show: capacity first, then the rows to fit it.
    public static int WantedMain(int vanillaRows, int modRows = 0) {
        // Each vanilla row past four adds a row of eight to the server's base slots. Example: 5
        // rows, no mod rows, 32 policy slots gives Bonus 8, Cap 40, and 40/8 rounded up is 5 rows.
        // Sets Cap and Bonus as a side effect.
        Bonus = (Mathf.Max(0, vanillaRows - 4) + modRows) * Width;
        Cap = Net.Policy.Slots + Bonus;
        return (Cap + Width - 1) / Width;
    }

    /// <summary>
    /// Chooses which layout decides whether our cells are drawn.
    /// </summary>
    public static bool Draw(Inventory inv) => Azu ? AzuModel.Ready(inv) : Ready(inv);

    /// <summary>
    /// Bit 1 quiver, 2 backpack, 4 rings, and the jewels key from bit 3 up.
    /// </summary>
    public static int EquipKey => (Shown(Quiver) ? 1 : 0) | (Mods.Backpacks.Slot ? 2 : 0) | (Mods.Rings.Slot ? 4 : 0) | (Mods.Jewels.Key << 3);

    public static bool Azu => AzuModel.On;

    // Whether our own slot is drawn
    public static bool Shown(int slot) {
        // Slots not listed below, the equipment row's plain pieces and the extra seats, count as
        // shown.
        if (Azu) return AzuModel.Has(slot);
        switch (slot) {
            // The quiver seat needs a quiver-type mod and the player's setting.
            case Quiver: return (Mods.Quiver.On || Mods.Bbh.Doll) && Plugin.SlotQuiver.Value;
            case Backpack: return Mods.Backpacks.Slot;
            case Ring1: case Ring2: return Mods.Rings.Slot;
            case Neck: return Mods.Jewels.NeckOn;
            case Finger: return Mods.Jewels.FingerOn;
            default: return true;
        }
    }

    /// <summary>
    /// Deadlines on the unscaled clock, so a paused or slowed game does not hold them back; -1
    /// means nothing pending. _parkAt starts at 0, so the first tick parks.
    /// </summary>
    static float _applyAt = -1f;
    static float _vacateAt = -1f;
    static float _parkAt;

    /// <summary>
    /// Repeated calls push the deadline back, so a burst of changes leads to one Apply.
    /// </summary>
    public static void ApplyLater() => _applyAt = Time.unscaledTime + 0.35f;

    // Takes off what has no slot now, and rearranges a moment later
    public static void VacateNow() {
        // Unequips at once, then schedules a second Unwear and a Rearrange 0.15 s later in
        // TickApply.
        var p = Player.m_localPlayer;
        if (!p) return;
        var inv = p.GetInventory();
        if (!Ready(inv)) return;
        Unwear(inv, p);
        _vacateAt = Time.unscaledTime + 0.15f;
    }

    /// <summary>
    /// Collects first and unequips after, so the inventory list is not walked while items are being
    /// taken off.
    /// </summary>
    public static void Unwear(Inventory inv, Player player) {
        var all = inv.GetAllItems();
        Temp.Clear();
        for (int i = 0; i < all.Count; i++) if (all[i].m_equipped && OffSlot(all[i])) Temp.Add(all[i]);
        for (int i = 0; i < Temp.Count; i++) {
            player.RemoveEquipAction(Temp[i]);
            player.UnequipItem(Temp[i], false);
        }
        Temp.Clear();
    }

    public static void TickApply(Player player) {
        // The delayed vacate repeats the unwear, then lets Rearrange put the items left in wrong
        // cells back in order.
        if (_vacateAt >= 0f && Time.unscaledTime >= _vacateAt) { _vacateAt = -1f; var inv = player.GetInventory(); if (Ready(inv)) { Unwear(inv, player); Rearrange(inv, player); } }
        // Every quarter second, while anything wants a linked cell
        if (Time.unscaledTime >= _parkAt) { _parkAt = Time.unscaledTime + 0.25f; var inv = player.GetInventory(); if (CustomStore.LinkedShown.Count > 0 || HasLinkLeft(inv)) { if (Park(inv, player)) Changed(inv); } }
        // The size apply runs once its deadline passes, then clears it.
        if (_applyAt < 0f || Time.unscaledTime < _applyAt) return;
        _applyAt = -1f;
        Apply(player);
    }

    // Something still on the link row
    static bool HasLinkLeft(Inventory inv) {
        // Lets Park keep clearing the link row after every linked slot is gone.
        if (Azu || !Ready(inv)) return false;
        int lr = LinkRow(inv);
        var all = inv.GetAllItems();
        for (int i = 0; i < all.Count; i++) if (all[i].m_gridPos.y == lr) return true;
        return false;
    }

    // A main-row cell past the capacity cut
    public static bool Dead(Inventory inv, int x, int y) => y < MainRows(inv) && !(y * inv.GetWidth() + x < Cap);
    /// <summary>
    /// Dead marks a main-row cell whose row-major index y*width+x reaches Cap. Example: width 8,
    /// Cap 36 makes (4,4), index 36, dead and (3,4) live. MainSlots gives min(36, rows × 8).
    /// </summary>
    public static int MainSlots(Inventory inv) => Mathf.Min(Cap, MainRows(inv) * inv.GetWidth());

    public static int VanillaRows(Player player) {
        // Reads a stored row count from the player's unique keys, clamped to 0..9; missing or
        // unparsable values give the game's 4.
        return player.TryGetUniqueKeyValue("invrows", out string s) && int.TryParse(s, out int r)
            ? Mathf.Clamp(r, 0, 9) : 4;
    }
    // An inventory another mod owns is left to it; with our element off the game's rows are still set.
    public static void Apply(Player player) { if (player && !(Mods.Foreign.Inventory || Mods.Epi.Owns || Mods.PovGear.Owns)) player.SetInventorySize(VanillaRows(player)); }

    // Another mod or the settings keep the inventory arrangement: ours stands aside.
    public static bool Bypass => Mods.Foreign.Inventory || Mods.Epi.Owns || Mods.PovGear.Owns || !Core.Prefs.Inventory.Active;

    /// <summary>
    /// Parallel lists: the item moved by GoVanilla and the cell it came from, at the same index.
    /// </summary>
    static readonly List<ItemDrop.ItemData> AwayItems = new List<ItemDrop.ItemData>(16);
    static readonly List<Vector2i> AwayCells = new List<Vector2i>(16);

    // Back: whatever was moved into the plain rows goes back to its cell.
    public static void ComeBack(Player player) {
        // An item goes back only if it is still held, its old row exists at the current height and
        // the old cell is empty; the lists are emptied either way.
        var inv = player.GetInventory();
        for (int i = 0; i < AwayItems.Count; i++) {
            var item = AwayItems[i]; var cell = AwayCells[i];
            if (inv.ContainsItem(item) && cell.y < inv.GetHeight() && inv.GetItemAt(cell.x, cell.y) == null) item.m_gridPos = cell;
        }
        AwayItems.Clear(); AwayCells.Clear();
        Changed(inv);
    }

    // Down to what vanilla shows: items outside it move in or are dropped.
    public static void GoVanilla(Player player) {
        // Shrinks the grid to the vanilla row count. Items outside it are packed into free vanilla
        // cells, with worn ones first, then by row and column. Whatever finds no room is dropped,
        // and the stored layout keys are rewritten.
        var inv = player.GetInventory();
        int width = inv.GetWidth(), vanilla = VanillaRows(player);
        // Already at or below the vanilla height, nothing is done.
        if (inv.GetHeight() <= vanilla) return;
        var all = new List<ItemDrop.ItemData>(inv.GetAllItems());
        var away = new List<ItemDrop.ItemData>(16);
        var taken = new bool[width * vanilla];
        for (int i = 0; i < all.Count; i++) {
            var g = all[i].m_gridPos;
            // Items out of the vanilla grid in any direction are collected; the rest mark their
            // cells taken.
            if (g.y >= vanilla || g.x >= width || g.x < 0 || g.y < 0) { away.Add(all[i]); continue; }
            taken[g.y * width + g.x] = true;
        }
        // Worn items first so they keep a place when room is short; ties by old row, then column.
        away.Sort((a, b) => a.m_equipped != b.m_equipped ? a.m_equipped ? -1 : 1
            : a.m_gridPos.y != b.m_gridPos.y ? a.m_gridPos.y.CompareTo(b.m_gridPos.y) : a.m_gridPos.x.CompareTo(b.m_gridPos.x));
        // Row-major cursor into taken; it only moves forward, since cells before it are all
        // filled.
        int cell = 0;
        AwayItems.Clear(); AwayCells.Clear();
        for (int i = 0; i < away.Count; i++) {
            var item = away[i];
            AwayItems.Add(item); AwayCells.Add(item.m_gridPos);
            while (cell < taken.Length && taken[cell]) cell++;
            // No free cell left: the item is unequipped if worn and its whole stack dropped. It
            // stays in AwayItems, but ComeBack skips it because the inventory no longer holds it.
            if (cell >= taken.Length) {
                if (item.m_equipped) player.UnequipItem(item, false);
                player.DropItem(inv, item, item.m_stack);
                continue;
            }
            taken[cell] = true;
            // Converts the linear cell back: cell 13 with width 8 becomes (5, 1).
            item.m_gridPos = new Vector2i(cell % width, cell / width);
            int cap = item.m_shared.m_maxStackSize;
            // An oversized stack is cut into clones of at most the cap, each taking the next free
            // cell. Example: 250 with cap 100 leaves the original at 100 after clones of 100 and
            // 50.
            while (item.m_stack > cap) {
                var s = item.Clone(); s.m_stack = Mathf.Min(cap, item.m_stack - cap);
                item.m_stack -= s.m_stack;
                while (cell < taken.Length && taken[cell]) cell++;
                // With no cell left, the clone is dropped into the world just in front of and
                // above the player instead of into the inventory.
                if (cell >= taken.Length) ItemDrop.DropItem(s, s.m_stack, player.transform.position + player.transform.forward + Vector3.up, player.transform.rotation);
                else { taken[cell] = true; s.m_gridPos = new Vector2i(cell % width, cell / width); inv.GetAllItems().Add(s); }
            }
        }
        // The stored cap becomes the vanilla main rows times eight, at least one row, and the
        // extra count 0. Forget then makes the next Resize read these back instead of its cached
        // cap.
        inv.SetHeight(vanilla);
        player.m_customData[SlotsKey] = (Mathf.Max(1, vanilla - Tail) * Width).ToString();
        player.m_customData[ExtraKey] = "0";
        Forget();
        Changed(inv);
        if (InventoryGui.instance) InventoryGui.instance.SetInventorySize(vanilla);
    }

    /// <summary>
    /// Makes the next Resize reread the saved cap and extra count from the player's data.
    /// </summary>
    public static void Forget() => _established = false;

    // --- the inventory and its capacity cut ---
    const string SlotsKey = "talmevik.slots", ExtraKey = "talmevik.extra";
    /// <summary>
    /// Capacity arithmetic uses this fixed width of eight, not the inventory's own width.
    /// </summary>
    const int Width = 8;
    static bool _established;
    static int _capOld;
    /// <summary>
    /// Cap starts unbounded, so no cell is dead until WantedMain sets it.
    /// </summary>
    public static int Cap = int.MaxValue, Bonus;

    // Grows or shrinks the main rows and shifts the rows below them along
    public static void Resize(Player player, int hNew) {
        // Changes the grid height, keeping the reserved rows and tail under the main rows. Items
        // past the new cut are pulled into the main rows or dropped, then the reserved and tail
        // rows are shifted by the row change.
        var inv = player.GetInventory(); int hOld = inv.GetHeight();
        int cap_old = _capOld, extra = 5;
        // On the first call, the old layout comes from the saved cap and extra count instead of
        // the live height, because the grid may have been loaded at a different size.
        if (!_established) {
            // With no saved cap, a drawn grid's own main rows are the old layout.
            cap_old = player.m_customData.TryGetValue(SlotsKey, out var s) && int.TryParse(s, out int v) ? v : Ready(inv) ? (hOld - 5 - Tail) * Width : Cap;
            // A cap saved without an extra count is read as the older two-row layout; nothing
            // saved at all means five.
            extra = player.m_customData.TryGetValue(ExtraKey, out var s2) && int.TryParse(s2, out int v2) ? v2
                : player.m_customData.ContainsKey(SlotsKey) ? OldExtra : 5;    // keys from the version with the smaller extra rows
            // Rebuilds the old height from the layout. Example: cap 32, extra 5, Tail 0 gives 4 +
            // 5 = 9.
            hOld = (cap_old + Width - 1) / Width + extra + Tail;
            _established = true;
        }
        int w = inv.GetWidth();
        // Old main rows. Example: 9 − 5 − 0 = 4.
        int hMain_old = hOld - extra - Tail;
        // Despite its name this holds the change in main rows. Example: hNew 10 gives 10 − 5 − 0 −
        // 4 = 1.
        int hMain_new = hNew - 5 - Tail - hMain_old;
        // Rows below the extra block also absorb any growth from the old extra count to five.
        // Example: extra 2 with a one-row change shifts the tail by 1 + 5 − 2 = 4, the reserved
        // rows by 1.
        int dExtra = hMain_new + 5 - extra;
        int dMain = hMain_new;
        if (dMain != 0 || dExtra != 0 || cap_old != Cap) {
            var all = inv.GetAllItems(); Temp.Clear();
            for (int i = 0; i < all.Count; i++) {
                var g = all[i].m_gridPos;
                // Items in the old main rows whose index now reaches the cut must leave before the
                // rows shift.
                if (g.y < hMain_old && g.y * w + g.x >= Cap) Temp.Add(all[i]);
            }
            // They may only go into rows that exist both before and after the change.
            int winCap = Mathf.Min(hMain_old, hNew - 5 - Tail);
            // With Epi.KeepItems set, an item that finds no room is kept in its dead cell rather
            // than dropped.
            for (int i = 0; i < Temp.Count; i++) if (!MoveInside(inv, Temp[i], w, winCap) && !Mods.Epi.KeepItems) player.DropItem(inv, Temp[i], Temp[i].m_stack);
            Temp.Clear();
            // Tail rows move by dExtra and the reserved rows by dMain, so their relative order is
            // kept.
            if (dMain != 0 || dExtra != 0) {
                all = inv.GetAllItems();
                for (int i = 0; i < all.Count; i++) { var o = all[i];
                    if (o.m_gridPos.y >= hMain_old + extra) o.m_gridPos.y += dExtra;
                    else if (o.m_gridPos.y >= hMain_old) o.m_gridPos.y += dMain;
                }
            }
        }
        // The current cap and five extra rows are saved so the next load knows this layout.
        inv.SetHeight(hNew);
        _capOld = Cap;
        player.m_customData[SlotsKey] = Cap.ToString();
        player.m_customData[ExtraKey] = 5.ToString();
        if (dMain != 0 || dExtra != 0 || cap_old != Cap) Changed(inv);
    }

    // The first free, unlocked cell below the hotbar row and within the cut
    static bool MoveInside(Inventory inv, ItemDrop.ItemData item, int w, int rows) {
        // Scans row-major from index w, skipping the hotbar row, up to the cut or rows × w,
        // whichever is smaller, and takes the first empty unlocked cell. It checks the player's
        // locks even when given another inventory.
        for (int s = w, n = Mathf.Min(Cap, rows * w); s < n; s++) {
            int x = s % w, y = s / w;
            if (inv.GetItemAt(x, y) != null || Locked(x, y)) continue;
            item.m_gridPos = new Vector2i(x, y); return true;
        }
        return false;
    }

    public static int Bottom(Inventory inv) => inv.GetHeight() - Tail;
    /// <summary>
    /// Drawn only when no other owner stands in and there are at least four main rows plus the five
    /// reserved ones above Tail.
    /// </summary>
    public static bool Ready(Inventory inv) => inv != null && !Bypass && inv.GetHeight() >= 9 + Tail;
    /// <summary>
    /// Under Azu the main-row count comes from AzuModel, but EqRow below still uses this layout's
    /// arithmetic.
    /// </summary>
    public static int MainRows(Inventory inv) => Azu ? AzuModel.MainRows(inv) : inv.GetHeight() - Tail - 5;
    public static int EqRow(Inventory inv) => inv.GetHeight() - Tail - 5;
    public static int QuickRow(Inventory inv) => EqRow(inv) + 1;

    // The rows our own cells cover
    public static bool IsReserved(Inventory inv, int y) => y >= inv.GetHeight() - Tail - 5 && y < inv.GetHeight() - Tail;

    public static bool IsEquipCell(Inventory inv, int x, int y) => CellSlot(inv, x, y) >= 0;
    /// <summary>
    /// Quick cells are the first QuickCount columns of the quick row, so column 7's Belt2 seat is
    /// never among them.
    /// </summary>
    public static bool IsQuickCell(Inventory inv, int x, int y) => Azu ? AzuModel.QuickAt(x, y) >= 0 : y == QuickRow(inv) && x < QuickCount;

    /// <summary>
    /// Reserved rows, tail rows and pinned cells are off limits to other code moving items.
    /// </summary>
    public static bool Guarded(Inventory inv, int x, int y) =>
        Azu ? AzuModel.Ready(inv) && (y >= AzuModel.MainRows(inv) || Locked(x, y)) : Ready(inv) && (y >= inv.GetHeight() - Tail - 5 || Locked(x, y));
    public static bool Fixed(Inventory inv, int x, int y) => Ready(inv) && IsEquipCell(inv, x, y);

    // Which equipment slot this item belongs in, if it is shown
    public static int SlotFor(ItemDrop.ItemData item) {
        // Slots from Head to Trinket are always returned; the quiver and pouch slots, and -1, pass
        // only when shown.
        int i = SlotRaw(item);
        return i < Quiver || Shown(i) ? i : -1;
    }

    // Is this item of a kind whose slot is not shown now
    public static bool OffSlot(ItemDrop.ItemData item) {
        // Items no mod slot claims are never off-slot, so vanilla armour is never unworn by
        // Unwear.
        if (item == null || item.m_shared == null) return false;
        if (Mods.Backpacks.IsBackpack(item)) return !Shown(Backpack);
        if (Mods.Quiver.Is(item) || Mods.Bbh.On && Mods.Bbh.Is(item)) return !Shown(Quiver);
        if (Mods.Rings.Any(item)) return !Mods.Rings.Slot;
        if (Mods.Jewels.NeckItem(item)) return !Mods.Jewels.NeckOn;
        if (Mods.Jewels.FingerItem(item)) return !Mods.Jewels.FingerOn;
        return false;
    }

    /// <summary>
    /// The order decides ties: mod slots are tested before the vanilla types, and a charm is placed
    /// on the wisp seat before the claimed-utility check can drop it.
    /// </summary>
    static int SlotRaw(ItemDrop.ItemData item) {
        if (Mods.Backpacks.IsBackpack(item)) return Backpack;
        if (Mods.Quiver.Is(item) || Mods.Bbh.Doll && Mods.Bbh.Is(item)) return Quiver;
        if (IsCharm(item)) return Wisp;
        if (Mods.MagicSupremacy.Owns(item)) return Belt2;
        // Only the one item Pov marks as the second utility goes to Belt2; other utilities
        // continue below.
        if (item.m_shared.m_itemType == ItemDrop.ItemData.ItemType.Utility && Mods.Pov.On && item == Mods.Pov.SecondUtility) return Belt2;
        // A utility someone else has claimed has no slot of ours
        if (item.m_shared.m_itemType == ItemDrop.ItemData.ItemType.Utility && CustomStore.Claimed(item)) return -1;
        // Neck and finger pieces are tested before rings, so an item that matches both goes to the
        // jewel slot.
        if (Mods.Jewels.IsNeck(item)) return Neck;
        if (Mods.Jewels.IsFinger(item)) return Finger;
        if (Mods.Rings.Is(item)) return Ring1;
        // Any type not listed, weapons included, has no equipment slot here.
        switch (item.m_shared.m_itemType) {
            case ItemDrop.ItemData.ItemType.Helmet: return Head;
            case ItemDrop.ItemData.ItemType.Chest: return Chest;
            case ItemDrop.ItemData.ItemType.Legs: return Legs;
            case ItemDrop.ItemData.ItemType.Shoulder: return Cape;
            case ItemDrop.ItemData.ItemType.Utility: return Belt;
            case ItemDrop.ItemData.ItemType.Trinket: return Trinket;
            default: return -1;
        }
    }

    // Will it land there, by our own cells' rules
    public static bool Fits(Inventory inv, ItemDrop.ItemData item, int x, int y) {
        // Seat cells go by Accepts. Quick cells take consumables, the action row anything but
        // coin, key cells keys and the wallet coin. Any other cell is answered false.
        int s = CellSlot(inv, x, y);
        if (s >= 0) return Accepts(s, item);
        if (IsQuickCell(inv, x, y)) return item.m_shared.m_itemType == ItemDrop.ItemData.ItemType.Consumable;
        // Reached only for action cells that are not the Wisp2 seat, since CellSlot handled that
        // column first.
        if (y == ActionRow(inv)) return x < ActionCount && !IsCoin(item);
        if (IsKeyCell(inv, x, y)) return IsKey(item);
        return IsWalletCell(inv, x, y) && IsCoin(item);
    }

    // A world container's inventory
    public static bool IsContainer(Inventory inv) => ContInv != null && inv == ContInv;

    // --- cells the auto-sort is not allowed to move ---
    public static bool Locked(int x, int y) => Locks.Count > 0 && Locks.Contains(y * 128 + x);
    /// <summary>
    /// Locked checks the player's set and CLocked the open container's. The Count test skips
    /// hashing while nothing is pinned.
    /// </summary>
    public static bool CLocked(int x, int y) => CLocks.Count > 0 && CLocks.Contains(y * 128 + x);

    /// <summary>
    /// Any other inventory reads its chest's locks from the ZDO on every call, and one with no
    /// chest gives false.
    /// </summary>
    public static bool LockedIn(Inventory inv, int x, int y) => IsPlayer(inv) ? Locked(x, y) : IsContainer(inv) ? CLocked(x, y) : LocksOf(inv)?.Contains(y * 128 + x) == true;

    public static HashSet<int> LocksOf(Inventory inv) => IsPlayer(inv) ? Locks : IsContainer(inv) ? CLocks : ChestLocks(inv);

    // A closed chest's locks, read from its own ZDO as OpenContainer does; null for no chest
    static HashSet<int> ChestLocks(Inventory inv) {
        // Looks the chest up by matching inventories and parses a fresh set each time. Changes to
        // that set are not written back by ToggleLock's container save, which only serves the open
        // container.
        var c = Core.Stock.All.Find(k => k && k.GetInventory() == inv);
        var zdo = c && View(c) ? View(c).GetZDO() : null;
        if (zdo == null) return null;
        var set = new HashSet<int>(); Parse(set, zdo.GetString(LockKey, "")); return set;
    }

    public static int LockedCount(Inventory inv) { var s = LocksOf(inv); return s == null ? 0 : s.Count; }

    /// <summary>
    /// Flips a cell's pin and returns its new state. An inventory with no lock set gives false and
    /// plays no click.
    /// </summary>
    public static bool ToggleLock(Inventory inv, int x, int y) {
        var set = LocksOf(inv);
        if (set == null) return false;
        int key = y * 128 + x;
        if (!set.Remove(key)) set.Add(key);
        Core.Click.Play();
        // Player pins go to custom data; any other inventory's pins are saved through
        // SaveContainer, which writes the open container's set.
        if (IsPlayer(inv)) Save(); else SaveContainer();
        return set.Contains(key);
    }

    /// <summary>
    /// Text form is "x.y" pairs joined by commas. Entries with no dot, a leading dot or unparsable
    /// numbers are skipped, and the set is cleared first.
    /// </summary>
    static void Parse(HashSet<int> set, string s) {
        set.Clear();
        if (string.IsNullOrEmpty(s)) return;
        var parts = s.Split(',');
        for (int i = 0; i < parts.Length; i++) {
            int dot = parts[i].IndexOf('.');
            if (dot > 0 && int.TryParse(parts[i].Substring(0, dot), out int x) && int.TryParse(parts[i].Substring(dot + 1), out int y))
                set.Add(y * 128 + x);
        }
    }
    static string Format(HashSet<int> set) {
        Sb.Length = 0;
        // Example: key 259 is written "3.2", since 259 % 128 = 3 and 259 / 128 = 2.
        foreach (int k in set) { if (Sb.Length > 0) Sb.Append(','); Sb.Append(k % 128).Append('.').Append(k / 128); }
        return Sb.ToString();
    }
    public static void Load(Player player) {
        Locks.Clear();
        // Pins are cleared first, so a player with no saved value starts with none.
        if (player == null || !player.m_customData.TryGetValue(LockKey, out var s)) return;
        Parse(Locks, s);
    }
    static void Save() {
        var p = Player.m_localPlayer; if (!p) return;
        p.m_customData[LockKey] = Format(Locks);
    }

    // The container's locks ride its own ZDO
    public static void OpenContainer(Container c) {
        // Remembers the container and loads its pins from the ZDO. A missing container or view
        // leaves the set empty.
        Current = c;
        ContInv = c ? c.GetInventory() : null;
        CLocks.Clear();
        if (!c) return;
        var nview = View(c);
        var zdo = nview ? nview.GetZDO() : null;
        if (zdo != null) Parse(CLocks, zdo.GetString(LockKey, ""));
    }
    public static void CloseContainer() { Current = null; ContInv = null; CLocks.Clear(); }

    // Written only by the owner of the container's ZDO
    static void SaveContainer() {
        if (!Current) return;
        var nview = View(Current);
        var zdo = nview ? nview.GetZDO() : null;
        // Non-owners skip the write, so their toggles stay local until the container is reopened.
        if (zdo != null && nview.IsOwner()) zdo.Set(LockKey, Format(CLocks));
    }

    /// <summary>
    /// The inventory's change callback, if any, is what redraws or saves after the direct m_gridPos
    /// edits here.
    /// </summary>
    public static void Changed(Inventory inv) => inv.m_onChanged?.Invoke();

    // --- where pickups prefer ---
    public static Vector2i FindMain(Inventory inv, bool topFirst) {
        // Vanilla mode or a top-first item searches from the top, TopDown mode always from the
        // top. The remaining mode fills rows 1 onward and the hotbar last.
        var m = Plugin.PickupOrder.Value;
        if (m == Plugin.PickupMode.Vanilla | topFirst) return Find(inv, topFirst, MainRows(inv), Locks);
        if (m == Plugin.PickupMode.TopDown) return Find(inv, true, MainRows(inv), Locks);
        int rows = MainRows(inv), w = inv.GetWidth();
        bool lk = Locks.Count > 0;
        int cap = Cap;
        // Example with 4 rows: y goes 1, 2, 3, then 0.
        for (int i = 1; i <= rows; i++) {
            int y = i == rows ? 0 : i;   // the hotbar row last
            for (int x = 0; x < w; x++)
                if (y * w + x < cap && (!lk || !Locks.Contains(y * 128 + x)) && inv.GetItemAt(x, y) == null) return new Vector2i(x, y);
        }
        return new Vector2i(-1, -1);
    }

    // `locks` belongs to the inventory being asked about
    public static Vector2i Find(Inventory inv, bool topFirst, int rows, HashSet<int> locks) {
        int w = inv.GetWidth();
        // A null or empty lock set skips the lookup entirely.
        bool lk = locks != null && locks.Count > 0;
        int cap = IsPlayer(inv) ? Cap : int.MaxValue;   // no cut outside the player's own
        if (topFirst) {
            for (int y = 0; y < rows; y++)
                for (int x = 0; x < w; x++)
                    if (y * w + x < cap && (!lk || !locks.Contains(y * 128 + x)) && inv.GetItemAt(x, y) == null) return new Vector2i(x, y);
        } else {
            for (int y = rows - 1; y >= 0; y--)
                for (int x = 0; x < w; x++)
                    if (y * w + x < cap && (!lk || !locks.Contains(y * 128 + x)) && inv.GetItemAt(x, y) == null) return new Vector2i(x, y);
        }
        return new Vector2i(-1, -1);
    }

    public static int FreeMain(Inventory inv) => Free(inv, MainRows(inv), Locks);

    // Free cells, within the cut and by the same lock rule the search applies
    public static int Free(Inventory inv, int rows, HashSet<int> locks) {
        // Counts items in the first rows and subtracts them from the room there. For the player
        // that room is cut at Cap. Example: Cap 36, 30 items and two pinned empty cells leave 4.
        var all = inv.GetAllItems();
        int inWindow = 0;
        for (int i = 0; i < all.Count; i++) if (all[i].m_gridPos.y < rows) inWindow++;
        int free = (IsPlayer(inv) ? Mathf.Min(Cap, rows * inv.GetWidth()) : rows * inv.GetWidth()) - inWindow;
        // A locked cell empty right now is not room either
        if (locks != null && locks.Count > 0) foreach (int k in locks) { int y = k / 128; if (y < rows && inv.GetItemAt(k % 128, y) == null) free--; }
        return free < 0 ? 0 : free;
    }

    // Moves an item into its slot's cell
    public static void Relocate(Inventory inv, ItemDrop.ItemData item) {
        // Moves the item into its home seat, or into the second seat for a charm or ring whose
        // first seat is worn. Anything unworn already there swaps into the item's old cell; a worn
        // occupant blocks the move.
        int i = SlotFor(item);
        if (i < 0 || !inv.ContainsItem(item)) return;
        var p = SlotCell(inv, i);
        // Already home, nothing changes and no event fires.
        if (item.m_gridPos == p) return;
        var q = inv.GetItemAt(p.x, p.y);
        if (q != null && q != item && q.m_equipped && i == Wisp) { p = SlotCell(inv, Wisp2); if (item.m_gridPos == p) return; q = inv.GetItemAt(p.x, p.y); }   // a second charm's own seat
        if (q != null && q.m_equipped && i == Ring1) { p = SlotCell(inv, Ring2); if (item.m_gridPos == p) return; q = inv.GetItemAt(p.x, p.y); }   // a second ring takes the other seat
        if (q != null && q.m_equipped) return;   // a worn piece already holds the seat
        // The displaced item takes the moving item's old cell, so the grid keeps one item per
        // cell.
        var home = item.m_gridPos;
        if (q != null) q.m_gridPos = home;
        item.m_gridPos = p;
        Changed(inv);
    }

    // The worn partner of the slot at this cell
    public static ItemDrop.ItemData PartnerOf(Inventory inv, int x, int y) {
        // Returns the worn second piece tied to the seat at this cell, or null.
        if (!Ready(inv)) return null;
        int s = CellSlot(inv, x, y);
        if (s == Wisp) {
            var p = SlotCell(inv, Wisp2); var q = inv.GetItemAt(p.x, p.y);
            if (q == null || !q.m_equipped) return null;
            return q;
        }
        // If MagicSupremacy is on but no worn item of its own sits on Belt2, the Pov check below
        // still gets its turn.
        if (s == Belt && Mods.MagicSupremacy.On) {
            var p = SlotCell(inv, Belt2); var q = inv.GetItemAt(p.x, p.y);
            if (q != null && q.m_equipped && Mods.MagicSupremacy.Owns(q)) return q;
        }
        if (s == Belt && Mods.Pov.On) {
            var q = Mods.Pov.SecondUtility;
            if (q == null || !q.m_equipped || !inv.ContainsItem(q)) return null;
            return q;
        }
        return null;
    }

    // Moves a worn second charm onto the wisp's seat when that seat holds nothing worn
    public static void Settle(Inventory inv) {
        // Triggers only when the Wisp2 seat holds a worn item and the wisp seat holds nothing
        // worn; any unworn item on the wisp seat trades places.
        if (!Ready(inv)) return;
        var c = SlotCell(inv, Wisp); var partner = inv.GetItemAt(c.x, c.y);
        var p = SlotCell(inv, Wisp2); var wisp = inv.GetItemAt(p.x, p.y);
        if (wisp == null || !wisp.m_equipped || (partner != null && partner.m_equipped)) return;
        if (partner != null) partner.m_gridPos = wisp.m_gridPos;
        wisp.m_gridPos = c;
        Changed(inv);
    }

    // Move an item off an equipment cell
    public static void Evict(Inventory inv, ItemDrop.ItemData item) {
        // Items not on a seat cell are left alone.
        if (!IsEquipCell(inv, item.m_gridPos.x, item.m_gridPos.y)) return;
        // With no free main cell the item stays where it is.
        var cell = FindMain(inv, TopFirst(item));
        if (cell.x < 0) return;
        item.m_gridPos = cell;
        Changed(inv);
    }

    // Moves out what sits where it may not: wrong reserved cells, cells past
    // the cut, oversized stacks and the rows below the bottom
    public static void Migrate(Inventory inv, Player player) {
        // Gathers items that break the layout: misfits in reserved rows, items in dead cells,
        // oversized stacks except coin kept by the wallet, and non-ammo below the bottom. Each
        // then goes to the pouch, is split, moves to the quick strip or the main rows, or is
        // dropped.
        var all = inv.GetAllItems(); Temp.Clear();
        for (int i = 0; i < all.Count; i++) {
            var o = all[i]; int y = o.m_gridPos.y;
            if (IsReserved(inv, y) && !Fits(inv, o, o.m_gridPos.x, y)) Temp.Add(o);
            else if (Dead(inv, o.m_gridPos.x, y) || o.m_stack > o.m_shared.m_maxStackSize && !IsWalletCell(inv, o.m_gridPos.x, y) && !(WalletOn && IsCoin(o))) Temp.Add(o);
            // Ammunition stays below the bottom
            else if (y >= Bottom(inv) && o.m_shared.m_itemType != ItemDrop.ItemData.ItemType.Ammo && o.m_shared.m_itemType != ItemDrop.ItemData.ItemType.AmmoNonEquipable) Temp.Add(o);
        }
        // Nothing to move clears the stranded count and skips the change event.
        if (Temp.Count == 0) { Mods.Epi.Stranded = 0; return; }
        int quickRow = QuickRow(inv);
        bool keep = Mods.Epi.KeepItems;    // then nothing is dropped, only counted
        int stranded = 0;
        for (int k = 0; k < Temp.Count; k++) {
            var o = Temp[k];
            bool done = false;
            // The pouch logic gets the first chance to take the item; if it does, no other
            // placement is tried.
            if (Pouch.Take(inv, o)) continue;
            // A stack over its own cap splits into portions that fit
            if (o.m_stack > o.m_shared.m_maxStackSize && !Pouch.Split(inv, player, o, keep)) stranded++;
            // Consumables try the first empty quick cell before the main rows.
            if (o.m_shared.m_itemType == ItemDrop.ItemData.ItemType.Consumable) for (int x = 0; x < QuickCount && !done; x++) if (inv.GetItemAt(x, quickRow) == null) { o.m_gridPos = new Vector2i(x, quickRow); done = true; }
            if (done) continue;
            var cell = FindMain(inv, TopFirst(o));
            // No main cell: with KeepItems the item stays and is counted in Stranded, otherwise
            // its whole stack is dropped.
            if (cell.x >= 0) o.m_gridPos = cell;
            else if (keep) stranded++; else player.DropItem(inv, o, o.m_stack);
        }
        Temp.Clear();
        Mods.Epi.Stranded = stranded;
        Changed(inv);
    }

    // Anything below the bottom row
    public static bool HasTailItems(Inventory inv) {
        // True as soon as one item sits at or below the first tail row.
        var all = inv.GetAllItems(); int bottom = Bottom(inv);
        for (int i = 0; i < all.Count; i++) if (all[i].m_gridPos.y >= bottom) return true;
        return false;
    }

    // Back onto the main rows, or dropped where there is no room
    public static void SpillTail(Inventory inv, Player player) {
        // Every tail item moves into the main rows by its own search order, or is dropped whole
        // when there is no room.
        var all = inv.GetAllItems(); int bottom = Bottom(inv);
        Temp.Clear();
        for (int i = 0; i < all.Count; i++) if (all[i].m_gridPos.y >= bottom) Temp.Add(all[i]);
        for (int i = 0; i < Temp.Count; i++) {
            var o = Temp[i];
            var cell = FindMain(inv, TopFirst(o));
            if (cell.x >= 0) o.m_gridPos = cell; else player.DropItem(inv, o, o.m_stack);
        }
        Temp.Clear(); Changed(inv);
    }

    // Weapons, shields, tools and the like to the top rows
    static bool TopFirst(ItemDrop.ItemData item) {
        // Weapons, tools, shields, utilities, misc and trinkets search from the top; everything
        // else from the bottom.
        if (item.IsWeapon()) return true;
        var t = item.m_shared.m_itemType;
        return t == ItemDrop.ItemData.ItemType.Tool || t == ItemDrop.ItemData.ItemType.Shield
            || t == ItemDrop.ItemData.ItemType.Utility || t == ItemDrop.ItemData.ItemType.Misc
            || t == ItemDrop.ItemData.ItemType.Trinket;
    }

    /// <summary>
    /// Does nothing unless some layout is drawn, then uses the quick item the same way UseAction
    /// does.
    /// </summary>
    public static void UseQuick(Player player, int i) {
        var inv = player.GetInventory();
        if (!Draw(inv)) return;
        var item = QuickItem(inv, i);
        if (item != null) player.UseItem(null, item, false);
    }

    public static ItemDrop.ItemData QuickItem(Inventory inv, int i) {
        // Under Azu the quick cell comes from AzuModel; a negative column means no such seat.
        if (Azu) { var c = AzuModel.CellOfQuick(i); return c.x >= 0 && inv != null ? inv.GetItemAt(c.x, c.y) : null; }
        return Ready(inv) ? inv.GetItemAt(i, QuickRow(inv)) : null;
    }

    // --- sort orders ---
    public static int Category(ItemDrop.ItemData item) {
        // 0 weapons, shields, ammo and torches; 1 armour and worn pieces; 2 tools; 3 consumables;
        // 4 anything else. The first index of Kinds follows these numbers.
        switch (item.m_shared.m_itemType) {
            case ItemDrop.ItemData.ItemType.OneHandedWeapon: case ItemDrop.ItemData.ItemType.Bow:
            case ItemDrop.ItemData.ItemType.Shield: case ItemDrop.ItemData.ItemType.Ammo:
            case ItemDrop.ItemData.ItemType.TwoHandedWeapon: case ItemDrop.ItemData.ItemType.Torch:
            case ItemDrop.ItemData.ItemType.TwoHandedWeaponLeft: case ItemDrop.ItemData.ItemType.AmmoNonEquipable: return 0;
            case ItemDrop.ItemData.ItemType.Helmet: case ItemDrop.ItemData.ItemType.Chest: case ItemDrop.ItemData.ItemType.Legs:
            case ItemDrop.ItemData.ItemType.Hands: case ItemDrop.ItemData.ItemType.Shoulder:
            case ItemDrop.ItemData.ItemType.Utility: case ItemDrop.ItemData.ItemType.Trinket: return 1;
            case ItemDrop.ItemData.ItemType.Tool: case ItemDrop.ItemData.ItemType.Attach_Atgeir: return 2;
            case ItemDrop.ItemData.ItemType.Consumable: return 3;
            default: return 4;
        }
    }

    // Hp, stamina, eitr — whichever dominates wins
    public static int Food(ItemDrop.ItemData.SharedData s) {
        // Returns 1 health, 2 stamina, 3 eitr, 4 mixed, 5 no food values, and 0 for
        // non-consumables. Example: 20/20/60 is eitr; 50/20/0 is health; 30/25/0 is mixed.
        if (s.m_itemType != ItemDrop.ItemData.ItemType.Consumable) return 0;
        float h = s.m_food, g = s.m_foodStamina, t = s.m_foodEitr;
        if (h <= 0 && g <= 0 && t <= 0) return 5;
        if (h < t * 0.5f && g < t * 0.5f) return 3;
        if (g < h * 0.5f) return 1;
        if (h < g * 0.5f) return 2;
        return 4;
    }

    /// <summary>
    /// Returns an index into Kinds[cat], so the numbers must stay in step with those string lists.
    /// Categories without a list give -1.
    /// </summary>
    public static int Kind(ItemDrop.ItemData item, int cat) {
        var s = item.m_shared;
        switch (cat) {
            case 0:
                switch (s.m_itemType) {
                    case ItemDrop.ItemData.ItemType.Shield: return 11;
                    case ItemDrop.ItemData.ItemType.Ammo: case ItemDrop.ItemData.ItemType.AmmoNonEquipable: return 12;
                    case ItemDrop.ItemData.ItemType.Torch: return 13;
                }
                // Weapons fall back to the skill they train; any other skill, torches included
                // above, maps to 13, "SubOther".
                switch (s.m_skillType) {
                    case Skills.SkillType.Swords: return 0;
                    case Skills.SkillType.Axes: return 1;
                    case Skills.SkillType.Clubs: return 2;
                    case Skills.SkillType.Spears: return 3;
                    case Skills.SkillType.Polearms: return 4;
                    case Skills.SkillType.Knives: return 5;
                    case Skills.SkillType.Unarmed: return 6;
                    case Skills.SkillType.Bows: return 7;
                    case Skills.SkillType.Crossbows: return 8;
                    case Skills.SkillType.ElementalMagic: case Skills.SkillType.BloodMagic: return 9;
                    case Skills.SkillType.Pickaxes: return 10;
                    default: return 13;
                }
            case 1:
                switch (s.m_itemType) {
                    case ItemDrop.ItemData.ItemType.Helmet: return 0;
                    case ItemDrop.ItemData.ItemType.Chest: return 1;
                    case ItemDrop.ItemData.ItemType.Legs: return 2;
                    case ItemDrop.ItemData.ItemType.Shoulder: return 3;
                    case ItemDrop.ItemData.ItemType.Utility: return 4;
                    case ItemDrop.ItemData.ItemType.Trinket: return 5;
                    default: return 6;
                }
            case 3: int f = Food(Cooked.Food(s)); return f == 0 ? 4 : f - 1;   // ready-made meals read the raw item's own numbers
            default: return -1;
        }
    }

    /// <summary>
    /// Without the hotbar, sorting starts at row 1; only the main rows are sorted, with the
    /// player's pins.
    /// </summary>
    public static void SortPlayer(Inventory inv, int mode, bool includeHotbar) => Sort(inv, mode, includeHotbar ? 0 : 1, MainRows(inv), Locks);

    // A container has no strip or equipment rows
    public static void SortContainer(Inventory inv, int mode) => Sort(inv, mode, 0, inv.GetHeight(), CLocks);

    /// <summary>
    /// Takes the unpinned items in rows start..rows−1 and merges like stacks. It then orders them
    /// by mode, name, quality, level and stack size, and lays them into the same rows' unpinned
    /// cells row-major within the cut.
    /// </summary>
    public static void Sort(Inventory inv, int mode, int start, int rows, HashSet<int> locks) {
        int width = inv.GetWidth();
        var all = inv.GetAllItems();
        Temp.Clear();
        for (int i = 0; i < all.Count; i++) {
            var o = all[i]; int y = o.m_gridPos.y;
            // Pinned cells keep their items out of the sort, and their cells are left out of the
            // layout below.
            if (y >= start && y < rows && !locks.Contains(y * 128 + o.m_gridPos.x)) Temp.Add(o);
        }
        // Same thing into fewer stacks
        Stacks.Clear();
        // Walks backward, topping up the last-seen stack of each key from the current one. Example
        // with max 50: 30, then 40 gives 50 and 20; 20 becomes the target, and a following 10
        // brings it to 30 and is removed.
        for (int i = Temp.Count - 1; i >= 0; i--) {
            var o = Temp[i]; int max = o.m_shared.m_maxStackSize;
            if (max <= 1) continue;
            var key = o.m_shared.m_name + "|" + o.m_quality + "|" + o.m_worldLevel;
            if (Stacks.TryGetValue(key, out var first) && first.m_stack < max) {
                int n = Mathf.Min(max - first.m_stack, o.m_stack);
                first.m_stack += n; o.m_stack -= n;
                // An emptied stack leaves the inventory; RemoveAt is safe because the walk runs
                // backward.
                if (o.m_stack == 0) { inv.RemoveItem(o); Temp.RemoveAt(i); continue; }
            }
            // The current stack becomes the fill target once it survives, so a full target hands
            // over to the next partial one.
            Stacks[key] = o;
        }
        // Names by the player's own language
        var lang = Core.Loc.Stamp;
        if (_names == null || _names.Length < Temp.Count || lang != _lang) {
            _lang = lang; _names = new string[Mathf.Max(64, Temp.Count)];
        }
        // Each item's row temporarily holds its index into _names, so the comparer looks names up
        // without translating again.
        for (int i = 0; i < Temp.Count; i++) { Temp[i].m_gridPos = new Vector2i(-2, i); _names[i] = Core.Loc.Item(Temp[i].m_shared.m_name); }
        Temp.Sort((a, b) => {
            int r;
            // Mode 1 puts the heaviest first, mode 2 groups by Category; any mode then orders by
            // name, higher quality, higher Ves level and bigger stack.
            if (mode == 1) { r = b.GetWeight(-1).CompareTo(a.GetWeight(-1)); if (r != 0) return r; }
            else if (mode == 2) { r = Category(a).CompareTo(Category(b)); if (r != 0) return r; }
            r = string.CompareOrdinal(_names[a.m_gridPos.y], _names[b.m_gridPos.y]);
            if (r != 0) return r;
            r = b.m_quality.CompareTo(a.m_quality);
            if (r == 0) r = Mods.Ves.Level(b).CompareTo(Mods.Ves.Level(a));
            return r == 0 ? b.m_stack.CompareTo(a.m_stack) : r;
        });
        Cells.Clear();
        // The cut applies only to the player's inventory; containers use every unpinned cell.
        int cap = IsPlayer(inv) ? Cap : int.MaxValue;
        for (int y = start; y < rows; y++)
            for (int x = 0; x < width; x++)
                if (y * width + x < cap && !locks.Contains(y * 128 + x)) Cells.Add(new Vector2i(x, y));
        // Items are paired with cells in order; if there are more items than cells, the extras
        // keep their temporary positions.
        for (int i = 0; i < Temp.Count && i < Cells.Count; i++) Temp[i].m_gridPos = Cells[i];
        Temp.Clear();
        Changed(inv);
    }
}

}
