// Stand-in for Quick Stack Store's QuickStackStore.KeybindChecker (not the mod): its gamepad key, the
// right stick press, quick stacks into the chests in range.
using HarmonyLib;

namespace QuickStackStore
{
    public static class KeybindChecker
    {
        [HarmonyPatch(typeof(Player), "Update")]
        internal static class Player_Update_Patch
        {
            static void Postfix(Player __instance) => HandleControllerKeys(__instance);

            internal static void HandleControllerKeys(Player player)
            {
                if (player == Player.m_localPlayer && ZInput.GetButtonDown("JoyRStick")) QuickStackModule.DoQuickStack(player);
            }
        }
    }
}
