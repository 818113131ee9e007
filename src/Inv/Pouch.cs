using System;
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace LanlaNia.Inv;

/// <summary>
///     The wallet and the key pouch both live in the pouch row.
///     <para>
///         <b>Wallet.</b> Every coin picked up joins one stack in the wallet cell of the
///         pouch row, which may grow past the coin's normal stack size.
///     </para>
///     <para>
///         <b>Keys.</b> One key per pouch cell, filling from the front. When the pouch is
///         full, the key is not taken: <see cref="CanTake"/> and <see cref="Add"/> are the
///         two places that decide.
///     </para>
///     <para>
///         Valheim saves one stack per cell, so a wallet above the per-cell cap is noted in
///         customData and put back on load.
///     </para>
/// </summary>
public static class Pouch
{
    /// <summary>customData key for the wallet level the save cannot hold on its own.</summary>
    public const string WalletKey = "talmevik.wallet";

    /// <summary>Inventory.m_inventory - the backing list, bypassing every check in the class.</summary>
    private static readonly AccessTools.FieldRef<Inventory, List<ItemDrop.ItemData>> Items =
        AccessTools.FieldRefAccess<Inventory, List<ItemDrop.ItemData>>("m_inventory");

    /// <summary>Inventory.Changed(revalidate, equivalence) - a private instance method.</summary>
    private static readonly Action<Inventory, bool, bool> ChangedFn =
        AccessTools.MethodDelegate<Action<Inventory, bool, bool>>(
            AccessTools.Method(typeof(Inventory), "Changed", new[] { typeof(bool), typeof(bool) }));

    /// <summary>Reused by every scan, so nothing allocates during an update.</summary>
    private static readonly List<ItemDrop.ItemData> Temp = new(16);

    /// <summary>The coin stack noted by <see cref="BeforeSave"/> until <see cref="AfterSave"/>.</summary>
    private static ItemDrop.ItemData _saved;

    /// <summary>The coin's true stack while the save writes the capped one.</summary>
    private static int _full;

    /// <summary>The inventory BeforeGrave enlarged, until AfterGrave restores its height.</summary>
    private static Inventory _grave;

    /// <summary>The height it had before.</summary>
    private static int _graveH = -1;

    /// <summary>
    /// Passes revalidate true and equivalence false to the game's private Changed.
    /// </summary>
    private static void Changed(Inventory inv) => ChangedFn(inv, true, false);

    private static Vector2i WalletCell(Inventory inv) => new(2, Slots.PouchRow(inv));

    /// <summary>Whether the pouch can take this item right now.</summary>
    public static bool CanTake(Inventory inv, ItemDrop.ItemData item)
    {
        if (Slots.WalletOn && Slots.IsCoin(item))
        {
            return WalletFree(inv);
        }
        return Slots.KeysOn && Slots.IsKey(item) && FreeKey(inv).x >= 0;
    }

    /// <summary>True when the wallet cell is empty or already holds coin.</summary>
    private static bool WalletFree(Inventory inv)
    {
        // Read at column 2 of the pouch row, the same cell WalletCell returns.
        ItemDrop.ItemData at = inv.GetItemAt(2, Slots.PouchRow(inv));
        return at == null || Slots.IsCoin(at);
    }

    /// <summary>The first empty key cell, filling from the front - (-1,-1) if none is free.</summary>
    private static Vector2i FreeKey(Inventory inv)
    {
        int row = Slots.PouchRow(inv);
        // Only the first KeyCount cells of the pouch row are key cells.
        for (int x = 0; x < Slots.KeyCount; x++)
        {
            if (inv.GetItemAt(x, row) == null)
            {
                return new Vector2i(x, row);
            }
        }
        return new Vector2i(-1, -1);
    }

