/*
 * Keeps track of which items were worn at death and restores them when the player gets the grave
 * back. Just before the tombstone is made, every equipped item is tagged with the EqKey
 * custom-data entry. Opening your own grave with enough carry room runs SmartGrab, a grid-exact
 * transfer, instead of vanilla looting; a granted take-all instead re-equips the tagged items
 * afterwards. Tags that fail to equip start a retry window that Retry, called from elsewhere,
 * works through every half second for up to 180 seconds. Any successful EquipItem anywhere removes
 * the tag, and Slots.Manual and Slots.Suspend are set only for the length of these operations.
 */
using System;
using System.Collections.Generic;
using HarmonyLib;
using LanlaNia.Inv;
using UnityEngine;

namespace LanlaNia.Patches
{
    [HarmonyPatch]
    public static class DeathPatches
    {
        /// <summary>
        /// Only the presence of this key matters; the value written is always "1".
        /// </summary>
        public const string EqKey = "talmevik.eq";

        /// <summary>
        /// Reused scratch lists, cleared before and after use. GraveTemp holds a snapshot because
        /// RemoveItem changes the grave's own item list during the loops.
        /// </summary>
        static readonly List<ItemDrop.ItemData> Temp = new List<ItemDrop.ItemData>(16);
        static readonly List<ItemDrop.ItemData> GraveTemp = new List<ItemDrop.ItemData>(64);
        static readonly List<ItemDrop.ItemData> Leftover = new List<ItemDrop.ItemData>(64);
        /// <summary>
        /// Bound to the AddItem(item, amount, x, y, bool) overload; PlaceAt passes the whole stack
        /// and true.
        /// </summary>
        static readonly Func<Inventory, ItemDrop.ItemData, int, int, int, bool, bool> AddAt =
            AccessTools.MethodDelegate<Func<Inventory, ItemDrop.ItemData, int, int, int, bool, bool>>(
                AccessTools.Method(typeof(Inventory), nameof(Inventory.AddItem),
                    new System.Type[] { typeof(ItemDrop.ItemData), typeof(int), typeof(int), typeof(int), typeof(bool) }));
        static bool PlaceAt(Inventory inv, ItemDrop.ItemData it, int x, int y)
        { return AddAt(inv, it, it.m_stack, x, y, true); }

        /// <summary>
        /// Interacting with our own grave loots it grid-exact when its weight
        /// fits the carry limit; anything left behind goes the vanilla way.
        /// </summary>
        [HarmonyPrefix]
        [HarmonyPatch(typeof(Container), nameof(Container.Interact))]
        static bool AutoLootOwnGrave(Container __instance, Humanoid __0, ref bool __result)
        {
            // When a foreign inventory mod is active, looting is always left to vanilla.
            if (!Plugin.Active || Mods.Foreign.Inventory)
                return true;
            TombStone ts = __instance.GetComponent<TombStone>();
            if (!ts || __0 != Player.m_localPlayer || !OwnGrave(ts))
                return true;
            Inventory ginv = __instance.GetInventory();
            if (ginv == null || ginv.GetAllItems().Count == 0)
                return true;
            // The carried total plus the grave's total must fit the limit; for example 180 carried
            // plus 150 in the grave against a limit of 300 falls back to vanilla.
            if (Player.m_localPlayer.GetInventory().GetTotalWeight() + ginv.GetTotalWeight()
                > Player.m_localPlayer.GetMaxCarryWeight())
                return true;
            ZNetView nv = LanlaNia.Core.Stock.Nview(__instance);
            if (!nv || !nv.IsValid()) return true;
            // A non-owner claims the grave only when nobody else is using it; otherwise vanilla
            // handles the interaction.
            if (!nv.IsOwner())
            {
                if (__instance.IsInUse()) return true;
                nv.ClaimOwnership();
            }
            Player player = Player.m_localPlayer;
            // Manual is set only for the length of SmartGrab, so slot handling leaves the placed
            // items alone.
            Slots.Manual = true;
            SmartGrab(player, player.GetInventory(), ginv);
            Slots.Manual = false;
            Inv.Pouch.Collect(player.GetInventory());
            // If anything is left, returning true lets vanilla open the grave for the rest;
            // otherwise the interaction counts as done and vanilla is skipped.
            if (ginv.GetAllItems().Count > 0)
                return true;
            __result = true;
            return false;
        }

