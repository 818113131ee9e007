using System.Collections.Generic;
using BepInEx.Configuration;
using HarmonyLib;
using LanlaNia.Core;
using LanlaNia.Mods;
using UnityEngine;

namespace LanlaNia.Patches
{
    [HarmonyPatch]
    public static class AreaPickPatches
    {
        // A key released this shortly before the interaction still counts.
        const float HeldGrace = .15f;

        static int _mask;
        static string _hint;

        /// <summary>
        /// Needs both the plugin to be active and the network policy to allow area pickup.
        /// </summary>
        public static bool On => Plugin.Active && Net.Policy.AreaPickup;
        static bool HasMods(KeyboardShortcut k) { foreach (var _ in k.Modifiers) return true; return false; }

        [HarmonyPostfix, HarmonyPatch(typeof(Player), "Update")]
        static void Tick(Player __instance)
        {
            // Only the local player's held key is tracked. That time feeds the grace window in
            // Interact.
            if (__instance == Player.m_localPlayer && Plugin.Held(Plugin.AreaKey.Value)) _heldAt = Time.unscaledTime;
        }

        [HarmonyPrefix, HarmonyPatch(typeof(Player), "Interact")]
        static void Interact(Player __instance, GameObject go, bool hold, bool alt)
        {
            // Only single presses by the local player count, and only while PlantEasily.Ours
            // holds.
            if (hold || !go || !On || __instance != Player.m_localPlayer || !PlantEasily.Ours) return;

            var key = Plugin.AreaKey.Value;
            // Counts as held if the key is down now or was released less than 0.15 s ago.
            bool key_held = Plugin.Held(key) || Time.unscaledTime - _heldAt < HeldGrace;

            // With the area key set to plain Left Shift, the game's own alt
            // interaction counts as a press too.
            if (!key_held && !(alt && key.MainKey == KeyCode.LeftShift && !HasMods(key))) return;

            // Interactions during an attack or a dodge are left to the game.
            if (__instance.InAttack() || __instance.InDodge()) return;

            var target = go.GetComponentInParent<Interactable>();
            // Only pickables and hives trigger a sweep. Any other interactable is left to the
            // game.
            if (target is not Pickable && target is not Beehive) return;

            Collect((Component)target);

            // The game's own Interact still runs on the target afterwards, so the target is kept
            // out of Found.
            for (int i = 0; i < Found.Count; i++) Found[i].Interact(__instance, false, alt);
            Found.Clear();
        }

        // Gathers the pickables and hives around the target, on the layers
        // they can sit on.
        static void Collect(Component target)
        {
            Found.Clear();
            Seen.Clear();
            // The mask is built lazily on first use. 0 means not yet built.
            if (_mask == 0) _mask = LayerMask.GetMask("Default", "static_solid", "Default_small", "piece", "piece_nonsolid", "item");

            var at = target.transform.position;
            float range = Net.Policy.AreaRange;

            // A fixed buffer silently drops matches past its length, so it
            // grows until every match fits.
            int n = Physics.OverlapSphereNonAlloc(at, range, _hits, _mask);
            // Doubles while the buffer comes back full, capped at 8192, so starting from 256 there
            // are at most 5 regrowths. Past the cap, the extra matches are dropped.
            while (n == _hits.Length && _hits.Length < 8192)
            {
                _hits = new Collider[_hits.Length * 2];
                n = Physics.OverlapSphereNonAlloc(at, range, _hits, _mask);
            }
            bool same = Plugin.AreaSame.Value;
            // Null when same-kind filtering is off. Otherwise only matching prefab names pass.
            var mine = same ? Utils.GetPrefabName(target.gameObject) : null;

            Seen.Add(target.GetInstanceID()); // the one under the cursor always acts
            for (int i = 0; i < n; i++)
            {
                var hit = _hits[i];
                _hits[i] = null; // OverlapSphereNonAlloc never clears, so stop holding on to stale refs
                if (!hit) continue;

                // Exactly one of these per collider.
                var p = hit.GetComponentInParent<Pickable>();
                Beehive h = null;
                // A pickable parent wins, so a collider is never counted as both.
                if (!p) h = hit.GetComponentInParent<Beehive>();
                if (!p && !h) continue;

                Component cell = p ? (Component)p : h;

                // Counts a parent once, however many of its children a sphere
                // crosses, and keeps the target itself out of its own sweep.
                if (!Seen.Add(cell.GetInstanceID()) || same && Utils.GetPrefabName(cell.gameObject) != mine) continue;

                if (p)
                {
                    // Pickables that are not ready are skipped.
                    if (p.CanBePicked()) Found.Add(p);
                }
                else if (Honey.Invoke(h) > 0 && PrivateArea.CheckAccess(h.transform.position))
                {
                    // Hives count only with honey in them and with access to any warded area.
                    Found.Add(h);
                }
            }
        }

        static void Append(ref string result)
        {
            // Nothing is appended to an empty hover text, or while the pad mode is on.
            if (string.IsNullOrEmpty(result) || !On || !PlantEasily.Ours || Pad.On) return;

            // Rebuilt when the key or the language changes.
            int stamp = Plugin.KeyVersion * 31 + Loc.Stamp.GetHashCode();
            if (stamp != _hintVer || _hint == null)
            {
                _hintVer = stamp;
                // The key name is put into the text before Localize runs, so that $KEY_Use gets
                // resolved too.
                _hint = Localization.instance.Localize("\n[<color=yellow><b>" + Plugin.KeyName(Plugin.AreaKey.Value) + " + $KEY_Use</b></color>] ") + Loc.HintArea;
            }
            result += _hint;
        }

        [HarmonyPostfix, HarmonyPatch(typeof(Pickable), nameof(Pickable.GetHoverText))]
        static void PickHover(Pickable __instance, ref string __result)
        {
            if (!__instance.CanBePicked()) return;
            Append(ref __result);
        }

        [HarmonyPostfix, HarmonyPatch(typeof(Beehive), nameof(Beehive.GetHoverText))]
        static void HiveHover(Beehive __instance, ref string __result)
        {
            // A hive shows the hint only when it has honey, which matches the filter Collect uses.
            if (Honey.Invoke(__instance) <= 0) return;
            Append(ref __result);
        }

        static readonly System.Func<Beehive, int> Honey = AccessTools.MethodDelegate<System.Func<Beehive, int>>(
            AccessTools.Method(typeof(Beehive), "GetHoneyLevel"));
        static Collider[] _hits = new Collider[256];
        static readonly HashSet<int> Seen = new();
        static readonly List<Interactable> Found = new(64);
        static int _hintVer = -1;
        /// <summary>
        /// Starts at -10 so the grace window is never open before the key is first held.
        /// </summary>
        static float _heldAt = -10;
    }
}
