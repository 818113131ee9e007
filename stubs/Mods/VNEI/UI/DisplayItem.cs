// Stand-in for VNEI's VNEI.UI.DisplayItem (not the mod): whether cheats allow spawning: the player's
// dev commands, or a world without crafting costs.
namespace VNEI.UI
{
    public static class DisplayItem
    {
        public static bool PlayerAllowsCheating() => Terminal.m_cheat;

        public static bool WorldAllowsCheating() => ZoneSystem.instance && ZoneSystem.instance.GetGlobalKey(GlobalKeys.NoCraftCost);
    }
}
