/*
 * Adds developer tools that Register and Tick set up only when HotReload.On is true. Register
 * installs a Harmony prefix that traces inventory tab switches and registers four console
 * commands: a preview of the config note, a boss marker, a prefab search and a jump to locations.
 * Tick attaches a listener to the PvP toggle once the inventory GUI exists. Both tracing hooks log
 * only while Plugin.DebugLog is on, so they can stay installed while logging is switched at
 * runtime.
 */
using System;
using System.Diagnostics;
using System.Linq;
using HarmonyLib;
using UnityEngine;

// Console commands and diagnostics that exist only when HotReload is on (the dev build).
namespace LanlaNia.Core
{
    public static class DevCommands
    {
        // Harmony prefix on InventoryGui.SetActiveGroup: logs the tab switch with the frame and
        // the callers, only when debug logging is on.
        private static void GroupPre(int index, bool playSound)
        {
            if (!Plugin.DebugLog.Value)
                return;
            // Skipping two frames leaves out this prefix and the frame that called it; only the
            // next three trimmed lines are logged.
            string[] t = new StackTrace(2).ToString().Split('\n');
            Plugin.Log.LogInfo("[diag] SetActiveGroup " + index + " sound " + playSound
                + " frame " + Time.frameCount + " <- "
                + string.Join(" <- ", t.Take(3).Select(x => x.Trim())));
        }

        /// <summary>
        /// Keeps Tick from adding the listener more than once.
        /// </summary>
        private static bool _pvpHooked;
        private static void PvpChanged(bool v)
        {
            if (Plugin.DebugLog.Value)
                PvpLog(v);
        }
        private static void PvpLog(bool v)
        {
            // Skips only this method, so the four logged frames begin with PvpChanged and the
            // event code that called it.
            string[] t = new StackTrace(1).ToString().Split('\n');
            Plugin.Log.LogInfo("[diag] pvp toggle " + v + " frame " + Time.frameCount + " <- "
                + string.Join(" <- ", t.Take(4).Select(x => x.Trim())));
        }

        /// <summary>
        /// Does nothing until the inventory GUI exists, and after the first hook every call returns
        /// at once, so repeated calls cost little. Unity's bool test treats a destroyed instance as
        /// missing.
        /// </summary>
        public static void Tick()
        {
            if (!HotReload.On || _pvpHooked || !InventoryGui.instance)
                return;
            _pvpHooked = true;
            // The listener receives the toggle's new value on each change.
            InventoryGui.instance.m_pvp.onValueChanged.AddListener(PvpChanged);
        }