    /// <summary>Files the picked-up item in the pouch - false if it does not belong there or cannot fit.</summary>
    public static bool Add(Inventory inv, ItemDrop.ItemData item)
    {
        if (item == null || item.m_stack <= 0)
        {
            return false;
        }
        // A coin that cannot enter the wallet falls through and is refused, since a coin is never
        // a key.
        if (Slots.WalletOn && Slots.IsCoin(item) && WalletFree(inv))
        {
            ItemDrop.ItemData wallet = Slots.WalletItem(inv);
            if (wallet == null)
            {
                item.m_gridPos = WalletCell(inv);
                // Added straight to the backing list, so the game's own fit and stack checks do
                // not cap the wallet.
                Items(inv).Add(item);
            }
            else
            {
                // Joins the existing wallet with no upper limit; the picked-up item itself is not
                // placed in the list.
                wallet.m_stack += item.m_stack;
                if (item.m_cheated)
                {
                    // A cheated flag on any coin taken in marks the whole wallet.
                    wallet.m_cheated = true;
                }
            }
            Changed(inv);
            return true;
        }
        if (Slots.KeysOn && Slots.IsKey(item))
        {
            Vector2i free = FreeKey(inv);
            if (free.x < 0)
            {
                return false;
            }
            item.m_gridPos = free;
            Items(inv).Add(item);
            Changed(inv);
            return true;
        }
        return false;
    }

    /// <summary>Moves an item already in the inventory down into the pouch - false if it cannot fit.</summary>
    public static bool Take(Inventory inv, ItemDrop.ItemData it)
    {
        Vector2i pos = it.m_gridPos;
        // A coin already in the wallet cell is skipped, otherwise it would be merged into itself.
        if (Slots.WalletOn && Slots.IsCoin(it) && !Slots.IsWalletCell(inv, pos.x, pos.y) && WalletFree(inv))
        {
            ItemDrop.ItemData wallet = Slots.WalletItem(inv);
            if (wallet == null)
            {
                it.m_gridPos = WalletCell(inv);
            }
            else
            {
                // The merged stack leaves the list, so callers must not be iterating the live item
                // list.
                wallet.m_stack += it.m_stack;
                Items(inv).Remove(it);
            }
            // Take does not call Changed; the caller raises it once after all moves.
            return true;
        }
        if (Slots.KeysOn && Slots.IsKey(it) && !Slots.IsKeyCell(inv, pos.x, pos.y))
        {
            Vector2i free = FreeKey(inv);
            if (free.x < 0)
            {
                return false;
            }
            it.m_gridPos = free;
            return true;
        }
        return false;
    }

    /// <summary>
    ///     Breaks a stack above its maximum into full stacks in the main block. What does not
    ///     fit is dropped in front of the player, or the call fails when <paramref name="keep"/> is set.
    /// </summary>
    public static bool Split(Inventory inv, Player player, ItemDrop.ItemData it, bool keep)
    {
        int maxStack = it.m_shared.m_maxStackSize;
        while (it.m_stack > maxStack)
        {
            Vector2i free = Slots.FindMain(inv, false);

            ItemDrop.ItemData next = it.Clone();
            // The clone carries the overflow, capped at one full stack; 230 coins with max 100
            // send 100, then 30, leaving 100 behind.
            next.m_stack = Mathf.Min(maxStack, it.m_stack - maxStack);

            if (free.x < 0)
            {
                // With keep set, any pieces already placed or dropped stay where they are; only
                // the remainder beyond this point is left in the stack.
                if (keep)
                {
                    return false;
                }
                // Dropped a metre ahead of and above the player so it does not land inside them.
                ItemDrop.DropItem(next, next.m_stack,
                    player.transform.position + player.transform.forward + Vector3.up,
                    player.transform.rotation);
            }
            else
            {
                next.m_gridPos = free;
                Items(inv).Add(next);
            }
            it.m_stack -= next.m_stack;
        }
        return true;
    }