        /// <summary>
        /// Grid-exact transfer into our inventory: gear worn at death goes
        /// first and is re-equipped; the rest returns to its own cell, another
        /// column of the same row, or is merged and added wherever it fits.
        /// </summary>
        static void SmartGrab(Player player, Inventory pinv, Inventory ginv)
        {
            // baseY is the first grave row that has no matching row in the player's grid, and
            // etail is the player's grid height; rows at or past either one never go back to their
            // own cell.
            int baseY = Inv.Pouch.GraveBase(ginv);
            int etail = pinv.GetHeight();
            GraveTemp.Clear();
            GraveTemp.AddRange(ginv.GetAllItems());
            // First pass handles only tagged gear. It goes to its own cell if that cell is free,
            // otherwise to any free spot; if neither works, the item stays in the grave with its
            // tag.
            for (int i = 0; i < GraveTemp.Count; i++)
            {
                ItemDrop.ItemData it = GraveTemp[i];
                if (!it.m_customData.ContainsKey(EqKey))
                    continue;
                Vector2i gp = it.m_gridPos;
                ItemDrop.ItemData placed = it;
                if (gp.y < baseY && gp.y < etail && pinv.GetItemAt(gp.x, gp.y) == null &&
                    PlaceAt(pinv, it, gp.x, gp.y))
                    placed = pinv.GetItemAt(gp.x, gp.y);
                else if (!pinv.AddItem(it))
                    continue;
                // placed is read back from the cell after PlaceAt, so the equip acts on what the
                // inventory actually holds; an item that cannot be worn yet is left to the retry.
                ginv.RemoveItem(it);
                if (placed != null)
                {
                    if (player.IsItemEquiped(placed) || Equip(player, placed))
                        placed.m_customData.Remove(EqKey);
                    else
                        Pend();
                }
            }
            // Fresh snapshot for the second pass, since the first pass removed items from the
            // grave.
            GraveTemp.Clear();
            GraveTemp.AddRange(ginv.GetAllItems());
            Leftover.Clear();
            for (int i = 0; i < GraveTemp.Count; i++)
            {
                ItemDrop.ItemData it = GraveTemp[i];
                Vector2i gp = it.m_gridPos;
                // Each item tries its own cell, then RowFallback; items in out-of-range rows, and
                // items that fit neither way, are collected in Leftover.
                if (gp.y >= baseY || gp.y >= etail)
                    Leftover.Add(it);
                else if (pinv.GetItemAt(gp.x, gp.y) == null && PlaceAt(pinv, it, gp.x, gp.y))
                    ginv.RemoveItem(it);
                else if (RowFallback(ginv, pinv, it, gp, baseY))
                    ginv.RemoveItem(it);
                else
                    Leftover.Add(it);
            }
            // Leftover items are merged into matching stacks first. A fully merged stack is
            // removed from the grave; otherwise the remainder is added anywhere, and if that fails
            // the smaller stack stays in the grave.
            for (int i = 0; i < Leftover.Count; i++)
            {
                ItemDrop.ItemData it = Leftover[i];
                MergeInto(pinv, it);
                if (it.m_stack <= 0)
                    ginv.RemoveItem(it);
                else if (pinv.AddItem(it))
                    ginv.RemoveItem(it);
            }
            GraveTemp.Clear();
            Leftover.Clear();
        }
        /// <summary>
        /// On the quick-slot row and the last row an item whose own cell is
        /// taken tries another free column of the same row.
        /// </summary>
        static bool RowFallback(Inventory ginv, Inventory pinv, ItemDrop.ItemData it, Vector2i pos, int gh)
        {
            // The quick-slot row is gh − Tail − 4; for example gh 10 and Tail 1 give row 5. Only
            // the first QuickCount columns are tried.
            if (pos.y == gh - Slots.Tail - 5 + 1 && pos.x < Slots.QuickCount)
            {
                for (int x = 0; x < Slots.QuickCount; x++)
                    if (x != pos.x && pinv.GetItemAt(x, pos.y) == null && PlaceAt(pinv, it, x, pos.y))
                        return true;
                return false;
            }
            // The last row counts only when Tail is above zero, and then only columns 0 to 2 are
            // tried.
            if (Slots.Tail <= 0 || pos.y != gh - 1)
                return false;
            for (int x = 0; x < 3; x++)
                if (x != pos.x && pinv.GetItemAt(x, pos.y) == null && PlaceAt(pinv, it, x, pos.y))
                    return true;
            return false;
        }
        static void MergeInto(Inventory pinv, ItemDrop.ItemData it)
        {
            // Fills existing stacks that share name, quality and world level, up to the max stack
            // size; for example, max 50, a stack of 45 and 12 incoming move 5 and leave 7 in the
            // item.
            if (it.m_stack <= 0)
                return;
            int max = it.m_shared.m_maxStackSize;
            List<ItemDrop.ItemData> all = pinv.GetAllItems();
            for (int i = 0; i < all.Count && it.m_stack > 0; i++)
            {
                ItemDrop.ItemData t = all[i];
                if (t.m_shared.m_name != it.m_shared.m_name || t.m_quality != it.m_quality ||
                    t.m_worldLevel != it.m_worldLevel)
                    continue;
                int room = max - t.m_stack;
                if (room <= 0)
                    continue;
                int move = Mathf.Min(room, it.m_stack);
                t.m_stack += move;
                it.m_stack -= move;
            }
        }

