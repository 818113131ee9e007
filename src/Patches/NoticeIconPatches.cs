/*
 * Passes icons to Notices.Hint when the plugin is active and the local player gains or loses a
 * status effect or eats food. Each hook is a prefix that only observes, so vanilla still runs.
 * Effects without an icon and food calls with a null item are ignored.
 */
using HarmonyLib;
using UnityEngine;
using LanlaNia.Core;
using LanlaNia.Hud;
namespace LanlaNia.Patches
{
    // Hints the icons of status effects starting or stopping and of food eaten.
    [HarmonyPatch]
    public static class NoticeIconPatches
    {
        [HarmonyPrefix, HarmonyPatch(typeof(StatusEffect), nameof(StatusEffect.Setup))]
        static void SetupPre(StatusEffect __instance, Character character)
        {
            if (Plugin.Active && character && character == Player.m_localPlayer && __instance.m_icon)
                Notices.Hint(__instance.m_icon);
        }

        [HarmonyPrefix, HarmonyPatch(typeof(StatusEffect), nameof(StatusEffect.Stop))]
        static void StopPre(StatusEffect __instance)
        {
            // Stop has no character argument, so the effect's own character is checked against the
            // local player.
            if (Plugin.Active && __instance.m_character && __instance.m_character == Player.m_localPlayer && __instance.m_icon)
                Notices.Hint(__instance.m_icon);
        }

        [HarmonyPrefix, HarmonyPatch(typeof(Player), nameof(Player.EatFood))]
        static void EatPre(Player __instance, ItemDrop.ItemData item)
        {
            if (Plugin.Active && __instance == Player.m_localPlayer && item != null)
                Notices.Hint(item.GetIcon());
        }
    }
}