    /// <summary>Pulls any coin or key that landed in the main block into the pouch.</summary>
    public static void Collect(Inventory inv)
    {
        if (!Slots.WalletOn && !Slots.KeysOn)
        {
            return;
        }
        // Collected first and taken after, because Take may remove items from the list being scanned.
        Temp.Clear();
        List<ItemDrop.ItemData> all = inv.GetAllItems();
        for (int i = 0; i < all.Count; i++)
        {
            ItemDrop.ItemData it = all[i];
            // Equipped items are never moved into the pouch.
            if (it.m_equipped)
            {
                continue;
            }
            bool stray =
                (Slots.IsCoin(it) && Slots.WalletOn && !Slots.IsWalletCell(inv, it.m_gridPos.x, it.m_gridPos.y)) ||
                (Slots.KeysOn && Slots.IsKey(it) && !Slots.IsKeyCell(inv, it.m_gridPos.x, it.m_gridPos.y));
            if (stray)
            {
                Temp.Add(it);
            }
        }
        bool moved = false;
        for (int i = 0; i < Temp.Count; i++)
        {
            // Take returns false for a key with no free cell; the key stays where it is.
            moved |= Take(inv, Temp[i]);
        }
        Temp.Clear();
        if (moved)
        {
            Changed(inv);
        }
    }

    /// <summary>
    ///     Coins merged onto the wallet cell join its stack without a cap. Returns false when
    ///     the merge has been done here.
    /// </summary>
    public static bool MergeAt(Inventory inv, ItemDrop.ItemData item, ref int amount, int x, int y, ref bool result)
    {
        if (!Slots.IsCoin(item))
        {
            return true;
        }
        int cap = item.m_shared.m_maxStackSize;
        if (Slots.IsWalletCell(inv, x, y))
        {
            ItemDrop.ItemData dest = inv.GetItemAt(x, y);
            // An empty wallet cell, a drop onto itself, or a cell holding anything but coin is left
            // to the normal merge.
            if (dest == null || dest == item || !Slots.IsCoin(dest))
            {
                return true;
            }
            // Moves no more than the dragged stack holds, and the destination grows without any
            // cap.
            int add = Mathf.Min(amount, item.m_stack);
            dest.m_stack += add;
            item.m_stack -= add;
            Changed(inv);
            result = true;
            // Returning false tells the caller the merge was handled here and result holds its
            // outcome.
            return false;
        }
        // Outside the wallet cell the requested amount is cut to one stack only while the wallet
        // is off.
        if (!Slots.WalletOn && amount > cap)
        {
            // With the wallet switched off coins stack normally.
            amount = cap;
        }
        return true;
    }

    /// <summary>
    ///     Saving shrinks every cell to MaxStackSize, so a full wallet is noted in customData
    ///     and put back on load.
    /// </summary>
    public static void BeforeSave(Player player)
    {
        _saved = null;
        Inventory inv = player.GetInventory();
        if (inv == null)
        {
            return;
        }
        ItemDrop.ItemData coin = inv.GetItemAt(2, Slots.PouchRow(inv));
        if (coin != null && Slots.IsCoin(coin) && coin.m_stack > coin.m_shared.m_maxStackSize)
        {
            // The true count is written before the stack is capped, so the save holds both the
            // capped cell and the real level.
            player.m_customData[WalletKey] = coin.m_stack.ToString();
            _saved = coin;
            _full = coin.m_stack;
            // The cell is cut to the maximum only for the duration of the save; AfterSave must run
            // to put the full count back.
            coin.m_stack = coin.m_shared.m_maxStackSize;
        }
        else
        {
            // Nothing to keep in the pouch this time, so an older record does not come back.
            player.m_customData.Remove(WalletKey);
        }
    }

    /// <summary>Puts the wallet back once the save has been written out.</summary>
    public static void AfterSave()
    {
        // No wallet was capped by the last BeforeSave, so there is nothing to restore.
        if (_saved == null)
        {
            return;
        }
        _saved.m_stack = _full;
        _saved = null;
    }