        /// <summary>
        /// Does nothing outside the dev build.
        /// </summary>
        public static void Register()
        {
            if (!HotReload.On)
                return;

            // The diagnostic patch is removed first, so a reload does not patch twice.
            {
                new Harmony("talmevik.dev.diag").UnpatchAll("talmevik.dev.diag");
                var diag = new Harmony("talmevik.dev.diag");

                // Looked up by name and by the (int, bool) parameter list, so the prefix binds to
                // that exact overload.
                diag.Patch(AccessTools.Method(typeof(InventoryGui), "SetActiveGroup",
                    new[] { typeof(int), typeof(bool) }),
                    prefix: new HarmonyMethod(typeof(DevCommands), nameof(GroupPre)));
            }
            new Terminal.ConsoleCommand("senealconfignotice", "dev build only: shows the window that says the config was converted for a new version, with sample numbers", args =>
            {
                ConfigMigration.Preview();
            }, true);

            new Terminal.ConsoleCommand("senealboss", "dev build only: puts a boss marker 600 m ahead of you (optional distance in metres)", args =>
            {
                Player p = Player.m_localPlayer;
                Minimap map = Minimap.instance;
                if (!p || !map)
                {
                    args.Context?.AddString("No player or map yet");
                    return;
                }
                // Defaults to 600 m; a second argument that parses as a float replaces it, so
                // "senealboss 250" places the marker 250 m ahead. The parse uses the current
                // culture.
                float d = 600f;
                if (args.Length > 1 && float.TryParse(args[1], out float v))
                    d = v;
                // Offset along the direction the player's transform faces.
                var pos = p.transform.position + p.transform.forward * d;
                map.DiscoverLocation(pos, Minimap.PinType.Boss, "Eikthyr", false);
                args.Context?.AddString("Boss marker placed " + Mathf.RoundToInt(d) + " m ahead");
            }, true);

            // Lists the game's spawnable prefabs whose name contains the text, sorted by name.
            new Terminal.ConsoleCommand("senealfind", "dev build only: lists spawnable prefabs whose name contains the text", args =>
            {
                ZNetScene s = ZNetScene.instance;
                // Lowercased so the match ignores case; a missing argument gives an empty key and
                // the usage text.
                string key = args.Length > 1 ? args[1].ToLowerInvariant() : "";
                if (!s || key.Length == 0)
                {
                    args.Context?.AddString("usage: senealfind <part of a name>");
                    return;
                }
                // Null or destroyed prefabs are skipped; the console shows at most 40 names while
                // the log gets all of them.
                var hits = s.m_prefabs.Where(g => g && g.name.ToLowerInvariant().Contains(key))
                    .Select(g => g.name).OrderBy(n => n).ToList();
                args.Context?.AddString(hits.Count + " found: " + string.Join(", ", hits.Take(40)));
                Plugin.Log.LogInfo("senealfind " + key + ": " + string.Join(", ", hits));
            }, true);

            // senealgoto <part of a location name> teleports you to the nearest such place in this
            // world, and senealgoto list <part> lists the matching location names without teleporting.
            new Terminal.ConsoleCommand("senealgoto", "dev build only: senealgoto <part of a location name> teleports you to the nearest such place; senealgoto list <part> lists the names", args =>
            {
                ZoneSystem zone = ZoneSystem.instance;
                Player p = Player.m_localPlayer;
                if (zone == null || !p || args.Length < 2)
                {
                    args.Context?.AddString("usage: senealgoto <part of a location name> | senealgoto list <part>");
                    return;
                }
                // Only the exact word "list" switches mode; "senealgoto list" with no part uses an
                // empty key, which matches every name.
                bool list = args[1] == "list";
                string key = (list ? (args.Length > 2 ? args[2] : "") : args[1]).ToLowerInvariant();
                if (list)
                {
                    // Names are deduplicated because one location prefab can have many placed
                    // instances.
                    var lines = zone.m_locationInstances.Values.Select(v => v.m_location.m_prefabName)
                        .Where(n => n.ToLowerInvariant().Contains(key)).Distinct().OrderBy(n => n).ToList();
                    args.Context?.AddString(lines.Count + " found: " + string.Join(", ", lines.Take(40)));
                    Plugin.Log.LogInfo("senealgoto list " + key + ": " + string.Join(", ", lines));
                    return;
                }
                bool found = false;
                Vector3 best = Vector3.zero;
                string bestName = "";
                float bestDist = float.MaxValue;
                // Linear search for the nearest match by horizontal distance, so height
                // differences are ignored; the teleport then lands 2 m above that position.
                foreach (var inst in zone.m_locationInstances.Values)
                {
                    if (!inst.m_location.m_prefabName.ToLowerInvariant().Contains(key))
                        continue;
                    float d = Utils.DistanceXZ(p.transform.position, inst.m_position);
                    if (d < bestDist)
                    {
                        bestDist = d;
                        best = inst.m_position;
                        bestName = inst.m_location.m_prefabName;
                        found = true;
                    }
                }
                if (!found)
                {
                    args.Context?.AddString("No such location in this world");
                    return;
                }
                // The game's own teleport, not a move of the transform.
                p.TeleportTo(best + Vector3.up * 2f, p.transform.rotation, true);
                args.Context?.AddString("Teleported to " + bestName + " (" + Mathf.RoundToInt(bestDist) + " m)");
            }, true);
        }
    }
}