        /// <summary>
        /// Worn state is saved in the items themselves before the grave is
        /// made, so it survives the death; slot handling is suspended meanwhile.
        /// </summary>
        [HarmonyPrefix]
        [HarmonyPatch(typeof(Player), "CreateTombStone")]
        static void CreateTombStonePre(Player __instance)
        {
            // BeforeDeath runs even when the plugin is inactive; the tagging below runs only when
            // it is active.
            if (__instance == Player.m_localPlayer)
                CustomStore.BeforeDeath(__instance);
            if (!Plugin.Active || __instance != Player.m_localPlayer)
                return;
            List<ItemDrop.ItemData> all = __instance.GetInventory().GetAllItems();
            for (int i = 0; i < all.Count; i++)
            {
                ItemDrop.ItemData it = all[i];
                // Removing the tag from unworn items clears stale tags left by an earlier death.
                if (it.m_equipped)
                    it.m_customData[EqKey] = "1";
                else
                    it.m_customData.Remove(EqKey);
            }
            // Suspend covers only CreateTombStone; the postfix clears it.
            Slots.Suspend = true;
        }
        [HarmonyPostfix]
        [HarmonyPatch(typeof(Player), "CreateTombStone")]
        static void CreateTombStonePost()
        {
            Slots.Suspend = false;
        }

        /// <summary>
        /// A granted take-all on a grave runs with manual slot handling, then
        /// re-equips the gear that was worn at death.
        /// </summary>
        [HarmonyPrefix]
        [HarmonyPatch(typeof(Container), "RPC_TakeAllResponse")]
        static void TakeAllPre(Container __instance, bool granted)
        {
            if (granted && Plugin.Active && __instance.GetComponent<TombStone>())
                Slots.Manual = true;
        }
        [HarmonyPostfix]
        [HarmonyPatch(typeof(Container), "RPC_TakeAllResponse")]
        static void TakeAll(Container __instance, bool granted)
        {
            // Manual is cleared every time, even when the prefix did not set it.
            Slots.Manual = false;
            if (!granted || !Plugin.Active || !__instance.GetComponent<TombStone>())
                return;
            ReequipDied(Player.m_localPlayer);
        }

        static void ReequipDied(Player player)
        {
            if (!player)
                return;
            List<ItemDrop.ItemData> all = player.GetInventory().GetAllItems();
            Temp.Clear();
            for (int i = 0; i < all.Count; i++)
                if (all[i].m_customData.ContainsKey(EqKey))
                    Temp.Add(all[i]);
            for (int i = 0; i < Temp.Count; i++)
            {
                ItemDrop.ItemData it = Temp[i];
                // Items that fail stay tagged; the retry window opens either way, with the first
                // attempt 0.5 s later and a 180 s deadline.
                if (player.IsItemEquiped(it) || Equip(player, it))
                    it.m_customData.Remove(EqKey);
            }
            _retryAt = Time.unscaledTime + 0.5f;
            _retryUntil = Time.unscaledTime + 180f;
            Temp.Clear();
        }
        /// <summary>
        /// The swim timer is held high for the equip and restored afterwards.
        /// </summary>
        static readonly AccessTools.FieldRef<Character, float> SwimTimer = AccessTools.FieldRefAccess<Character, float>("m_swimTimer");
        static bool Equip(Player player, ItemDrop.ItemData item)
        {
            // The finally block restores the original swim timer even when EquipItem throws. After
            // an exception the tag is removed, the equipped flag is set from the real worn state,
            // and only the first failure is logged.
            float timer = SwimTimer(player);
            SwimTimer(player) = 999f;
            try
            {
                return player.EquipItem(item, false);
            }
            catch (Exception e)
            {
                item.m_customData.Remove(EqKey);
                item.m_equipped = player.IsItemEquiped(item);
                if (_failWarned++ == 0)
                    Plugin.Log.LogWarning("TalmeVik UI: re-equipping " + item.m_shared.m_name +
                        " after picking up the grave failed in another mod (" + e.GetType().Name + ": " + e.Message +
                        "); the item is left as it is.");
                return player.IsItemEquiped(item);
            }
            finally
            {
                SwimTimer(player) = timer;
            }
        }
        static int _failWarned;

