/*
 * Keeps Input Tweaks' keyboard-navigation cell lists in step with this mod's grids. Probe finds
 * the plugin and resolves its static PlayerButtons and ContainerButtons lists and each button's
 * inputHandler field. It then adds postfixes to the plugin's collector and to
 * InventoryGrid.UpdateGui, and On becomes true only after both patches apply. CollectPost strips
 * collected buttons whose handler is gone, and GridPost empties the matching list whenever a
 * grid's element count changes.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace LanlaNia.Mods
{
    /// <summary>
    /// Input Tweaks builds its keyboard navigation from cell lists it collects.
    /// Its lists skip cells whose handler is gone and are emptied whenever the
    /// shown cells of a grid change.
    /// </summary>
    public static class InputTweaks
    {
        public static bool On;

        private static FieldInfo _players;
        private static FieldInfo _containers;
        private static FieldInfo _handler;

        internal static void Probe(Harmony h)
        {
            Type plugin = ModHub.Find("com.exampleauthor.inputtweaks", out object _);
            if (plugin == null) return;

            Assembly a = plugin.Assembly;
            // The patch class is nested, hence the '+' in its name; the global lookup is tried
            // when the plugin's own assembly does not resolve it.
            Type patch = a.GetType("InputTweaks.InputTweaks+InventoryGuiPatch")
                       ?? LanlaNia.Core.TypeLookup.Find("InputTweaks.InputTweaks+InventoryGuiPatch");
            Type button = a.GetType("InputTweaks.InventoryButton");
            if (patch == null || button == null) return;

            _players = AccessTools.Field(patch, "PlayerButtons");
            _containers = AccessTools.Field(patch, "ContainerButtons");
            _handler = AccessTools.Field(button, "inputHandler");
            MethodInfo collect = AccessTools.Method(patch, "CollectInventoryButtons",
                new Type[] { typeof(InventoryGrid), typeof(List<>).MakeGenericType(button) });
            if (_players == null || _containers == null || _handler == null || collect == null)
                return;

            try
            {
                h.Patch(collect, postfix: new HarmonyMethod(typeof(InputTweaks), "CollectPost"));
                h.Patch(AccessTools.Method(typeof(InventoryGrid), "UpdateGui"),
                    postfix: new HarmonyMethod(typeof(InputTweaks), "GridPost"));
                On = true;
                Plugin.Log.LogInfo("InputTweaks detected: its cell list skips cells this mod hides and is " +
                    "rebuilt when the grid changes.");
            }
            catch (Exception ex)
            {
                Plugin.Log.LogWarning("InputTweaks: compatibility patch failed (" + ex.Message + ").");
            }
        }

        private static readonly Dictionary<int, int> Counts = new Dictionary<int, int>(4);
        private static readonly AccessTools.FieldRef<InventoryGui, InventoryGrid> ContainerGrid
            = AccessTools.FieldRefAccess<InventoryGui, InventoryGrid>("m_containerGrid");
        private static readonly AccessTools.FieldRef<InventoryGrid, List<InventoryElement>> Elements
            = AccessTools.FieldRefAccess<InventoryGrid, List<InventoryElement>>("m_elements");

        /// <summary>
        /// Harmony binds __1 to the patched method's second argument, the list the collector has
        /// just filled.
        /// </summary>
        private static void CollectPost(object __1)
        {
            var list = __1 as System.Collections.IList;
            if (list != null) Clean(list);
        }

        private static void Clean(System.Collections.IList list)
        {
            // Walking backwards keeps the indices of unvisited entries valid while RemoveAt shifts
            // later ones down.
            for (int i = list.Count - 1; i >= 0; i--)
            {
                object b = list[i];
                // A null or destroyed Unity object tests false, and a handler that is not a Unity
                // object fails the cast, so both are removed.
                if (b == null || !(_handler.GetValue(b) as UnityEngine.Object))
                {
                    list.RemoveAt(i);
                }
            }
        }

        /// <summary>
        /// Input Tweaks' cell list is emptied whenever the shown cells of a grid
        /// change under it.
        /// </summary>
        private static void GridPost(InventoryGrid __instance)
        {
            List<InventoryElement> elements = Elements(__instance);
            int count = elements != null ? elements.Count : 0;
            int id = __instance.GetInstanceID();
            // Counts remembers each grid's last element count by instance id, so a grid seen for
            // the first time always clears. Example: 32 cells, then 40, clears; 40 again returns
            // here.
            if (Counts.TryGetValue(id, out int seen) && seen == count) return;
            Counts[id] = count;

            InventoryGui gui = InventoryGui.instance;
            if (!gui) return;
            // Only the player grid and the container grid map to a list; any other grid just has
            // its count recorded.
            FieldInfo cells = __instance == gui.m_playerGrid ? _players
                            : __instance == ContainerGrid(gui) ? _containers : null;
            (cells?.GetValue(null) as System.Collections.IList)?.Clear();
        }
    }
}
