/*
 * Keeps a queue of recipes to craft and feeds them to the game's crafting panel one batch at a
 * time. Tick must be called repeatedly with the inventory GUI. It reads the GUI's craft timer to
 * see whether a batch is still running, and the DoCrafting postfix calls Crafted so Tick can tell
 * a completed batch from an interrupted one. Missing materials, a full inventory, no matching
 * station row or a press that never starts a craft pause the queue, and every change bumps
 * Version.
 */
using System.Collections.Generic;
using HarmonyLib;
using LanlaNia.Core;
using UnityEngine;
using Loc = LanlaNia.Core.Loc;

namespace LanlaNia.Inv;

public static class CraftQueue
{
    /// <summary>
    /// One queued job: the recipe, the variant to select for it, and how many crafts remain.
    /// </summary>
    public sealed class Entry
    {
        public Recipe Recipe;
        public int Variant;
        public int Left;
    }

    public static readonly List<Entry> Items = new(8);

    public static bool Paused;

    private static Entry _cur;
    /// <summary>
    /// _done is raised by Crafted while a batch runs; _chunk remembers how many crafts the running
    /// batch started so that many can be taken off Left when it completes.
    /// </summary>
    private static bool _running, _done;
    private static int _chunk = 1;

    /// <summary>
    /// Bumped on each change to the queue or its pause state, so a reader can compare it with a
    /// stored value to notice changes.
    /// </summary>
    public static int Version;

    /// <summary>
    /// A multi-craft batch lasts BaseDur times its repeats divided by BaseMulti (at least 1); with
    /// the defaults, five repeats take 10.
    /// </summary>
    public static int BaseMulti = 1;

    public static float BaseDur = 2f;

    public static bool Running => _running;
    /// <summary>
    /// Null while idle, even if _cur still holds an entry.
    /// </summary>
    public static Entry Current => _running ? _cur : null;

    public static int Total()
    {
        var n = 0;
        for (var i = 0; i < Items.Count; i++)
            n += Items[i].Left;

        return n;
    }

    /// <summary>
    /// A repeat of an existing recipe and variant only grows that entry's count and leaves Paused
    /// alone; only a new entry unpauses the queue. A null recipe or a count of zero or less is
    /// ignored.
    /// </summary>
    public static void Add(Recipe recipe, int variant, int count)
    {
        if (!recipe || count <= 0)
            return;
        for (var i = 0; i < Items.Count; i++)
            if (Items[i].Recipe == recipe && Items[i].Variant == variant)
            {
                Items[i].Left += count;
                Version++;
                return;
            }

        Items.Add(new Entry { Recipe = recipe, Variant = variant, Left = count });
        Paused = false;
        Version++;
    }

    /// <summary>
    /// Takes one craft off the entry at i, or drops the whole entry when all is set or one craft is
    /// left. Dropping the entry being crafted cancels the game's craft first. Out-of-range indices
    /// are ignored.
    /// </summary>
    public static void Remove(int i, bool all)
    {
        if (i < 0 || i >= Items.Count)
            return;
        var e = Items[i];
        if (all || e.Left <= 1)
        {
            if (e == _cur)
                StopCurrent();
            Items.RemoveAt(i);
        }
        else
        {
            e.Left--;
        }

        Version++;
    }

    private static void StopCurrent()
    {
        var wasRunning = _running;
        _running = _done = false;
        _cur = null;
        var gui = InventoryGui.instance;
        // A non-negative timer means the game is still crafting, so only then is the cancel action
        // invoked.
        if (wasRunning && gui && CraftState.CraftTimer(gui) >= 0f)
            CraftState.CraftCancel(gui);
    }

    public static void Clear()
    {
        StopCurrent();
        Items.Clear();
        Paused = false;
        Version++;
    }

    public static void TogglePause()
    {
        Paused = !Paused;
        Version++;
    }

    /// <summary>
    /// Ignored unless a batch started by Tick is running.
    /// </summary>
    public static void Crafted()
    {
        if (_running)
            _done = true;
    }

    private static void Stall(Player player, string message)
    {
        Paused = true;
        Version++;
        if (player && !string.IsNullOrEmpty(message))
            player.Message(MessageHud.MessageType.Center, message);
    }

