// Stand-in for Star Level System's patch on the game's event display (not the mod): while the
// local player stands in one of its raids, the game's event bar shows with the raid's name.
using StarLevelSystem.modules.Raids;

namespace StarLevelSystem
{
    public static class RaidBar
    {
        public static void Show(Hud __instance)
        {
            Player p = Player.m_localPlayer;
            RaidRunner r = p ? RaidControl.GetActiveRaidAt(p.transform.position) : null;
            if (!r || __instance.m_eventBar.activeSelf) return;
            __instance.m_eventBar.SetActive(true);
            __instance.m_eventName.text = Localization.instance.Localize(r.raidCache.Name);
        }
    }
}
