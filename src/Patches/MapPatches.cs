/*
 * Routes Minimap events into the plugin's own large-map view and pin helpers. The view is built
 * lazily in the Update postfix once the HUD root exists and is cleared on OnDestroy. Most hooks do
 * nothing unless the view exists and MapView.Enabled is set. Leaving the large map goes through
 * View.BeginClose, and clicks and pin-name input are redirected to the view. Unsaved death pins
 * that are not graves are retyped, and removing pins by position also reaches graves, auto pins
 * and saved custom pins. A one-time step copies the shared-map fade into both map materials.
 */
using System;
using BepInEx.Logging;
using HarmonyLib;
using UnityEngine;
using LanlaNia.Core;
using LanlaNia.Hud;
using LanlaNia.Map;
namespace LanlaNia.Patches
{
    // Own full map view: clusters, pin naming dialog, live marks and auto pins.
    [HarmonyPatch(typeof(Minimap))]
    public static class MapPatches
    {
        /// <summary>
        /// Reflected private fields: the shared map data fade and the two map materials that
        /// receive it.
        /// </summary>
        static readonly AccessTools.FieldRef<Minimap, float> SharedFade =
            AccessTools.FieldRefAccess<Minimap, float>("m_sharedMapDataFade");
        static readonly AccessTools.FieldRef<Minimap, Material> SmallShader =
            AccessTools.FieldRefAccess<Minimap, Material>("m_mapSmallShader");
        static readonly AccessTools.FieldRef<Minimap, Material> LargeShader =
            AccessTools.FieldRefAccess<Minimap, Material>("m_mapLargeShader");
        /// <summary>
        /// Shader property id cached once so SetFloat does not look up the name on each call.
        /// </summary>
        static readonly int FadeId = Shader.PropertyToID("_SharedFade");

        /// <summary>
        /// Null until the HUD root is built and construction succeeds; set back to null in
        /// OnDestroy.
        /// </summary>
        public static MapView View;
        /// <summary>
        /// While set, SetMapMode lets every mode change through unchanged.
        /// </summary>
        public static bool AllowClose;
        /// <summary>
        /// Set after MapView construction throws; nothing in this class clears it, so no further
        /// build is attempted.
        /// </summary>
        static bool _failed;
        /// <summary>
        /// Makes KeepSharedFog run once; OnDestroy does not reset it.
        /// </summary>
        static bool _fogPinned;

        [HarmonyPrefix, HarmonyPatch(nameof(Minimap.SetMapMode))]
        static bool SetMapMode(Minimap __instance, Minimap.MapMode mode)
        {
            if (View == null || !MapView.Enabled || AllowClose) return true;
            // Leaving Large for any other mode starts the view's close and skips the switch for
            // now. While View.Closing is true, the call goes through to vanilla.
            if (__instance.m_mode == Minimap.MapMode.Large && mode != Minimap.MapMode.Large && !View.Closing)
            {
                View.BeginClose(mode);
                return false;
            }
            return true;
        }

        [HarmonyPrefix, HarmonyPatch(nameof(Minimap.UpdateMap))]
        static void UpdateMapPre()
        {
            if (View != null && MapView.Enabled) View.BeforeUpdateMap();
        }

        [HarmonyPostfix, HarmonyPatch(nameof(Minimap.UpdateMap))]
        static void UpdateMapPost(Player player)
        {
            if (View != null && MapView.Enabled) View.AfterUpdateMap(player);
        }

        [HarmonyPostfix, HarmonyPatch(nameof(Minimap.UpdatePlayerMarker))]
        static void Marker(Minimap __instance, Player player, Quaternion playerRot)
        {
            MinimapView.Upright(__instance);
            if (player)
            {
                MinimapView.Instance?.Heading(player, playerRot);                
            }            
            if (View != null && MapView.Enabled && player) View.Heading(player, playerRot);
        }

        [HarmonyPostfix, HarmonyPatch(nameof(Minimap.Start))]
        static void Start(Minimap __instance) => MapPins.Extend(__instance, 0);

        [HarmonyPrefix, HarmonyPatch(nameof(Minimap.AddPin))]
        static void AddPinPre(Minimap __instance, Minimap.PinType type)
        {
            // Pin types above Vehicle and below 4096 call MapPins.Extend with type + 1 before
            // vanilla adds the pin; for example, a type value of 200 passes 201.
            if (type > MapPins.Vehicle && (int)type < 4096)
                MapPins.Extend(__instance, (int)type + 1);
        }

