using System;
using System.Reflection;
using HarmonyLib;
using LanlaNia.Core;
using LanlaNia.Inv;
using UnityEngine;

namespace LanlaNia.Mods
{
    // Multiple User Chest: lets several players use a chest at once. A chest held by someone else
    // cannot be written directly, so item adds and removes are routed through the mod's container
    // handler; without it, shared chests fall back to owner-only actions.
    //
    // API: MultiUserChest.ContainerHandler.AddItemToChest and RemoveItemFromChest
    public static class Muc
    {
        public const string Guid = "com.exampleauthor2.valheim.MultiUserChest";

        private static int _state = -1;
        private static MethodInfo _add;
        private static MethodInfo _remove;

        public static bool On
        {
            get
            {
                // -1 means undecided; 0 and 1 are final answers.
                if (_state >= 0)
                    return _state == 1;
                if (!BepInEx.Bootstrap.Chainloader.PluginInfos.ContainsKey(Guid))
                {
                    // a finished scan of a loaded game is what counts; a menu sample is not
                    if (ObjectDB.instance)
                        _state = 0;
                    return false;
                }
                // Set before the API lookup, so a missing API is reported once and not searched
                // for again.
                _state = 0;
                var t = TypeLookup.Find("MultiUserChest.ContainerHandler");
                _add = t != null ? AccessTools.Method(t, "AddItemToChest") : null;
                _remove = t != null ? AccessTools.Method(t, "RemoveItemFromChest") : null;
                if (_add == null || _remove == null)
                {
                    Plugin.Log.LogWarning("MultiUserChest found, but its ContainerHandler API is "
                        + "missing; shared chests fall back to owner-only actions.");
                    return false;
                }
                _state = 1;
                Plugin.Log.LogInfo("MultiUserChest found: chest actions go through its request API.");
                return true;
            }
        }

        // a chest owned by someone else and in use
        public static bool Busy(Container c)
        {
            var nview = c ? Stock.Nview(c) : null;
            // Only a valid view that someone else owns, with the chest open, counts as busy.
            return nview && nview.IsValid() && !nview.IsOwner() && c.IsInUse();
        }

        // a container owned by another player: only the mod's relay can write it
        public static bool Remote(Container c)
        {
            if (!c || !On)
                return false;
            var nview = Stock.Nview(c);
            // A chest with no owner is not remote; only one owned by another peer needs the relay.
            return nview && nview.IsValid() && nview.HasOwner() && !nview.IsOwner();
        }

        /// <summary>
        /// The argument arrays are reused between calls, so these methods are not reentrant.
        /// </summary>
        private static readonly object[] AddArgs = new object[6];
        private static readonly object[] RemoveArgs = new object[7];
        private static readonly Vector2i Any = new Vector2i(-1, -1);

        public static bool Put(Container c, ItemDrop.ItemData item, Inventory from, int amount)
        {
            var player = Player.m_localPlayer;
            if (!player || !On)
                return false;
            AddArgs[0] = c;
            AddArgs[1] = item;
            AddArgs[2] = from;
            // (-1, -1) leaves the choice of target cell to the mod.
            AddArgs[3] = Any;
            AddArgs[4] = player.GetZDOID();
            AddArgs[5] = amount;
            try
            {
                _add.Invoke(null, AddArgs);
                // True means the request was handed to the mod, not that the item has already
                // moved.
                return true;
            }
            catch (Exception e)
            {
                Plugin.Log.LogWarning("MultiUserChest put failed: " + e.Message);
                return false;
            }
        }

        public static bool Take(Container c, ItemDrop.ItemData item, Inventory to, Vector2i at, int amount)
        {
            var player = Player.m_localPlayer;
            if (!player || !On)
                return false;
            RemoveArgs[0] = c;
            RemoveArgs[1] = item;
            RemoveArgs[2] = to;
            RemoveArgs[3] = at;
            RemoveArgs[4] = player.GetZDOID();
            RemoveArgs[5] = amount;
            // The last argument to the mod's remove call is passed as null.
            RemoveArgs[6] = null;
            try
            {
                _remove.Invoke(null, RemoveArgs);
                return true;
            }
            catch (Exception e)
            {
                Plugin.Log.LogWarning("MultiUserChest take failed: " + e.Message);
                return false;
            }
        }

        public static bool Take(Container c, ItemDrop.ItemData item, Inventory to, int amount)
        {
            return Take(c, item, to, Any, amount);
        }
    }
}