    public static void Tick(InventoryGui gui, Player player)
    {
        if (Items.Count == 0)
        {
            _running = _done = false;
            _cur = null;
            return;
        }

        // A negative timer means no craft is in progress; a non-negative one means the running
        // batch has not finished.
        var timer = CraftState.CraftTimer(gui);
        if (_running)
        {
            if (timer >= 0f)
                return;
            _running = false;
            // The timer has run out. If DoCrafting fired, the batch completed and its repeats come
            // off the entry, which is dropped at zero. Otherwise the craft was interrupted, and
            // the queue pauses rather than retrying.
            if (_done)
            {
                _done = false;
                if (_cur != null)
                {
                    _cur.Left -= _chunk;
                    if (_cur.Left <= 0)
                        Items.Remove(_cur);
                    Version++;
                }

                _cur = null;
                if (Items.Count == 0)
                    return;
            }
            else
            {
                _cur = null;
                Paused = true;
                Version++;
                return;
            }
        }

        // A new batch starts only when unpaused, idle, with a player, and with the craft tab (not
        // upgrades) open.
        if (Paused || timer >= 0f || !player || !gui.InCraftTab())
            return;

        var head = Items[0];
        var noCost = ZoneSystem.instance && ZoneSystem.instance.GetGlobalKey(GlobalKeys.NoCraftCost);
        // Checks materials for a single craft unless the world's no-cost key or the player's cost
        // cheat waives them.
        if (!noCost && !player.NoCostCheat() && !player.HaveRequirements(head.Recipe, false, 1, 1))
        {
            Stall(player, Loc.QueueNoMats);
            return;
        }

        if (!player.GetInventory().CanAddItem(head.Recipe.m_item.gameObject, head.Recipe.m_amount))
        {
            Stall(player, "$inventory_full");
            return;
        }

        // Finds the head recipe's craft row, the one whose pair has no item, and also where the
        // player's current selection sits so it can be restored afterwards.
        var list = CraftState.Available(gui);
        var index = -1;
        var crafted = -1;
        var cur = CraftState.Selected(gui);
        var curRecipe = cur != null ? CraftState.RecipeOf(cur) : null;
        var curItem = cur != null ? CraftState.ItemOf(cur) : null;
        for (var i = 0; i < list.Count; i++)
        {
            var recipe = CraftState.RecipeOf(list[i]);
            var item = CraftState.ItemOf(list[i]);
            if (index < 0 && recipe == head.Recipe && item == null)
                index = i;
            if (crafted < 0 && recipe == curRecipe && item == curItem)
                crafted = i;
        }

        if (index < 0)
        {
            Stall(player, Loc.QueueNoStation);
            return;
        }

        var savedVariant = CraftState.SelectedVariant(gui);
        var shared = head.Recipe.m_item.m_itemData.m_shared;
        // Batch size is capped by how many crafts fit one stack: a stack of 50 with 2 per craft
        // gives 25, so 40 left yields 25 and 10 left yields 10.
        var chunk = Mathf.Max(1, Mathf.Min(head.Left, shared.m_maxStackSize / Mathf.Max(1, head.Recipe.m_amount)));
        var repeats = 1;
        // Tries the largest batch first and steps down until the player can pay for n crafts;
        // recipes needing only one ingredient always craft singly.
        if (!head.Recipe.m_requireOnlyOneIngredient)
            for (var n = chunk; n > 1; n--)
                if (noCost || player.NoCostCheat() || player.HaveRequirements(head.Recipe, false, 1, n))
                {
                    repeats = n;
                    break;
                }

        // Sets the GUI's selection, variant and multi-craft fields for the head entry before the
        // press below.
        CraftState.SetRecipe(gui, index, false);
        CraftState.SelectedVariant(gui) = head.Variant;
        CraftState.TouchMulti(gui) = repeats > 1;
        if (repeats > 1)
        {
            gui.m_multiCraftAmount = repeats;
            // With BaseDur 2 and BaseMulti 1, a batch of 5 takes 10.
            gui.m_multiCraftDuration = BaseDur * repeats / Mathf.Max(1, BaseMulti);
        }

        _chunk = repeats;
        CraftState.CraftPressed(gui);

        // If the press did not start the timer, the queue pauses with no message.
        if (CraftState.CraftTimer(gui) >= 0f)
        {
            _running = true;
            _cur = head;
            _done = false;
        }
        else
        {
            Stall(player, null);
        }

        // Puts back the player's earlier selection and variant when the queued craft used a
        // different row.
        if (crafted >= 0 && crafted != index)
        {
            CraftState.SetRecipe(gui, crafted, false);
            CraftState.SelectedVariant(gui) = savedVariant;
        }
    }
}

[HarmonyPatch(typeof(InventoryGui), "DoCrafting")]
public static class CraftQueuePatch
{
    /// <summary>
    /// Tells the queue after each InventoryGui.DoCrafting that the running batch completed.
    /// </summary>
    private static void Postfix()
    {
        CraftQueue.Crafted();
    }
}
