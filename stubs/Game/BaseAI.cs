// Stand-in for the game's BaseAI (not the game): only who counts as an enemy. Not rebuilt: AI.
using UnityEngine;

public class BaseAI : MonoBehaviour
{
    // Different factions are enemies, except players with their tamed and spawned allies.
    public static bool IsEnemy(Character a, Character b)
    {
        if (!a || !b || a == b) return false;
        Character.Faction fa = a.m_faction, fb = b.m_faction;
        if (fa == fb) return fa == Character.Faction.Players && a.IsPVPEnabled() && b.IsPVPEnabled();
        bool allyA = fa == Character.Faction.Players || fa == Character.Faction.PlayerSpawned || a.IsTamed();
        bool allyB = fb == Character.Faction.Players || fb == Character.Faction.PlayerSpawned || b.IsTamed();
        return !(allyA && allyB);
    }
}