        [HarmonyPostfix, HarmonyPatch(nameof(Minimap.AddPin))]
        static void AddPin(Minimap __instance, Minimap.PinData __result, bool save)
        {
            // Only unsaved Death pins are considered, and graves keep their type; any other such
            // pin becomes MapPins.Vehicle after Extend is called with 0.
            if (__result == null || save || __result.m_type != Minimap.PinType.Death) return;
            if (MapPins.IsGrave(__result.m_name)) return;
            MapPins.Extend(__instance, 0);
            __result.m_type = MapPins.Vehicle;
        }

        [HarmonyPostfix, HarmonyPatch(nameof(Minimap.RemovePin), new[] { typeof(Vector3), typeof(float) })]
        static void RemoveAt(Minimap __instance, Vector3 pos, float radius, ref bool __result)
        {
            // Acts only when vanilla removed nothing. It then looks for a grave pin near pos
            // within radius. An auto pin is forgotten by OreScout, a live-mark pin is left in
            // place, and any other pin is removed. All three cases report success through
            // __result.
            if (__result || View == null || !MapView.Enabled) return;
            Minimap.PinData grave = MapPins.Grave(__instance, pos, radius);
            if (grave == null) return;
            if (MapPins.IsAuto(grave.m_type)) OreScout.Forget(grave);
            else if (!LiveMarks.IsPin(grave)) __instance.RemovePin(grave);
            __result = true;
        }

        [HarmonyPostfix, HarmonyPatch(nameof(Minimap.OnDestroy))]
        static void OnDestroy()
        {
            View = null;
            MapView.Typing = false;
        }

        [HarmonyPrefix, HarmonyPatch(nameof(Minimap.Update))]
        static void UpdatePre()
        {
            if (View != null && MapView.Enabled) View.PadDialog();
        }

        [HarmonyPostfix, HarmonyPatch(nameof(Minimap.Update))]
        static void Update(Minimap __instance)
        {
            LiveMarks.Tick(__instance);
            MapPins.Animate(__instance);
            if (View == null)
            {
                // No retry after a failed build, and no build before the HUD root exists.
                if (_failed || !HudRoot.Built) return;
                try { View = new MapView(__instance); }
                catch (Exception e) { Plugin.Log.LogError("Map build failed: " + e); _failed = true; return; }
            }
            View.Apply(MapView.Enabled);
            KeepSharedFog(__instance);
            // View.Tick is timed between Perf.Begin and Perf.End.
            long t0 = Perf.Begin();
            View.Tick();
            Perf.End(5, t0);
        }

        /// <summary>
        /// Copies the minimap's current shared-map fade into _SharedFade on both materials,
        /// skipping a missing material. It runs only on the first call of the process, because
        /// _fogPinned is never cleared.
        /// </summary>
        static void KeepSharedFog(Minimap mm)
        {
            if (_fogPinned) return;
            _fogPinned = true;
            float fade = SharedFade(mm);
            Material small = SmallShader(mm), large = LargeShader(mm);
            if (small) small.SetFloat(FadeId, fade);
            if (large) large.SetFloat(FadeId, fade);
        }

        [HarmonyPostfix, HarmonyPatch(nameof(Minimap.UpdatePins))]
        static void UpdatePins(Minimap __instance)
        {
            if (View == null || !MapView.Enabled) return;
            // Runs after vanilla's pin update; shared pins are then hidden whenever the view has
            // them switched off.
            MapPins.Sync(__instance, true);
            if (!View.SharedPins) MapPins.HideShared(__instance, true);
        }

        [HarmonyPrefix, HarmonyPatch(nameof(Minimap.OnMapLeftClick))]
        static bool LeftClick()
        {
            if (View == null || !MapView.Enabled) return true;
            // A cluster click consumes the click first. Otherwise a live pin under the cursor is
            // forgotten if it is an auto pin, or toggled as a live mark. Vanilla gets the click
            // only when neither applies.
            if (View.ClusterClick()) return false;
            Minimap.PinData hit = View.LiveUnder();
            if (hit == null) return true;
            if (MapPins.IsAuto(hit.m_type)) OreScout.Forget(hit);
            else LiveMarks.Toggle(Minimap.instance, hit);
            return false;
        }

        [HarmonyPrefix, HarmonyPatch(nameof(Minimap.ShowPinNameInput))]
        static bool ShowPinNameInput(Minimap __instance, Vector3 pos)
        {
            if (View == null || !MapView.Enabled) return true;
            // The view's own dialog replaces vanilla's pin name input at the clicked position.
            View.OpenDialog(pos);
            return false;
        }

        [HarmonyPostfix, HarmonyPatch(nameof(Minimap.RemovePin), new[] { typeof(Minimap.PinData) })]
        static void RemovePin(Minimap.PinData pin)
        {
            // Removing a saved pin also removes the local player's custom record at that position.
            if (pin != null && pin.m_save) MapPins.RemoveCustom(Player.m_localPlayer, pin.m_pos);
        }
    }
}