    /// <summary>Reads the wallet level back off the save - see <see cref="BeforeSave"/>.</summary>
    public static void Restore(Player player)
    {
        if (!player.m_customData.TryGetValue(WalletKey, out string raw))
        {
            return;
        }
        // Taken first, so a bad value cannot come back through a re-save either.
        player.m_customData.Remove(WalletKey);
        if (!int.TryParse(raw, out int wallet))
        {
            return;
        }
        Inventory inv = player.GetInventory();
        ItemDrop.ItemData coin = inv.GetItemAt(2, Slots.PouchRow(inv));
        // A record at or below the loaded stack is ignored, so restoring never lowers a wallet.
        if (coin == null || !Slots.IsCoin(coin) || coin.m_stack >= wallet)
        {
            return;
        }
        coin.m_stack = wallet;
        Changed(inv);
    }

    /// <summary>
    ///     Before a grave is made from the player's inventory, every coin stack above its
    ///     maximum is split into full stacks placed in temporary extra rows, so the grave
    ///     holds all of it. <see cref="AfterGrave"/> takes the rows off again.
    /// </summary>
    public static void BeforeGrave(Inventory original)
    {
        // Cleared first so a grave for another inventory never restores a height recorded earlier.
        _grave = null;
        if (!Slots.IsPlayer(original))
        {
            return;
        }
        List<ItemDrop.ItemData> all = original.GetAllItems();
        Temp.Clear();
        int rows = 0;
        for (int i = 0; i < all.Count; i++)
        {
            ItemDrop.ItemData it = all[i];
            int max = it.m_shared.m_maxStackSize;
            if (it.m_stack <= max || it.m_equipped || !Slots.IsCoin(it))
            {
                continue;
            }
            Temp.Add(it);
            // Pieces a stack above its maximum needs besides itself: (stack - 1) / max, e.g. 250
            // coins with max 100 keep 100 in place and add 2 pieces.
            rows += (it.m_stack - 1) / max;
        }
        if (Temp.Count == 0)
        {
            return;
        }
        // Noted only once there is something to split, so AfterGrave leaves the height alone when
        // nothing was added.
        _grave = original;
        _graveH = original.GetHeight();
        int width = original.GetWidth();
        // Extra rows are a ceiling of overflow pieces over the width, e.g. 9 pieces in a width of
        // 8 give 2 rows; each piece then takes cell (row % width, old height + row / width), so
        // pieces fill the new rows left to right.
        original.SetHeight(_graveH + (rows + width - 1) / width);
        int row = 0;
        for (int i = 0; i < Temp.Count; i++)
        {
            ItemDrop.ItemData it = Temp[i];
            int max = it.m_shared.m_maxStackSize;
            while (it.m_stack > max)
            {
                ItemDrop.ItemData piece = it.Clone();
                // Each piece takes at most a full stack and never more than the excess, so the
                // loop ends with the original holding exactly max; 250 with max 100 yields pieces
                // of 100 and 50.
                piece.m_stack = Mathf.Min(max, it.m_stack - max);
                piece.m_gridPos = new Vector2i(row % width, _graveH + row / width);
                row++;
                Items(original).Add(piece);
                it.m_stack -= piece.m_stack;
            }
        }
        Temp.Clear();
    }

    /// <summary>Puts the player's inventory height back once the grave has been made from it.</summary>
    public static void AfterGrave()
    {
        if (_grave == null)
        {
            return;
        }
        _grave.SetHeight(_graveH);
        _grave = null;
    }

    /// <summary>
    ///     The grave's height without its trailing rows that hold only coin, keeping at least one row.
    /// </summary>
    public static int GraveBase(Inventory grave)
    {
        int row = grave.GetHeight();
        // Row 0 is always kept, even when it holds only coin.
        while (row > 1 && Overflow(grave, row - 1))
        {
            row--;
        }
        return row;
    }

    /// <summary>The row holds coin and nothing else.</summary>
    private static bool Overflow(Inventory inv, int y)
    {
        // An empty first cell ends the check at once, so a trailing row counts only when it starts
        // with coin.
        if (!Slots.IsCoin(inv.GetItemAt(0, y)))
        {
            return false;
        }
        List<ItemDrop.ItemData> all = inv.GetAllItems();
        for (int i = 0; i < all.Count; i++)
        {
            if (all[i].m_gridPos.y == y && !Slots.IsCoin(all[i]))
            {
                return false;
            }
        }
        return true;
    }
}