        /// <summary>
        /// _retryAt is the time of the next attempt; _retryUntil is the deadline, and 0 means no
        /// retry is running.
        /// </summary>
        static float _retryAt;
        static float _retryUntil;

        /// <summary>
        /// Schedules a retry 0.3 s from now with a fresh 180 s window.
        /// </summary>
        static void Pend()
        {
            _retryAt = Time.unscaledTime + 0.3f;
            _retryUntil = Time.unscaledTime + 180f;
        }
        /// <summary>
        /// Bound to TombStone's non-public IsOwner.
        /// </summary>
        static readonly Func<TombStone, bool> OwnGrave = AccessTools.MethodDelegate<Func<TombStone, bool>>(
            AccessTools.Method(typeof(TombStone), "IsOwner"));
        /// <summary>
        /// Time of the next idle scan for tagged items.
        /// </summary>
        static float _scanAt;

        /// <summary>
        /// Retries marked gear every half second until it is worn; once the
        /// time is up the marks are dropped.
        /// </summary>
        public static void Retry()
        {
            float now = Time.unscaledTime;
            if (_retryUntil <= 0f)
            {
                // No retry running: look for stale marks every five seconds.
                if (now < _scanAt) return;
                _scanAt = now + 5f;
                Player held = Player.m_localPlayer;
                // A live local player who still has items needing an equip starts a new 180 s
                // window, with the first attempt right away.
                if (!held || held.IsDead() || !HasMarked(held)) return;
                _retryUntil = now + 180f;
                _retryAt = now;
            }
            if (now < _retryAt)
                return;
            Player player = Player.m_localPlayer;
            // A missing or dead player ends the retry window.
            if (!player || player.IsDead())
            {
                _retryUntil = 0f;
                return;
            }
            // Once the deadline has passed, this pass removes tags instead of equipping; for
            // example a window opened at t = 100 ends after t = 280.
            bool forced = now > _retryUntil;
            _retryAt = now + 0.5f;
            List<ItemDrop.ItemData> all = player.GetInventory().GetAllItems();
            bool more = false;
            for (int i = 0; i < all.Count; i++)
            {
                ItemDrop.ItemData it = all[i];
                if (!Needs(player, it))
                    continue;
                if (forced)
                {
                    // out of time: drop the mark, the item stays where it is
                    it.m_customData.Remove(EqKey);
                    it.m_equipped = player.IsItemEquiped(it);
                    continue;
                }
                if (Equip(player, it))
                    it.m_customData.Remove(EqKey);
                else
                    more = true;
            }
            // The window closes when every item is worn or when time has run out.
            if (!more || forced)
                _retryUntil = 0f;
        }
        /// <summary>
        /// Armor flagged equipped but not worn counts as marked too.
        /// </summary>
        static bool Armor(ItemDrop.ItemData it)
        {
            ItemDrop.ItemData.ItemType type = it.m_shared.m_itemType;
            return type == ItemDrop.ItemData.ItemType.Shoulder || type == ItemDrop.ItemData.ItemType.Chest ||
                   type == ItemDrop.ItemData.ItemType.Legs || type == ItemDrop.ItemData.ItemType.Helmet;
        }
        static bool Needs(Player player, ItemDrop.ItemData it)
        {
            // An item counts as needing an equip if it has the tag, or if it is armor flagged
            // equipped, and the player is not actually wearing it.
            return (it.m_customData.ContainsKey(EqKey) || (it.m_equipped && Armor(it))) &&
                !player.IsItemEquiped(it);
        }
        static bool HasMarked(Player player)
        {
            List<ItemDrop.ItemData> all = player.GetInventory().GetAllItems();
            for (int i = 0; i < all.Count; i++)
                if (Needs(player, all[i]))
                    return true;
            return false;
        }

        [HarmonyPostfix]
        [HarmonyPatch(typeof(Humanoid), nameof(Humanoid.EquipItem))]
        static void EquipItem(ItemDrop.ItemData item, bool __result)
        {
            // The Count check avoids a Remove call on items with no custom data.
            if (__result && item != null && item.m_customData.Count > 0)
                item.m_customData.Remove(EqKey);
        }
    }
}
